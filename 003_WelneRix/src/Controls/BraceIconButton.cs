/*
 * Shows the brace tool's icon as one stroked path, recoloured each time the base class applies the
 * icon brush.
 */
using System.Windows.Controls;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>A curly brace: the brace tool.</summary>
public sealed class BraceIconButton : ToolIconButtonBase
{
    private readonly Path _brace;

    public BraceIconButton()
    {
        // Two curves meet at the point (6,9), the brace's tip, on the canvas's vertical middle.
        _brace = IconPath("M11.5,2 C8,2 9.5,8 6,9 C9.5,10 8,16 11.5,16", 1.75);
        var host = new Canvas { Width = 18, Height = 18 };
        host.Children.Add(_brace);
        Bd.Child = FreehandIconButton.IconHost(host);
        ApplyIconBrush();
    }

    protected override void ApplyIconBrush() => _brace.Stroke = IconBrush();
}
