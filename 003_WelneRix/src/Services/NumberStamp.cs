using SkiaSharp;

namespace WelneRix.Services;

// Numbered stamp math: parsing, colors, sizes and drawing.
public static class NumberStamp
{
    public const int Min = 1;
    public const int Max = 99;

    // Document units, the same space text boxes use.
    public const float DiameterMin = 24f;
    public const float DiameterMax = 160f;
    public const float DefaultDiameter = 56f;

    // The disk is white, or dark when the ink is near-white (see Plate).
    public static readonly SKColor Disk = SKColors.White;
    public static readonly SKColor DarkDisk = new(0x1E, 0x1E, 0x1E);

    private static float _sampleWidth;

    // 1-2 ASCII digits, 1..99.
    public static bool TryParse(string? text, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var trimmed = text.Trim();
        // Longer than two characters is rejected before parsing, so "007" fails even though it
        // names 7.
        if (trimmed.Length == 0 || trimmed.Length > 2)
            return false;
        // Only ASCII 0-9 is accepted, since char.IsDigit would also let through other scripts'
        // digits that int.TryParse may reject.
        if (trimmed.Any(c => !char.IsAsciiDigit(c)))
            return false;
        if (!int.TryParse(trimmed, out value))
            return false;
        // "0" and "00" parse but fall below Min and are refused.
        return value is >= Min and <= Max;
    }

    public static SKColor Ink(SKColor color) => color.WithAlpha(255);

    // The fill that sits behind the number: the white disk, unless every
    // channel of the ink is above 245, then the dark disk so the ink
    // still contrasts it.
    public static SKColor Plate(SKColor ink)
        => ink.Red > 245 && ink.Green > 245 && ink.Blue > 245
            ? DarkDisk
            : Disk;

    // Ring thickness scales with the stamp size so a small stamp does
    // not end up as a fat filled blob and a large one still reads as a ring.
    public static float RingWidth(float diameter) => Math.Clamp(diameter * 0.075f, 2.2f, 9f);

    // Sizes the font so the sample "88", measured once in the bold UI
    // face at 100pt, spans 62% of the diameter, clamped to a sane band.
    public static float FontSizeFor(float diameter)
    {
        // A measurement under one unit means the face gave no usable width, so it is retried on
        // the next call.
        if (_sampleWidth < 1f) // compute once, then reuse
        {
            using var probe = new SKPaint
            {
                Typeface = Typefaces.Ui(bold: true),
                TextSize = 100f,
                IsAntialias = true,
            };
            _sampleWidth = probe.MeasureText("88");
        }
        // With no usable measurement the size falls back to 42% of the diameter.
        if (_sampleWidth < 1f)
            return Math.Clamp(diameter * 0.42f, 8f, Math.Max(8f, diameter));
        // For example, if "88" measured 120 at 100pt, a 56 diameter gives 100 * 34.72 / 120, about
        // 28.9. Under a diameter of 10 the upper bound would fall below 8, so 8 is the floor of
        // both bounds.
        float size = 100f * (diameter * 0.62f) / _sampleWidth;
        return Math.Clamp(size, 8f, Math.Max(8f, diameter * 0.8f));
    }

    // Draws the stamp into `bounds` (a square in document units).
    // A fully transparent plate falls back to the white disk.
    public static void Draw(SKCanvas canvas, SKRect bounds, string text, SKColor ink, SKColor plate)
    {
        if (bounds.Width < 2f || bounds.Height < 2f)
            return;

        float diameter = Math.Min(bounds.Width, bounds.Height);
        float ring = RingWidth(diameter);

        using (var fill = new SKPaint
        {
            Color = plate.Alpha == 0 ? Disk : plate,
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        })
        canvas.DrawOval(bounds, fill);
        using (var stroke = new SKPaint
        {
            Color = ink,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = ring,
            IsAntialias = true,
        })
        // Inset by half the stroke width so the ring sits entirely inside
        // the bounds (Skia strokes straddle the path outline, so an un-
        // inset stroke would bleed outside the box).
        canvas.DrawOval(SKRect.Inflate(bounds, -ring / 2f, -ring / 2f), stroke);

        // An empty label draws as "1", so a stamp never shows as a bare ring.
        string label = string.IsNullOrEmpty(text) ? "1" : text;
        using (var paint = new SKPaint
        {
            Color = ink,
            IsAntialias = true,
            Typeface = Typefaces.Ui(bold: true),
            TextSize = FontSizeFor(Math.Max(8f, diameter - ring * 2.4f)),
            TextAlign = SKTextAlign.Center,
        })
        {
            // Center on the measured glyph bounds, so glyphs with
            // different ascender/descender heights (e.g. 1 vs 9) line
            // up on the same visual center.
            var b = new SKRect();
            paint.MeasureText(label, ref b);
            // Subtracting the glyph box middle from the rect middle puts the ink's visual center
            // on MidY rather than the baseline.
            float cy = bounds.MidY - (b.Top + b.Bottom) / 2f;
            canvas.DrawText(label, bounds.MidX, cy, paint);
        }
    }
}
