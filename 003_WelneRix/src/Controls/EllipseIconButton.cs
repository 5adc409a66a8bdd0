/*
 * Shows the ellipse tool's icon: one outlined ellipse whose stroke is set from the icon brush.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>An outlined ellipse: the ellipse tool.</summary>
public sealed class EllipseIconButton : ToolIconButtonBase
{
    private readonly Ellipse _oval;

    public EllipseIconButton()
    {
        // Centred directly in the border rather than on an 18-by-18 canvas; hit testing is off so
        // clicks reach the button.
        _oval = new Ellipse
        {
            Width = 17,
            Height = 14,
            StrokeThickness = 1.75,
            Fill = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Bd.Child = _oval;
        ApplyIconBrush();
    }

    protected override void ApplyIconBrush() => _oval.Stroke = IconBrush();
}
