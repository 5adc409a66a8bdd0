namespace Galrarel.Shared.Ocr;

/// <summary>
/// The display languages covered by the shipped recognizers.
/// </summary>
public static class PpOcrV6Languages
{
    /// <summary>
    /// True when the display UI culture is covered: any Chinese culture,
    /// Serbian only in Latin script, otherwise the two-letter language must be
    /// in the supported set.
    /// </summary>
    public static bool SupportsDisplay()
    {
        var ci = OcrLanguages.DisplayUi();
        var full = ci.Name;
        // Any culture name beginning "zh" counts as supported whatever its script or region.
        if (full.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return true;
        if (full.StartsWith("sr", StringComparison.OrdinalIgnoreCase))
            return full.Contains("Latn", StringComparison.OrdinalIgnoreCase);
        // Lookup ignores case, so the matched two-letter code is independent of culture casing.
        return Supported.Contains(ci.TwoLetterISOLanguageName);
    }

    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        "en", "fr", "de", "it", "es", "pt", "nl", "pl", "ro", "cs", "sv", "no",
        "nb", "nn", "da", "fi", "hu", "tr", "vi", "id", "ms", "az", "af",
        "bs", "hr", "cy", "et", "ga", "is", "ku", "lt", "lv", "mt", "mi",
        "oc", "sk", "sl", "sq", "sw", "tl", "uz", "la", "ca", "eu", "gl",
        "lb", "rm", "qu",
        "ja",
    };
}
