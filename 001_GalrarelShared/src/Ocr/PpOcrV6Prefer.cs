using System.Globalization;

namespace Galrarel.Shared.Ocr;

/// <summary>
/// Tie-break for the CTC decoder: when the recognizer hesitates between a character of another
/// script and one of the display language's script, the display language's one is kept.
/// </summary>
internal static class PpOcrV6Prefer
{
    /// <summary>Largest gap between the two class scores (softmax) that still counts as a near tie.</summary>
    internal const float CloseMargin = 0.2f;

    internal static bool UseSecond(CultureInfo ui, string bestText, float bestScore, string secondText, float secondScore)
    {
        if (bestScore - secondScore > CloseMargin) return false;
        var script = ScriptOf(ui);
        if (script == Script.None) return false;
        return Fits(secondText, script) && HasForeignLetter(bestText, script);
    }

    private enum Script { None, Latin, Japanese, Korean, Han }

    private static Script ScriptOf(CultureInfo ui)
    {
        switch (ui.TwoLetterISOLanguageName)
        {
            case "ja": return Script.Japanese;
            case "ko": return Script.Korean;
            case "zh": return Script.Han;
            case "en": case "fr": case "de": case "it": case "es": return Script.Latin;
            default: return Script.None;
        }
    }

    /// <summary>At least one letter, and every letter in the script.</summary>
    private static bool Fits(string text, Script script)
    {
        bool any = false;
        foreach (char c in text)
        {
            if (!char.IsLetter(c)) continue;
            if (!InScript(c, script)) return false;
            any = true;
        }
        return any;
    }

    private static bool HasForeignLetter(string text, Script script)
    {
        foreach (char c in text)
            if (char.IsLetter(c) && !InScript(c, script)) return true;
        return false;
    }

    private static bool InScript(char c, Script script) => script switch
    {
        Script.Latin => c <= '\u024F' || (c >= '\u1E00' && c <= '\u1EFF'),
        Script.Japanese => IsKana(c) || IsHan(c),
        Script.Korean => (c >= '\uAC00' && c <= '\uD7AF') || (c >= '\u1100' && c <= '\u11FF') || (c >= '\u3130' && c <= '\u318F'),
        Script.Han => IsHan(c),
        _ => false,
    };

    private static bool IsKana(char c) => (c >= '\u3040' && c <= '\u30FF') || (c >= '\uFF66' && c <= '\uFF9F');

    private static bool IsHan(char c) => (c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF') || c == '\u3005';
}
