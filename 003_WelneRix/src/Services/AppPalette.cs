using SkiaSharp;

namespace WelneRix.Services;

/// <summary>
/// The editor's colour palette: each solid colour with its name key and, where the catalog
/// names one, the key of its translucent variant.
/// </summary>
public static class AppPalette
{
    /// <summary>Alpha of a translucent colour (about half).</summary>
    public const byte TranslucentAlpha = 128;

    public static readonly (string Key, SKColor Color, string? TranslucentKey)[] Entries =
    {
        ("color.red", new SKColor(232, 17, 35), "color.transRed"),
        ("color.pink", new SKColor(245, 38, 130), "color.transPink"),
        ("color.orange", new SKColor(255, 140, 0), "color.transOrange"),
        ("color.skyBlue", new SKColor(0, 176, 240), "color.transSkyBlue"),
        ("color.yellow", new SKColor(255, 232, 0), "color.transYellow"),
        ("color.green", new SKColor(16, 160, 64), "color.transGreen"),
        ("color.blue", new SKColor(0, 90, 220), "color.transBlue"),
        ("color.purple", new SKColor(136, 60, 200), "color.transPurple"),
        ("color.black", new SKColor(0, 0, 0), "color.transBlack"),
        ("color.white", new SKColor(255, 255, 255), "color.transWhite"),
        ("color.lightGray", new SKColor(200, 200, 204), null),
        ("color.gray", new SKColor(128, 128, 132), "color.transGray"),
        ("color.darkGray", new SKColor(64, 64, 68), null),
    };

    /// <summary>Compares red, green and blue; alpha is ignored.</summary>
    public static bool SameRgb(SKColor a, SKColor b)
        => a.Red == b.Red && a.Green == b.Green && a.Blue == b.Blue;

    /// <summary>Anything short of fully opaque counts, so alpha 0 is translucent too.</summary>
    public static bool IsTranslucent(SKColor c) => c.Alpha < 255;

    public static SKColor ApplyAlpha(SKColor c, bool translucent)
        => c.WithAlpha(translucent ? TranslucentAlpha : (byte)255);
}
