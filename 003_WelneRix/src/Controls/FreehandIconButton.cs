/*
 * Draws the freehand tool's icon as one rounded stroke on an 18×18 canvas inside the base button's
 * border. It also lends the other tool buttons IconHost, which centres such a canvas and keeps it
 * from taking clicks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>A loose wave: the freehand pen.</summary>
public sealed class FreehandIconButton : ToolIconButtonBase
{
    private readonly Path _wave;

    public FreehandIconButton()
    {
        // The width 1.75 matches IconPath's default; the stroke brush comes later from
        // ApplyIconBrush, not from here.
        _wave = IconPath("M2.5,13 C4.5,4 7.5,3.5 9,9 S13.5,15 15.5,5", 1.75);
        var host = new Canvas { Width = 18, Height = 18 };
        host.Children.Add(_wave);
        Bd.Child = IconHost(host);
        ApplyIconBrush();
    }

    /// <summary>Centres an 18×18 drawing canvas in a button; the icon never takes clicks.</summary>
    public static UIElement IconHost(Canvas icon)
    {
        icon.IsHitTestVisible = false;
        return new Grid
        {
            Width = 18,
            Height = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Children = { icon },
        };
    }

    protected override void ApplyIconBrush() => _wave.Stroke = IconBrush();
}
