/*
 * Draws the line tool's icon: a single 2-unit stroke on an 18×18 canvas, centred through
 * FreehandIconButton.IconHost and recoloured with the theme's icon brush.
 */
using System.Windows.Controls;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>A diagonal stroke: the line tool.</summary>
public sealed class LineIconButton : ToolIconButtonBase
{
    private readonly Path _line;

    public LineIconButton()
    {
        _line = IconPath("M3,15 L15,3", 2);
        var host = new Canvas { Width = 18, Height = 18 };
        host.Children.Add(_line);
        Bd.Child = FreehandIconButton.IconHost(host);
        ApplyIconBrush();
    }

    protected override void ApplyIconBrush() => _line.Stroke = IconBrush();
}
