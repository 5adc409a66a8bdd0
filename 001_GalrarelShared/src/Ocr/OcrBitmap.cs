/*
 * Works out an upscale factor for small images and builds an opaque BGRA copy for OCR, scaled with
 * nearest-neighbour sampling. The value ScaleFor returns is the scale Prepare takes.
 */
using SkiaSharp;

namespace Galrarel.Shared.Ocr;

internal static class OcrBitmap
{
    public const int TinyMinEdge = 160;

    public static double ScaleFor(SKBitmap src, int maxEdge = 0)
    {
        var scale = 1.0;
        var minEdge = Math.Min(src.Width, src.Height);
        // Images whose shorter side is under 160 px are doubled. For example, 100x300 gets 2.0. A
        // zero-size side leaves 1.0.
        if (minEdge > 0 && minEdge < TinyMinEdge) scale = 2.0;
        var maxDim = Math.Max(src.Width, src.Height);
        // The doubling is dropped when the longer side would pass maxEdge. With maxEdge 500,
        // 100x300 would become 600 wide, which is over 500, so the scale goes back to 1.0. A
        // maxEdge of 0 means no cap.
        if (maxEdge > 0 && maxDim * scale > maxEdge) scale = 1.0;
        return scale;
    }

    public static SKBitmap Prepare(SKBitmap src, double scale)
    {
        // Everything is drawn over white onto an opaque surface, so the recognizer never has to deal with alpha.
        if (Math.Abs(scale - 1) < 0.01)
        {
            // An already opaque BGRA source only needs a copy, so the caller always gets a new
            // bitmap apart from src.
            if (src.ColorType == SKColorType.Bgra8888 && src.AlphaType == SKAlphaType.Opaque)
                return src.Copy();
            var copy = new SKBitmap(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
            using var c = new SKCanvas(copy);
            c.Clear(SKColors.White);
            c.DrawBitmap(src, 0, 0);
            return copy;
        }
        // Each side is rounded and kept at 1 px or more, so a tiny source never yields a zero-size
        // bitmap.
        var w = Math.Max(1, (int)Math.Round(src.Width * scale));
        var h = Math.Max(1, (int)Math.Round(src.Height * scale));
        var dst = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.White);
        // With filtering off, pixel edges stay hard when upscaling.
        using var paint = new SKPaint { IsAntialias = false, FilterQuality = SKFilterQuality.None };
        canvas.SetMatrix(SKMatrix.CreateScale((float)scale, (float)scale));
        canvas.DrawBitmap(src, 0, 0, paint);
        return dst;
    }
}
