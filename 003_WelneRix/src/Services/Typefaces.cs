/*
 * Picks SkiaSharp typefaces for captions and stamps. Ui resolves a default once from a fixed list
 * of Japanese UI families, then the font manager's match for a kana character, then
 * SKTypeface.Default. It caches the result and its bold variant in static fields for the rest of
 * the process. ForFamily uses a named family unless the name is blank, does not resolve, or
 * contains the excluded family name. In those cases it falls back to Ui.
 */
using SkiaSharp;

namespace WelneRix.Services;

/// <summary>
/// Font selection for screenshot captions / stamps.
/// Keeps WPF FormattedText and Skia draw paths on the same face where possible.
/// </summary>
public static class Typefaces
{
    private static SKTypeface? _ui;
    private static SKTypeface? _uiBold;

    /// <summary>Default CJK UI font; the bold variant is cached.</summary>
    public static SKTypeface Ui(bool bold = false)
    {
        _ui ??= MatchJapanese() ?? SKTypeface.Default;
        if (!bold) return _ui;
        return _uiBold ??= SKTypeface.FromFamilyName(_ui.FamilyName, SKFontStyle.Bold) ?? _ui;
    }

    public static SKTypeface ForFamily(string? family, bool bold)
    {
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        if (!string.IsNullOrWhiteSpace(family))
        {
            var tf = SKTypeface.FromFamilyName(family, style);
            if (tf != null && !family.Contains("Segoe UI", StringComparison.OrdinalIgnoreCase))
                return tf;
        }

        return Ui(bold);
    }

    private static SKTypeface? MatchJapanese()
    {
        foreach (string name in new[]
                 {
                     "Yu Gothic UI", "Yu Gothic", "Meiryo UI", "Meiryo",
                     "MS UI Gothic", "Noto Sans CJK JP"
                 })
        {
            var tf = SKTypeface.FromFamilyName(name, SKFontStyle.Normal);
            // A candidate that resolves to an empty name or to the excluded family is disposed,
            // and the next one is tried.
            if (tf != null && tf.FamilyName.Length > 0
                           && !tf.FamilyName.Equals("Segoe UI", StringComparison.OrdinalIgnoreCase))
                return tf;
            tf?.Dispose();
        }

        // May yield null, and Ui then falls back to SKTypeface.Default.
        return SKFontManager.Default.MatchCharacter('あ');
    }
}
