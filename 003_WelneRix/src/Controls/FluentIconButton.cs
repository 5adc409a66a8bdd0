using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelneRix.Controls;

/// <summary>An icon-font glyph (Segoe Fluent Icons, or Segoe MDL2 Assets on Windows 10).</summary>
public sealed class FluentIconButton : ToolIconButtonBase
{
    private readonly TextBlock _glyph;

    public FluentIconButton()
    {
        _glyph = new TextBlock
        {
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        Bd.Child = _glyph;
        ApplyIconBrush();
    }

    /// <summary>The glyph's character, e.g. "\uE8B0".</summary>
    public string Glyph
    {
        get => _glyph.Text;
        set => _glyph.Text = value;
    }

    protected override void ApplyIconBrush() => _glyph.Foreground = IconBrush();
}
