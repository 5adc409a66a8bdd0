/*
 * Draws the text tool's icon as a crossbar, a stem and a short baseline in one 2-unit path,
 * centred by FreehandIconButton.IconHost and recoloured with the icon brush.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>A capital T with a short baseline rule: the text tool.</summary>
public sealed class TextIconButton : ToolIconButtonBase
{
    private readonly Path _letter;

    public TextIconButton()
    {
        _letter = IconPath("M3.5,3.5 H14.5 M9,3.5 V14.5 M6.5,14.5 H11.5", 2);
        var host = new Canvas { Width = 18, Height = 18 };
        host.Children.Add(_letter);
        Bd.Child = FreehandIconButton.IconHost(host);
        // Runs last, once _letter exists.
        ApplyIconBrush();
    }

    protected override void ApplyIconBrush() => _letter.Stroke = IconBrush();
}
