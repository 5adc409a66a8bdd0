/*
 * Draws an eraser-style glyph: a 16x16 rounded outline with four small squares on a canvas inside
 * it, stacked in an 18x18 grid that becomes Bd's child. The shapes are built once in the
 * constructor and kept in fields, so ApplyIconBrush can later repaint them all with the brush from
 * IconBrush. The constructor calls ApplyIconBrush last, after every shape exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>Eraser: an outline + 4 pixels in the centre (stands for the clear area).</summary>
public sealed class ClearRegionIconButton : ToolIconButtonBase
{
    private readonly Rectangle _frame;
    private readonly Rectangle[] _cells;

    public ClearRegionIconButton()
    {
        _frame = new Rectangle
        {
            Width = 16,
            Height = 16,
            RadiusX = 1.5,
            RadiusY = 1.5,
            StrokeThickness = 1.75,
            Fill = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };

        // Sized to match the four entries in positions, which the loop fills by index.
        _cells = new Rectangle[4];
        Grid root = new() { Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        root.Children.Add(_frame);

        // 4 centered cells
        Canvas centerHost = new() { Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        // Each tuple is x, y and opacity. Cells 4.2 wide at 3.2 end at 7.4, which leaves a 1.2 gap
        // before 8.6, and the far edge lands at 12.8 inside the 16-wide canvas. The opacities go
        // strong, faint, faint, strong, so the diagonals alternate.
        var positions = new[]
        {
            (3.2, 3.2, 0.9), (8.6, 3.2, 0.4), (3.2, 8.6, 0.4), (8.6, 8.6, 0.9),
        };
        for (int i = 0; i < positions.Length; i++)
        {
            (double x, double y, double op) = positions[i];
            Rectangle cell = new()
            {
                Width = 4.2,
                Height = 4.2,
                RadiusX = 0.4,
                RadiusY = 0.4,
                Opacity = op,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(cell, x);
            Canvas.SetTop(cell, y);
            _cells[i] = cell;
            centerHost.Children.Add(cell);
        }
        root.Children.Add(centerHost);

        Bd.Child = root;
        ApplyIconBrush();
    }

    protected override void ApplyIconBrush()
    {
        Brush brush = IconBrush();
        _frame.Stroke = brush;
        // The outline only takes a stroke and the cells only take a fill, so the frame's
        // transparent fill stays as it is.
        foreach (Rectangle cell in _cells) cell.Fill = brush;
    }
}
