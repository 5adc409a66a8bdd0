using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace WelneRix.Services;

/// <summary>Whole-image transforms shared by the menu and keyboard shortcuts.</summary>
public static class ImageOps
{
    /// <summary>Default chroma distance still counted as background.</summary>
    public const int ColorKeyTolerance = 28;
    /// <summary>Default membership margin: pixels between Tolerance and
    /// Tolerance+Feather keep a proportional alpha.</summary>
    public const int ColorKeyFeather = 16;

    /// <summary>90 degrees, pixel-exact (nearest neighbor).</summary>
    public static SKBitmap Rotate90(SKBitmap src, bool clockwise)
    {
        // Width and height swap. For a 100x50 source the result is 50x100. Clockwise, the
        // translate of 50 then a 90 degree rotate maps source (x,y) to (50-y, x), so the source
        // corner (0,0) lands at the top-right.
        var dst = new SKBitmap(src.Height, src.Width, src.ColorType, src.AlphaType);
        using var c = new SKCanvas(dst);
        c.Clear(SKColors.Transparent);
        if (clockwise)
        {
            c.Translate(dst.Width, 0);
            c.RotateDegrees(90);
        }
        else
        {
            c.Translate(0, dst.Height);
            c.RotateDegrees(-90);
        }
        // With no filtering or antialiasing, a quarter-turn copies each pixel exactly.
        using var p = new SKPaint { FilterQuality = SKFilterQuality.None, IsAntialias = false };
        c.DrawBitmap(src, 0, 0, p);
        return dst;
    }

    /// <summary>Mirror, pixel-exact.</summary>
    public static SKBitmap Flip(SKBitmap src, bool horizontal)
    {
        var dst = new SKBitmap(src.Width, src.Height, src.ColorType, src.AlphaType);
        using var c = new SKCanvas(dst);
        c.Clear(SKColors.Transparent);
        if (horizontal)
        {
            // The translate then scale of -1 maps x to width-x, which keeps the mirrored image on
            // the canvas.
            c.Translate(src.Width, 0);
            c.Scale(-1, 1);
        }
        else
        {
            c.Translate(0, src.Height);
            c.Scale(1, -1);
        }
        using var p = new SKPaint { FilterQuality = SKFilterQuality.None, IsAntialias = false };
        c.DrawBitmap(src, 0, 0, p);
        return dst;
    }

    /// <summary>Transparent Bgra8888 canvas, each side clamped to 64..8192.</summary>
    public static SKBitmap CreateTransparent(int width, int height)
    {
        // Out-of-range sizes are clamped; for example, 10x10000 becomes 64x8192.
        width = Math.Clamp(width, 64, 8192);
        height = Math.Clamp(height, 64, 8192);
        var bmp = new SKBitmap(new SKImageInfo(
            width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        bmp.Erase(SKColors.Transparent);
        return bmp;
    }

    public static SKBitmap Resize(SKBitmap src, int w, int h)
    {
        var info = new SKImageInfo(w, h, src.ColorType, src.AlphaType);
        // If Resize returns null, the fallback copy keeps the original size.
        return src.Resize(info, SKFilterQuality.High) ?? src.Copy();
    }

    /// <summary>
    /// MSPaint-style color-key: flood-fill connected pixels whose BGR lies
    /// within <paramref name="tolerance"/> (Chebyshev distance, 0-255) of the
    /// seed pixel's BGR, starting at (seedX, seedY), and zero their alpha.
    /// Touching pixels within the feather band keep a proportional alpha.
    /// A seed that is already transparent changes nothing. Returns a new bitmap.
    /// </summary>
    public static SKBitmap MakeColorTransparent(SKBitmap bmp, int seedX, int seedY,
        int tolerance = ColorKeyTolerance, int feather = ColorKeyFeather)
        => FloodFill(bmp, seedX, seedY, null, tolerance, feather);

    /// <summary>
    /// The same connected-region flood as <see cref="MakeColorTransparent"/>,
    /// generalized into the Paint bucket: the matched pixels are PAINTED
    /// <paramref name="fill"/> (the feather band blends proportionally toward it),
    /// OR zeroed alpha when <paramref name="fill"/> is null. Returns a new bitmap.
    /// </summary>
    public static SKBitmap FloodFill(SKBitmap bmp, int seedX, int seedY, SKColor? fill,
        int tolerance = ColorKeyTolerance, int feather = ColorKeyFeather)
    {
        // Working on a copy leaves the caller's bitmap unchanged in every path.
        if (bmp.Width < 1 || bmp.Height < 1) return bmp.Copy();

        const SKColorType bgra = SKColorType.Bgra8888;
        var target = new SKBitmap(new SKImageInfo(
            bmp.Width, bmp.Height, bgra, SKAlphaType.Unpremul));
        if (!bmp.CopyTo(target))
        {
            target.Dispose();
            target = bmp.Copy() ?? throw new InvalidOperationException("bitmap copy failed");
        }
        // A seed outside the image is moved to the nearest edge pixel.
        seedX = Math.Clamp(seedX, 0, target.Width - 1);
        seedY = Math.Clamp(seedY, 0, target.Height - 1);
        ApplyFloodBgra(target, seedX, seedY, fill, tolerance, feather);
        return target;
    }

    private static void ApplyFloodBgra(SKBitmap bmp, int seedX, int seedY, SKColor? fill,
        int tolerance, int feather)
    {
        // Chebyshev distance is the largest per-channel difference. For example, (10,200,30)
        // against (20,190,60) gives 30, just outside the default tolerance of 28.
        static int Dist(byte b, byte g, byte r,
            byte sb, byte sg, byte sr)
        {
            int db = Math.Abs(b - sb), dg = Math.Abs(g - sg), dr = Math.Abs(r - sr);
            return Math.Max(db, Math.Max(dg, dr));
        }

        IntPtr ptr = bmp.GetPixels();
        if (ptr == IntPtr.Zero) return;
        int len = bmp.ByteCount;
        if (len < 4) return;
        byte[] buf = new byte[len];
        Marshal.Copy(ptr, buf, 0, len);

        int w = bmp.Width, h = bmp.Height, stride = bmp.RowBytes;
        int seedOff = seedY * stride + seedX * 4;
        if (seedOff + 3 >= len) return;

        bool seedTransparent = buf[seedOff + 3] == 0;
        // Zero-erase with a transparent seed is a no-op. A PAINT with a
        // transparent seed fills the connected transparent region.
        if (seedTransparent && fill == null) return;
        byte tr = buf[seedOff + 2], tg = buf[seedOff + 1], tb = buf[seedOff];

        // Negative values count as 0. With the defaults, soft = 28 + 16 = 44.
        int hard = Math.Max(0, tolerance), fthr = Math.Max(0, feather);
        int soft = hard + fthr;

        // Painted pixels are WRITTEN with the fill color, not erased.
        byte fb = fill?.Blue ?? 0, fg = fill?.Green ?? 0,
             fr = fill?.Red ?? 0, fa = fill?.Alpha ?? 0;
        bool zero = fill == null;

        // Pixels are marked when enqueued, so each is queued at most once. The queue-based flood
        // avoids deep recursion on large regions.
        var flooded = new bool[w * h];
        var q = new System.Collections.Generic.Queue<int>();

        void TryEnqueue(int px, int py)
        {
            // The unsigned cast rejects negative coordinates and those past the edge in a single
            // comparison.
            if ((uint)px >= (uint)w || (uint)py >= (uint)h) return;
            int lin = py * w + px;
            if (flooded[lin]) return;
            int o = py * stride + px * 4;
            if (o + 3 >= len) return;
            if (seedTransparent)
            {
                // Transparent seed only floods PRIOR transparency.
                if (buf[o + 3] != 0) return;
            }
            else
            {
                // An opaque-seed flood never crosses pixels that are already transparent.
                if (buf[o + 3] == 0) return;
                if (Dist(buf[o], buf[o + 1], buf[o + 2], tb, tg, tr) > hard) return;
            }
            flooded[lin] = true;
            q.Enqueue(lin);
        }

        // A pixel outside the flood feathers only when it touches a flooded
        // pixel in one of the four directions.
        bool TouchesFlood(int px, int py)
        {
            if (px > 0 && flooded[py * w + px - 1]) return true;
            if (px + 1 < w && flooded[py * w + px + 1]) return true;
            if (py > 0 && flooded[(py - 1) * w + px]) return true;
            return py + 1 < h && flooded[(py + 1) * w + px];
        }

        int seedLin = seedY * w + seedX;
        // The seed is marked without the tolerance test, so it is always in the region.
        flooded[seedLin] = true;
        q.Enqueue(seedLin);
        while (q.Count > 0)
        {
            int cur = q.Dequeue();
            int x = cur % w, y = cur / w;
            TryEnqueue(x - 1, y);
            TryEnqueue(x + 1, y);
            TryEnqueue(x, y - 1);
            TryEnqueue(x, y + 1);
        }

        for (int y = 0; y < h; y++)
        {
            int rowBase = y * stride;
            for (int x = 0; x < w; x++)
            {
                int lin = y * w + x;
                int off = rowBase + x * 4;
                if (off + 3 >= len) continue;

                if (flooded[lin])
                {
                    if (zero)
                    {
                        buf[off] = buf[off + 1] = buf[off + 2] = buf[off + 3] = 0;
                    }
                    else
                    {
                        buf[off] = fb; buf[off + 1] = fg; buf[off + 2] = fr; buf[off + 3] = fa;
                    }
                    continue;
                }

                if (fthr <= 0 || seedTransparent) continue;
                byte a0 = buf[off + 3];
                // The feather reaches only pixels directly beside the flood, one pixel deep,
                // whatever the feather width.
                if (a0 == 0 || !TouchesFlood(x, y)) continue;
                int dist = Dist(buf[off], buf[off + 1], buf[off + 2], tb, tg, tr);
                if (dist <= hard || dist >= soft) continue;
                // With the defaults, dist 36 gives m = 0.5: knock-out halves the alpha, and paint
                // blends 50% toward the fill. Dist 29 gives m = 0.0625, so alpha 255 becomes 15.
                float m = (dist - hard) / (float)fthr;

                if (zero)
                {
                    // Knock-out: proportional alpha across the feather band;
                    // a fully cleared pixel also loses its color.
                    byte a = (byte)Math.Clamp((int)(a0 * m), 0, 255);
                    buf[off + 3] = a;
                    if (a == 0) buf[off] = buf[off + 1] = buf[off + 2] = 0;
                }
                else
                {
                    // Paint bucket: coverage blend toward the fill color,
                    // weighted by (1 - m).
                    float w1 = 1f - m;
                    // Lerp rounds to the nearest value; for example, 100 toward 200 at t = 0.25
                    // gives 125.
                    buf[off]     = Lerp(buf[off],     fb, w1);
                    buf[off + 1] = Lerp(buf[off + 1], fg, w1);
                    buf[off + 2] = Lerp(buf[off + 2], fr, w1);
                    buf[off + 3] = Lerp(a0,           fa, w1);
                }
            }
        }

        // The buffer is written back first, then NotifyPixelsChanged is called so Skia drops any
        // cached view of the old pixels.
        Marshal.Copy(buf, 0, ptr, len);
        bmp.NotifyPixelsChanged();
    }

    /// <summary>Zero alpha (and RGB) for every pixel in a document-space rect.</summary>
    public static void ClearRectangle(SKBitmap bmp, int x, int y, int w, int h)
    {
        if (w < 1 || h < 1 || bmp.Width < 1 || bmp.Height < 1) return;
        // A rectangle partly outside the bitmap is cut to its bounds. One that starts past the
        // right edge still clears a column; for example, x=500 on a 400-wide image becomes x=399,
        // w=1.
        // A start left of or above the image shortens the rectangle by as much.
        int right = x + w, bottom = y + h;
        x = Math.Clamp(x, 0, bmp.Width - 1);
        y = Math.Clamp(y, 0, bmp.Height - 1);
        w = Math.Clamp(right - x, 1, bmp.Width - x);
        h = Math.Clamp(bottom - y, 1, bmp.Height - y);

        IntPtr ptr = bmp.GetPixels();
        if (ptr == IntPtr.Zero) return;
        int len = bmp.ByteCount;
        byte[] buf = new byte[len];
        Marshal.Copy(ptr, buf, 0, len);
        int stride = bmp.RowBytes;

        for (int py = y; py < y + h; py++)
        {
            int row = py * stride + x * 4;
            for (int px = 0; px < w; px++)
            {
                int o = row + px * 4;
                buf[o] = buf[o + 1] = buf[o + 2] = buf[o + 3] = 0;
            }
        }
        Marshal.Copy(buf, 0, ptr, len);
        bmp.NotifyPixelsChanged();
    }

    /// <summary>
    /// Linear interpolation, rounded to nearest and clamped back into a byte.
    /// </summary>
    private static byte Lerp(byte from, byte to, float t)
        => (byte)Math.Clamp((int)MathF.Round(from + (to - from) * t), 0, 255);
}
