/*
 * Draws a mosaic glyph: sixteen small squares from Pattern, each with its own opacity, placed on
 * an 18x18 canvas in a Viewbox. A hidden solid square sits in the same grid. Solid switches which
 * of the two is visible, and ApplyIconBrush paints both with the brush from IconBrush. Since both
 * are always painted, toggling Solid needs no repaint.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>A discrete mosaic pixel: shows the tool as blocks.</summary>
public sealed class MosaicIconButton : ToolIconButtonBase
{
    private readonly Canvas _canvas;
    private readonly List<Rectangle> _cells;
    private readonly Rectangle _solid;

    // Mosaic pattern: column, row and opacity of each cell
    private static readonly (int, int, double)[] Pattern =
    {
        (1,0,0.4),(2,0,0.7),(3,0,0.35),
        (0,1,0.55),(1,1,0.85),(2,1,0.5),(3,1,0.65),
        (0,2,0.35),(1,2,0.6),(2,2,0.9),(3,2,0.45),(4,2,0.55),
        (1,3,0.45),(2,3,0.7),(3,3,0.4),
        (2,4,0.5),
    };

    public MosaicIconButton()
    {
        _canvas = new() { Width = 18, Height = 18 };
        _cells = [];

        // Solid fallback, shown when Solid is true
        _solid = new Rectangle
        {
            Width = 14,
            Height = 14,
            RadiusX = 1.5,
            RadiusY = 1.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };

        // Row and column become positions on a 3.2 grid with a margin of 1. For example, column 4
        // gives a left edge of 13.8, and the 2.8-wide cell then ends at 16.6, inside the 18-wide
        // canvas.
        foreach (var (col, row, op) in Pattern)
        {
            var cell = new Rectangle
            {
                Width = 2.8,
                Height = 2.8,
                RadiusX = 0.4,
                RadiusY = 0.4,
                Opacity = op,
                SnapsToDevicePixels = true,
            };
            Canvas.SetLeft(cell, 1 + col * 3.2);
            Canvas.SetTop(cell, 1 + row * 3.2);
            _cells.Add(cell);
            _canvas.Children.Add(cell);
        }

        Grid root = new() { Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        root.Children.Add(new Viewbox { Width = 18, Height = 18, Child = _canvas });
        root.Children.Add(_solid);
        Bd.Child = root;

        ApplyIconBrush();
    }

    /// <summary>
    /// The getter reads only _solid, and the setter always keeps the canvas in the opposite state,
    /// so exactly one of the two shows.
    /// </summary>
    public bool Solid
    {
        get => _solid.Visibility == Visibility.Visible;
        set
        {
            _solid.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            _canvas.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    protected override void ApplyIconBrush()
    {
        Brush brush = IconBrush();
        foreach (Rectangle cell in _cells) cell.Fill = brush;
        // The hidden shape is filled as well, so it already has the current brush when Solid makes
        // it visible.
        _solid.Fill = brush;
    }
}
