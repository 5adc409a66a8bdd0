using System.Windows.Media;

namespace EvroRa.Overlay;

/// <summary>Colours of the capture program's own surfaces (bar, notices, countdown, OCR result); they follow the capture theme.</summary>
public static class OverlayChrome
{
    /// <summary>Set by App.ApplyTheme.</summary>
    public static bool Dark { get; set; }

    public static Color Fg => Dark ? Rgb(0xF0, 0xF0, 0xF2) : Rgb(0x1E, 0x1E, 0x22);
    public static Color FgMuted => Dark ? Rgb(0x9A, 0x9A, 0xA2) : Rgb(0x84, 0x84, 0x8C);
    public static Color PanelBg => Dark ? Color.FromArgb(0xF5, 0x2B, 0x2B, 0x30) : Color.FromArgb(0xF5, 0xF7, 0xF7, 0xF9);
    public static Color PanelBorder => Dark ? Rgb(0x46, 0x46, 0x4E) : Rgb(0xD4, 0xD4, 0xDA);
    public static Color ButtonBg => Dark ? Rgb(0x3A, 0x3A, 0x42) : Rgb(0xE8, 0xE8, 0xEC);
    public static Color ButtonHover => Dark ? Rgb(0x4C, 0x4C, 0x56) : Rgb(0xD8, 0xD8, 0xDF);
    public static Color CountdownBg => Dark ? Color.FromArgb(0xD8, 0x20, 0x20, 0x24) : Color.FromArgb(0xE8, 0xFF, 0xFF, 0xFF);
    public static Color DimOverlay => Dark ? Color.FromArgb(0x80, 0x00, 0x00, 0x00) : Color.FromArgb(0x50, 0x00, 0x00, 0x00);
    public static Color SelectionFill => Color.FromArgb(0x66, 0x33, 0x90, 0xFF);

    public static Brush Brush(Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        return brush;
    }

    private static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
}
