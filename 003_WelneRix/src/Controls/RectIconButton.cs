/*
 * Draws the rectangle tool's icon as one rounded outline placed straight into the base border,
 * with no canvas host.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>An outlined rectangle: the rectangle tool.</summary>
public sealed class RectIconButton : ToolIconButtonBase
{
    private readonly Rectangle _frame;

    public RectIconButton()
    {
        // The transparent fill and disabled hit testing leave the frame purely visual; only its
        // Stroke follows the theme, through ApplyIconBrush.
        _frame = new Rectangle
        {
            Width = 16,
            Height = 13,
            RadiusX = 1.5,
            RadiusY = 1.5,
            StrokeThickness = 1.75,
            Fill = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Bd.Child = _frame;
        ApplyIconBrush();
    }

    protected override void ApplyIconBrush() => _frame.Stroke = IconBrush();
}
