/*
 * Draws the numbered-stamp icon from a ring and a bold digit stacked in one 18×18 grid. Both take
 * the same brush, so a theme change recolours them together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>A numbered stamp: a ring around the digit 1.</summary>
public sealed class NumberIconButton : ToolIconButtonBase
{
    private readonly Ellipse _ring;
    private readonly TextBlock _digit;

    public NumberIconButton()
    {
        _ring = new Ellipse { Width = 17, Height = 17, StrokeThickness = 1.6 };
        _digit = new TextBlock
        {
            Text = "1",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The grid centres the ring and the digit by layout, which a Canvas would not do; hit
        // testing is off so clicks land on the button.
        Grid root = new() { Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        root.Children.Add(_ring);
        root.Children.Add(_digit);
        Bd.Child = root;
        ApplyIconBrush();
    }

    protected override void ApplyIconBrush()
    {
        Brush brush = IconBrush();
        _ring.Stroke = brush;
        _digit.Foreground = brush;
    }
}
