/*
 * Sizes text annotation frames in document pixels by measuring with WPF FormattedText. FitBounds
 * places a frame at a given top-left corner: single-line text grows to its natural width, while
 * text with line breaks wraps inside a capped width. MeasureHeight gives the frame height for a
 * fixed width, and MeasureNaturalFrameWidth gives the unwrapped width of the widest line. All of
 * them clamp the font size to 8..480 and the pad to at least 4. They add the same outline and
 * shadow allowances, derived from the font size, so their results agree for the same annotation.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SkiaSharp;
using WelneRix.Models;

namespace WelneRix.Services;

/// <summary>
/// Measures text annotations and keeps the selection frame in sync with styling.
/// </summary>
public static class TextLayout
{
    public static SKRect FitBounds(Annotation o, float left, float top, float preferredWidth = 280f)
    {
        // Null or empty text is measured as one space, so the frame keeps a non-zero size.
        string t = string.IsNullOrEmpty(o.Text) ? " " : o.Text!;
        float fs = Math.Clamp(o.FontSize, 8f, 480f);
        float pad = Math.Max(4f, o.Pad);
        float outlineW = OutlineWidth(o, fs);
        float shadowExtra = ShadowExtra(o, fs);
        float layoutPad = LayoutPad(o, pad);

        // Either '\n' or '\r' counts as a break, and only then is the width capped and the text
        // wrapped.
        bool hasBreak = t.Contains('\n') || t.Contains('\r');
        var ft = CreateFormatted(o, t, fs, Brushes.Black);
        // Zero lifts the width limit, so this is the unwrapped width, floored at half the font
        // size (14 for fs 28).
        ft.MaxTextWidth = 0d;
        float naturalW = (float)Math.Max(ft.WidthIncludingTrailingWhitespace, fs * 0.5);

        if (!hasBreak)
        {
            // Single line: grow with text.
            ft.MaxTextWidth = naturalW + 8f;
            // The single-line frame gets no width cap, only the 48 minimum.
            return SizeFromFormatted(o, left, top, ft, layoutPad, pad, outlineW, shadowExtra, 48f);
        }

        // With preferredWidth 280 and a plain pad of 10, the cap is 280, the content width 260 and
        // the wrap width 268. The frame width is then limited to 280.
        float cap = Math.Max(80f, preferredWidth);
        float contentW = Math.Max(40f, cap - layoutPad * 2f);
        ft.MaxTextWidth = contentW + 8f;
        return SizeFromFormatted(o, left, top, ft, layoutPad, pad, outlineW, shadowExtra, 48f, cap);
    }

    public static float MeasureHeight(Annotation o, float width)
    {
        string t = string.IsNullOrEmpty(o.Text) ? " " : o.Text!;
        float fs = Math.Clamp(o.FontSize, 8f, 480f);
        float pad = Math.Max(4f, o.Pad);
        float outlineW = OutlineWidth(o, fs);
        float shadowExtra = ShadowExtra(o, fs);
        float layoutPad = LayoutPad(o, pad);
        float contentW = Math.Max(40f, width - layoutPad * 2f);

        var ft = CreateFormatted(o, t, fs, Brushes.Black);
        ft.MaxTextWidth = 0d;
        float naturalW = (float)Math.Max(ft.WidthIncludingTrailingWhitespace, fs * 0.5);
        bool hasBreak = t.Contains('\n') || t.Contains('\r');
        // Single-line text that fits within the content width keeps its natural width; anything
        // else wraps at the content width, and both get 8 of slack.
        ft.MaxTextWidth = !hasBreak && naturalW <= contentW + 1f
            ? naturalW + 8f
            : contentW + 8f;

        Rect geo = ft.BuildGeometry(new Point(0, 0)).Bounds;
        // Glyph height is the largest of the ink height, the formatted line height and the font
        // size.
        float glyphH = (float)Math.Max(Math.Max(geo.IsEmpty ? 0 : geo.Height, ft.Height), fs);
        float frameH = ContentHeight(o, glyphH, fs, pad, outlineW, shadowExtra);
        // The extra 2 matches SizeFromFormatted, so both give the same height for the same text
        // and width.
        return frameH + 2f;
    }

    /// <summary>Frame width of the widest line without wrapping.</summary>
    public static float MeasureNaturalFrameWidth(Annotation o)
    {
        // Turning '\r' into '\n' makes a CRLF pair yield an empty part, which is measured as a
        // space.
        string t = string.IsNullOrEmpty(o.Text) ? " " : o.Text!.Replace('\r', '\n');

        if (t.IndexOf('\n') >= 0)
        {
            float maxW = 0f;
            foreach (string part in t.Split('\n'))
            {
                float pw = MeasurePlainLineWidth(o, string.IsNullOrEmpty(part) ? " " : part);
                if (pw > maxW) maxW = pw;
            }
            return maxW;
        }

        return MeasurePlainLineWidth(o, t);
    }

    private static float MeasurePlainLineWidth(Annotation o, string line)
    {
        float fs = Math.Clamp(o.FontSize, 8f, 480f);
        float pad = Math.Max(4f, o.Pad);
        float outlineW = OutlineWidth(o, fs);
        float shadowExtra = ShadowExtra(o, fs);
        float layoutPad = LayoutPad(o, pad);

        var ft = CreateFormatted(o, line, fs, Brushes.Black);
        ft.MaxTextWidth = 0d;
        float naturalW = (float)Math.Max(ft.WidthIncludingTrailingWhitespace, fs * 0.5);
        Geometry geo = ft.BuildGeometry(new Point(0, 0));
        // Ink bounds replace the advance width when they are wider.
        if (!geo.Bounds.IsEmpty)
            naturalW = Math.Max(naturalW, (float)geo.Bounds.Width);

        // Uses the same width formula as SizeFromFormatted (65% of the outline, 35% of the shadow
        // extra, floor 48), but without the shape minimum of 72.
        return Math.Max(48f, naturalW + layoutPad * 2f + outlineW * 0.65f + shadowExtra * 0.35f);
    }

    /// <summary>
    /// Frame rectangle for the measured text, including padding, outline and shadow.
    /// </summary>
    private static SKRect SizeFromFormatted(
        Annotation o,
        float left,
        float top,
        FormattedText ft,
        float layoutPad,
        float pad,
        float outline,
        float shadow,
        float minW,
        float? widthCap = null)
    {
        float fs = Math.Clamp(o.FontSize, 8f, 480f);
        Rect geo = ft.BuildGeometry(new Point(0, 0)).Bounds;
        float geoW = (float)Math.Max(geo.IsEmpty ? 0 : geo.Width, ft.WidthIncludingTrailingWhitespace);
        float glyphH = (float)Math.Max(Math.Max(geo.IsEmpty ? 0 : geo.Height, ft.Height), fs);

        // For plain text with fs 28, pad 10 and ink width 100, the outline is 4.48 and the shadow
        // extra 2.92, giving 100 + 20 + 2.91 + 1.02 ≈ 123.9.
        float contentWidth = Math.Max(minW, geoW + layoutPad * 2f + outline * 0.65f + shadow * 0.35f);
        // The cap applies after padding is added and never drops below minW.
        if (widthCap is { } cap)
            contentWidth = Math.Min(contentWidth, Math.Max(minW, cap));
        // Applied after the cap, so a shaped frame is at least 72 wide even when the cap is
        // smaller.
        if (o.TextShape != TextShape.Plain)
            contentWidth = Math.Max(contentWidth, 72f);

        float frameH = ContentHeight(o, glyphH, fs, pad, outline, shadow) + 2f;
        return SKRect.Create(left, top, contentWidth, frameH);
    }

    private static float ContentHeight(Annotation o, float glyphH, float fontSize, float pad, float outline, float shadow)
    {
        // The larger of 1.15 font sizes plus the pads, and the glyph height plus the pads, half
        // the outline and the shadow. For fs 28, pad 10 and glyph height 37, that is max(52.2,
        // 62.16) = 62.16.
        float glyphArea = glyphH + pad * 2f;
        float outlineHalf = outline * 0.5f + shadow;
        return Math.Max(fontSize * 1.15f + pad * 2f, glyphArea + outlineHalf);
    }

    /// <summary>
    /// Shadow blur, offset, and layout padding derived proportionally from font size.
    /// </summary>
    public static TextShadowMetrics ShadowMetrics(Annotation o, float fontSize)
    {
        // With the shadow off, all metrics are zero, so ShadowExtra adds nothing.
        if (!o.ShowTextShadow)
            return default;

        // For fs 100: dy 5.5, dx 1.98, blur 10, pad 24 + 5.5 + 2 = 31.5. For fs 28 the clamps give
        // dy 1.8 and blur 2.8.
        double dy = Math.Clamp(fontSize * 0.055, 1.8, 8);
        double dx = dy * 0.36;
        double blur = Math.Clamp(fontSize * 0.10, 2.8, 14);
        double pad = blur * 2.4 + Math.Max(dx, dy) + 2;
        return new TextShadowMetrics(Blur: blur, Dx: dx, Dy: dy, Pad: pad);
    }

    private static float ShadowExtra(Annotation o, float fontSize)
    {
        TextShadowMetrics s = ShadowMetrics(o, fontSize);
        // The extra equals the offset plus 40% of the blur: 1.8 + 1.12 = 2.92 at fs 28.
        return s.Pad <= 0 ? 0f : (float)(s.Dy + s.Blur * 0.4);
    }

    /// <summary>
    /// Inset from the dashed frame so glyphs never sit on the edge.
    /// Smaller inset when the text sits inside a shape.
    /// </summary>
    private static float LayoutPad(Annotation o, float pad)
    {
        // Inside a shape the inset is 40% of the pad, floored at 2, so a pad of 10 gives 4.
        if (o.TextShape != TextShape.Plain)
            return Math.Max(2f, pad * 0.4f);
        return pad;
    }

    private static float OutlineWidth(Annotation o, float fontSize)
    {
        if (!o.ShowTextOutline)
            return 0f;
        // Stroke is 16% of the font size times the scale, with the scale floored at 0.55. It is
        // clamped between 3 and max(2, 35% of fs); below fs 8.6 the upper bound is under 3 and
        // wins, as in the renderer (at fs 8 the stroke is 2.8).
        double maxStroke = Math.Max(2.0, fontSize * 0.35);
        return (float)Math.Clamp(
            fontSize * 0.16 * Math.Max(0.55, o.OutlineScale),
            Math.Min(3.0, maxStroke),
            maxStroke);
    }

    public static FormattedText CreateFormatted(Annotation o, string text, double fontSize, Brush brush)
    {
        // Match Skia text face — avoid segoe UI when the annotation stores a Japanese family.
        string ff = string.IsNullOrWhiteSpace(o.FontFamily) || o.FontFamily.Contains("Segoe", StringComparison.OrdinalIgnoreCase)
            ? "Yu Gothic UI"
            : o.FontFamily!;
        // The listed fallback families are appended after the chosen family. Bold maps to Bold
        // weight, otherwise to SemiBold, never Normal.
        var tf = new Typeface(
            new FontFamily(ff + ", Meiryo UI, MS UI Gothic, Segoe UI"),
            FontStyles.Normal,
            o.Bold ? FontWeights.Bold : FontWeights.SemiBold,
            FontStretches.Normal);

        // pixelsPerDip is fixed at 1, so the measurements do not depend on the monitor's DPI.
        return new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            tf,
            fontSize,
            brush,
            pixelsPerDip: 1.0)
        {
            Trimming = TextTrimming.None
        };
    }

    /// <summary>Blur / offset / pad for Skia MaskBlur — proportional to fontSize.</summary>
    public readonly record struct TextShadowMetrics(double Blur, double Dx, double Dy, double Pad);
}
