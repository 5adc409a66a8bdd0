/*
 * Chooses how display bitmaps are filtered and keeps a chain of halved copies, so drawing at small
 * zoom starts from a bitmap of similar size. DisplayMips builds its levels once from a full
 * bitmap. Draw picks the smallest level at least as wide as the target width, and ViewSample
 * supplies a paint whose filter quality matches the scale that remains. The full bitmap stays the
 * caller's; only the reductions are disposed here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace WelneRix.Services;

/// <summary>
/// Filter selection for drawing display bitmaps at a given scale.
/// </summary>
internal static class ViewSample
{
    /// <summary>
    /// The caller owns and must dispose the returned paint, as Draw does with using.
    /// </summary>
    public static SKPaint Paint(float scale) => new()
    {
        IsAntialias = false,
        FilterQuality = Quality(scale),
    };

    /// Scales close to 1:1 draw pixels literally; enlargements use high
    /// quality filtering and shrinks use medium quality.
    public static SKFilterQuality Quality(float scale)
    {
        // The sign is ignored, so a mirrored scale of −2 is treated like 2.
        float measured = MathF.Abs(scale);
        // A 1.5% band counts as 1:1: a scale of 1.01 gives None, 2 gives High and 0.5 gives
        // Medium.
        if (measured >= 0.985f && measured <= 1.015f) return SKFilterQuality.None;
        return measured > 1f ? SKFilterQuality.High : SKFilterQuality.Medium;
    }
}

/// <summary>
/// Immutable display pyramid: full-resolution bitmap plus deterministic half-size
/// average reductions.
/// </summary>
internal sealed class DisplayMips : IDisposable
{
    private bool _disposed;
    /// <summary>
    /// Only the reductions built here, which Dispose frees.
    /// </summary>
    private readonly List<SKBitmap> _owned = [];
    /// <summary>
    /// Level 0 is the full bitmap; each following level is half the size of the one before it.
    /// </summary>
    private readonly List<SKBitmap> _levels = [];

    private DisplayMips(SKBitmap full)
    {
        _levels.Add(full);
        var current = full;
        // Halving continues while both sides exceed 32. For example, 1000×600 gives 500×300,
        // 250×150, 125×75, 62×37 and finally 31×18, six levels in all.
        while (current.Width > 32 && current.Height > 32)
        {
            var next = BoxDown2(current);
            // A null reduction ends the chain with the levels built so far.
            if (next == null) break;
            if (next.Width >= current.Width && next.Height >= current.Height)
            {
                next.Dispose(); break;
            }
            _owned.Add(next);
            _levels.Add(next);
            current = next;
        }
    }

    public static DisplayMips? FromFull(SKBitmap? full) => full == null ? null : new DisplayMips(full);
    public int FullWidth => _levels[0].Width;
    public int FullHeight => _levels[0].Height;

    public void Draw(SKCanvas canvas, float zoom)
    {
        // The destination is the full image size in canvas units; the zoom only decides which
        // level is sampled.
        var dest = SKRect.Create(0, 0, FullWidth, FullHeight);
        Draw(canvas, dest, FullWidth * zoom);
    }

    public void Draw(SKCanvas canvas, SKRect dest, float destWpx)
    {
        var bmp = Pick(destWpx);
        // The scale is the target width over the chosen level's width. For example, 300 from a
        // 500-wide level gives 0.6 and so Medium. Math.Max keeps a zero width from dividing by
        // zero.
        using var paint = ViewSample.Paint(destWpx / Math.Max(bmp.Width, 1));
        canvas.DrawBitmap(bmp, SKRect.Create(0, 0, bmp.Width, bmp.Height), dest, paint);
    }

    private SKBitmap Pick(float destWpx)
    {
        // Scanning from the smallest level returns the first one at least as wide as wanted. With
        // widths 1000, 500, 250, 125, 62 and 31, a target of 300 picks 500, and a target above
        // 1000 falls back to the full bitmap. Targets below 1 count as 1, so they pick the
        // smallest level.
        float want = Math.Max(1f, destWpx);
        for (int i = _levels.Count - 1; i >= 0; i--)
            if (_levels[i].Width >= want) return _levels[i];
        return _levels[0];
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        foreach (var b in _owned) b.Dispose();
        _owned.Clear(); _levels.Clear();
    }

    private static SKBitmap? BoxDown2(SKBitmap src)
    {
        // A 1×1 source cannot be reduced, so null stops the chain; a source with one side of 1
        // keeps that side at 1.
        if (src.Width < 2 && src.Height < 2) return null;
        int w = Math.Max(1, src.Width / 2), h = Math.Max(1, src.Height / 2);
        // The reduction keeps the source's colour type, so the bytes averaged below keep their
        // channel order.
        var info = new SKImageInfo(w, h, src.ColorType, src.AlphaType);
        var dst = new SKBitmap(info);
        using (var sp = src.PeekPixels()) using (var dp = dst.PeekPixels())
        {
            // Formats other than four bytes per pixel, or bitmaps whose pixels cannot be reached,
            // are reduced by Skia's high-quality resize instead.
            if (sp == null || dp == null || sp.BytesPerPixel != 4 || dp.BytesPerPixel != 4)
            { dst.Dispose(); return src.Resize(info, SKFilterQuality.High); }
            IntPtr sptr = sp.GetPixels(), dptr = dp.GetPixels();
            if (sptr == IntPtr.Zero || dptr == IntPtr.Zero)
            { dst.Dispose(); return src.Resize(info, SKFilterQuality.High); }
            int spitch = sp.RowBytes, dpitch = dp.RowBytes, sw = src.Width, sh = src.Height;
            // The arrays are sized by row pitch, so indexing below steps by pitch rather than by
            // width.
            var srcBytes = new byte[spitch * sh]; var dstBytes = new byte[dpitch * h];
            Marshal.Copy(sptr, srcBytes, 0, srcBytes.Length);
            for (int y = 0; y < h; y++)
            {
                // Each output pixel averages a 2×2 block. Clamping repeats the last row or column
                // when that side is 1. With odd sizes the last source row or column is left out:
                // width 5 gives 2 pixels, from columns 0–1 and 2–3.
                int y0 = Math.Min(y * 2, sh - 1), y1 = Math.Min(y0 + 1, sh - 1);
                int drow = y * dpitch, row0 = y0 * spitch, row1 = y1 * spitch;
                for (int x = 0; x < w; x++)
                {
                    int x0 = Math.Min(x * 2, sw - 1), x1 = Math.Min(x0 + 1, sw - 1);
                    int p00 = row0 + x0 * 4, p01 = row0 + x1 * 4, p10 = row1 + x0 * 4, p11 = row1 + x1 * 4, dx = drow + x * 4;
                    dstBytes[dx] = Avg(srcBytes[p00], srcBytes[p01], srcBytes[p10], srcBytes[p11]);
                    dstBytes[dx + 1] = Avg(srcBytes[p00 + 1], srcBytes[p01 + 1], srcBytes[p10 + 1], srcBytes[p11 + 1]);
                    dstBytes[dx + 2] = Avg(srcBytes[p00 + 2], srcBytes[p01 + 2], srcBytes[p10 + 2], srcBytes[p11 + 2]);
                    dstBytes[dx + 3] = Avg(srcBytes[p00 + 3], srcBytes[p01 + 3], srcBytes[p10 + 3], srcBytes[p11 + 3]);
                }
            }
            Marshal.Copy(dstBytes, 0, dptr, dstBytes.Length);
            // The reduction is marked immutable, since levels are never changed once built.
            dst.SetImmutable();
            return dst;
        }
    }

    /// <summary>
    /// Adding 2 rounds the mean to nearest: 10, 11, 11 and 11 sum to 43, and (43 + 2) / 4 = 11.
    /// </summary>
    private static byte Avg(byte a, byte b, byte c, byte d) => (byte)((a + b + c + d + 2) / 4);
}
