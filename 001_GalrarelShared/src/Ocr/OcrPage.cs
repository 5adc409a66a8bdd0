using System.Text;

namespace Galrarel.Shared.Ocr;

/// <summary>
/// One recognized word with its position in PAGE pixel coordinates
/// (top-left origin). The caller transforms into the screen frame.
/// </summary>
public sealed record OcrWord(string Text, double X, double Y, double Width, double Height);

/// <summary>
/// The result of one OCR recognition pass over a page image.
/// </summary>
public sealed record OcrPage(string Text, IReadOnlyList<OcrWord> Words, string LanguageTag);

/// <summary>
/// Engine-agnostic helpers that turn recognized words into text. Languages are
/// classified as SPACE-JOINING (the default) or NO-SPACE (Chinese, Japanese,
/// Korean, Khmer, Thai, Lao, Burmese), where words are written without spaces.
/// </summary>
public static class OcrText
{
    /// <summary>
    /// True for "space-joining" languages; false when the tag's primary subtag is
    /// ja, zh, ko, km, th, lo or my. Blank tags count as space-joining.
    /// </summary>
    public static bool IsSpaceJoiningLanguage(string? languageTag)
    {
        if (string.IsNullOrWhiteSpace(languageTag)) return true;
        // Only the primary subtag is compared, so "zh-Hant-TW" and "ZH" both count as no-space.
        var primary = languageTag.Split('-', 2)[0].ToLowerInvariant();
        return primary is not ("ja" or "zh" or "ko" or "km" or "th" or "lo" or "my");
    }

    /// <summary>
    /// Joins recognized words into one clipboard/results string. Space-joining
    /// languages use single spaces. For no-space languages the words are
    /// concatenated with fullwidth Latin folded to ASCII, and a space is kept
    /// only between two multi-character Latin words.
    /// </summary>
    public static string JoinWords(IEnumerable<string> parts, bool spaceJoining)
    {
        var filtered = parts.Where(static p => !string.IsNullOrEmpty(p)).ToList();
        if (filtered.Count == 0) return "";

        if (spaceJoining) return string.Join(" ", filtered);

        // CJK and similar: no inter-word spaces, except between two Latin words.
        var sb = new StringBuilder();
        string? previous = null;
        foreach (var raw in filtered)
        {
            var word = ToHalfwidthLatin(raw);
            if (previous is not null && NeedsWordSpace(previous, word)) sb.Append(' ');
            sb.Append(word);
            previous = word;
        }
        return sb.ToString();
    }

    /// <summary>Joins recognized words using the spacing rule of the given language.</summary>
    public static string JoinWords(IEnumerable<string> parts, string? languageTag)
        => JoinWords(parts, IsSpaceJoiningLanguage(languageTag));

    /// <summary>
    /// Joins one line's words. Space-joining languages keep the given word order
    /// with single spaces; no-space languages are ordered left to right and get a
    /// space only where the positional gap between two words is wide enough.
    /// </summary>
    public static string JoinLine(IReadOnlyList<OcrWord> words, string? languageTag)
    {
        if (IsSpaceJoiningLanguage(languageTag))
            return JoinWords(words.Select(static w => ToHalfwidthLatin(w.Text)), true);

        var ordered = words
            .Where(static w => !string.IsNullOrEmpty(w.Text))
            .OrderBy(static w => w.X)
            .ToList();
        if (ordered.Count == 0) return "";

        var sb = new StringBuilder();
        var previous = ordered[0];
        var previousText = ToHalfwidthLatin(previous.Text);
        sb.Append(previousText);
        for (var i = 1; i < ordered.Count; i++)
        {
            var current = ordered[i];
            var currentText = ToHalfwidthLatin(current.Text);
            if (WantSpace(previous, previousText, current, currentText)) sb.Append(' ');
            sb.Append(currentText);
            previous = current;
            previousText = currentText;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Normalizes OCR output for Copy/clipboard: fullwidth Latin is folded to ASCII
    /// and, when requested, the lines are joined into one space-separated string.
    /// </summary>
    public static string FormatForClipboard(string? text, bool removeLineBreaks)
    {
        text = ToHalfwidthLatin(text ?? "");
        if (!removeLineBreaks) return text;
        // CR LF and lone CR are both turned into LF first, so every line break splits. Blank lines
        // and padding are dropped before joining.
        return string.Join(" ", text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Adds word boxes for characters of the line text that no recognized word
    /// covers. The words are sorted by X and matched against the line text in
    /// order (first occurrence from the current position, never reordering);
    /// each unmatched stretch gets one synthesized OcrWord per character, laid
    /// out next to the neighbouring words. Words that already spell the line
    /// are returned sorted and unchanged.
    /// </summary>
    public static List<OcrWord> AlignMissingGlyphs(string? lineText, List<OcrWord> ocrWords)
    {
        lineText = ToHalfwidthLatin(lineText);
        // When the line text or the word list is empty, the input list itself is returned, not a
        // sorted copy.
        if (string.IsNullOrEmpty(lineText) || ocrWords.Count == 0) return ocrWords;
        var ordered = ocrWords.OrderBy(static w => w.X).ToList();
        var wordsText = ToHalfwidthLatin(string.Concat(ordered.Select(static w => w.Text)));
        // The order of the input list is never changed; the sorted copy is what gets returned.
        if (string.Equals(lineText, wordsText, StringComparison.Ordinal)) return ordered;

        var result = new List<OcrWord>();
        var cursor = 0;
        foreach (var glyph in ordered)
        {
            var glyphText = ToHalfwidthLatin(glyph.Text);
            if (string.IsNullOrEmpty(glyphText))
            {
                result.Add(glyph);
                continue;
            }
            // The search starts at the cursor, so matched words take up the line text from left to
            // right. A word whose text appears only before the cursor counts as unmatched and is
            // kept in place.
            var found = lineText.IndexOf(glyphText, cursor, StringComparison.Ordinal);
            if (found < 0) // not a plain substring of the line — never reorder
            {
                result.Add(glyph);
                continue;
            }
            if (found > cursor)
                result.AddRange(SynthesizeInGap(lineText[cursor..found], result.Count > 0 ? result[^1] : null, glyph));
            result.Add(glyph);
            cursor = found + glyphText.Length;
        }
        if (cursor < lineText.Length) // the line's trailing gap, anchored on its last word
            result.AddRange(SynthesizeInGap(lineText[cursor..], result.Count > 0 ? result[^1] : null, null));
        return result;
    }

    private static IEnumerable<OcrWord> SynthesizeInGap(string missing, OcrWord? left, OcrWord? right)
    {
        var chars = missing.Select(static c => c.ToString()).ToList();
        if (chars.Count == 0) yield break;
        double x0, y, h;
        // Between two anchors the characters fill the span between them, but each
        // gets at least a minimum width.
        double x1;
        if (left is not null && right is not null)
        {
            x0 = left.X + left.Width;
            // At least one pixel of span is kept even when the right word overlaps or touches the
            // left one.
            x1 = Math.Max(x0 + 1, right.X);
            y = Math.Min(left.Y, right.Y);
            h = Math.Max(left.Height, right.Height);
        }
        else if (left is not null) // missing tail
        {
            // The pitch per missing character is the anchor's width or 0.6 of its height,
            // whichever is larger. For a word 12 wide and 20 high the pitch is 12, so three
            // missing characters span 36.
            var pitch = Math.Max(left.Width, left.Height * 0.6);
            x0 = left.X + left.Width;
            x1 = x0 + pitch * chars.Count;
            y = left.Y;
            h = left.Height;
        }
        else if (right is not null) // missing head
        {
            var pitch = Math.Max(right.Width, right.Height * 0.6);
            x1 = right.X;
            x0 = x1 - pitch * chars.Count;
            y = right.Y;
            h = right.Height;
        }
        else yield break; // no anchor — nothing to lay out glyphs on
        var span = x1 - x0;
        // Each character gets at least 0.45 of the line height, and never less than 3 pixels, so a
        // narrow or zero span still yields visible boxes; a wider span is shared out evenly. With
        // 2 characters, h 20 and a 30-pixel span, cw is max(18, 30) / 2 = 15.
        var cw = Math.Max(chars.Count * Math.Max(h * 0.45, 3), span) / chars.Count;
        for (var i = 0; i < chars.Count; i++)
            yield return new OcrWord(chars[i], x0 + i * cw, y, Math.Max(1, cw), Math.Max(1, h));
    }

    /// <summary>
    /// Folds fullwidth Latin letters, digits and punctuation to their ASCII forms.
    /// </summary>
    public static string FoldFullwidthLatin(string? text) => ToHalfwidthLatin(text);

    private static string ToHalfwidthLatin(string? text)
    {
        // Null is passed through unchanged, so callers may get null back despite the string return
        // type.
        if (string.IsNullOrEmpty(text)) return text!;
        // The text comes back as the same string, with no copy made, when nothing lies in the
        // fullwidth range.
        if (text.AsSpan().IndexOfAnyInRange('\uFF01', '\uFF5E') < 0)
            return text;
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Fullwidth U+FF01..U+FF5E sits exactly 0xFEE0 above ASCII 0x21..0x7E, so subtracting
            // gives the ASCII form, e.g. U+FF21 becomes 'A'. The ideographic space U+3000 lies
            // outside this range and is kept.
            sb.Append(ch is >= '\uFF01' and <= '\uFF5E'
                ? (char)(ch - 0xFEE0)
                : ch);
        }
        return sb.ToString();
    }

    private static bool NeedsWordSpace(string prev, string next)
    {
        if (prev.Length == 0 || next.Length == 0) return false;
        if (char.IsWhiteSpace(prev[^1]) || char.IsWhiteSpace(next[0])) return false;
        return IsMultiCharLatin(prev) && IsMultiCharLatin(next);
    }

    /// <summary>Space when the gap between two words exceeds roughly half a character width.</summary>
    private static bool WantSpace(OcrWord prev, string prevText, OcrWord next, string nextText)
    {
        if (prevText.Length == 0 || nextText.Length == 0) return false;
        // No extra space is added when either side already carries whitespace.
        if (char.IsWhiteSpace(prevText[^1]) || char.IsWhiteSpace(nextText[0])) return false;
        // A negative gap from overlapping boxes never produces a space.
        var gap = next.X - (prev.X + prev.Width);
        var charW = Math.Min(prev.Width / Math.Max(1, prevText.Length), next.Width / Math.Max(1, nextText.Length));
        // The threshold is 0.45 of the narrower per-character width, never under 2 pixels. With
        // per-character widths of 10 and 8, a gap must exceed 3.6 to get a space.
        return gap > Math.Max(2, charW * 0.45);
    }

    private static bool IsMultiCharLatin(string s)
    {
        if (s.Length < 2) return false;
        foreach (var c in s)
        {
            // Anything outside ASCII, including accented letters, means the text is not counted as
            // Latin.
            if (c >= 128) return false;
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '\'') return false;
        }
        return true;
    }
}
