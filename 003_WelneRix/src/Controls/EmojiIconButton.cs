/*
 * Draws the emoji stamp's icon as two paths on an 18-by-18 canvas, a stroked face with its smile
 * and filled eyes, both coloured by the icon brush.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>A line-drawn smiling face: the emoji stamp.</summary>
public sealed class EmojiIconButton : ToolIconButtonBase
{
    private readonly Path _face;
    private readonly Path _eyes;

    public EmojiIconButton()
    {
        // The circle ends at 8.99, not 9, because an arc back to its own start point would draw
        // nothing.
        _face = IconPath("M9,1.5 A7.5,7.5 0 1 1 8.99,1.5 Z M5.5,10.5 Q9,14 12.5,10.5", 1.6);
        _eyes = IconPath("M5.6,6 A1.1,1.1 0 1 1 5.6,8.2 A1.1,1.1 0 1 1 5.6,6 Z M12.4,6 A1.1,1.1 0 1 1 12.4,8.2 A1.1,1.1 0 1 1 12.4,6 Z", 0);
        var host = new Canvas { Width = 18, Height = 18 };
        host.Children.Add(_face);
        host.Children.Add(_eyes);
        Bd.Child = FreehandIconButton.IconHost(host);
        ApplyIconBrush();
    }

    protected override void ApplyIconBrush()
    {
        Brush brush = IconBrush();
        _face.Stroke = brush;
        _eyes.Fill = brush;
    }
}
