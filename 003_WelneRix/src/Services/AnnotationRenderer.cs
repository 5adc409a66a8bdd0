using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using SkiaSharp;
using WelneRix.Models;

namespace WelneRix.Services;

/// <summary>Draws annotations onto a canvas (used for display, selection, and burning into the final image).</summary>
public static class AnnotationRenderer
{
    // Arrow proportions relative to the stroke width; PlaceArrow shrinks them when the mark is short.
    private const float ArrowShaft = 1.8f;      // shaft half-width = this × width
    private const float ArrowHeadLengths = 2.2f; // head length = this × shaft diameter
    private const float ArrowHeadHalf = 1.15f;   // head half-width = this × shaft diameter
    private const float ArrowHeadCap = 0.42f;

    /// <summary>
    /// Composites the image over a checkerboard into an opaque bitmap, so transparent
    /// parts show the checkerboard and translucent strokes blend over it.
    /// </summary>
    public static SKBitmap ComposeWithCheckerboard(SKBitmap image, int cell = 8)
    {
        int w = image.Width, h = image.Height;
        // Opaque alpha type holds because every pixel is written with A = 255, first by the fill
        // and then by the blend.
        var result = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        FillCheckerboard(result, cell);
        BlendSrcOver(result, image);
        return result;
    }

    /// <summary>Checkerboard of light gray (208) and dark gray (152) cells, filled per pixel
    /// into a Bgra8888 bitmap.</summary>
    private static void FillCheckerboard(SKBitmap dst, int cell)
    {
        // Cells are at least 4 pixels wide.
        cell = Math.Max(4, cell);
        int w = dst.Width, h = dst.Height;
        var light = new SKColor(208, 208, 212);
        var dark = new SKColor(152, 152, 160);
        var buf = dst.GetPixels();
        int rowBytes = dst.RowBytes;
        // The pattern is built in a managed array and copied once. Row padding beyond w × 4 bytes
        // is written as zero.
        var bytes = new byte[dst.ByteCount];
        for (int y = 0; y < h; y++)
        {
            int row = y * rowBytes;
            for (int x = 0; x < w; x++)
            {
                // The parity of the cell indices alternates the colours. With cell 8, pixel (9, 3)
                // is in cell (1, 0), so it is dark.
                var color = ((x / cell + y / cell) & 1) == 0 ? light : dark;
                int off = row + x * 4;
                bytes[off] = color.Blue;     // B
                bytes[off + 1] = color.Green; // G
                bytes[off + 2] = color.Red;   // R
                bytes[off + 3] = 255;         // A
            }
        }
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, buf, bytes.Length);
        dst.NotifyPixelsChanged();
    }

    /// <summary>paint over the checkerboard base: src's fully transparent pixels show the
    /// checkerboard below, and translucent strokes blend over it.</summary>
    private static void BlendSrcOver(SKBitmap dst, SKBitmap src)
    {
        // Only the overlapping area is blended, so a source larger or smaller than the base never
        // indexes past either buffer.
        int w = Math.Min(dst.Width, src.Width), h = Math.Min(dst.Height, src.Height);
        var srcBytes = new byte[src.ByteCount];
        var dstBytes = new byte[dst.ByteCount];
        System.Runtime.InteropServices.Marshal.Copy(src.GetPixels(), srcBytes, 0, srcBytes.Length);
        System.Runtime.InteropServices.Marshal.Copy(dst.GetPixels(), dstBytes, 0, dstBytes.Length);
        int srcRow = src.RowBytes, dstRow = dst.RowBytes;
        // This picks the blend formula per bitmap, not per pixel. The byte offsets assume 4-byte
        // BGRA-style pixels in both bitmaps.
        bool premultiplied = src.AlphaType == SKAlphaType.Premul;
        for (int y = 0; y < h; y++)
        {
            int si = y * srcRow, di = y * dstRow;
            for (int x = 0; x < w; x++)
            {
                int s = si + x * 4, d = di + x * 4;
                byte a = srcBytes[s + 3];
                // Alpha 0 leaves the base untouched, and alpha 255 is a plain copy. Only
                // translucent pixels pay for the arithmetic.
                if (a == 0) continue; // base already shows the checkerboard
                if (a == 255)
                {
                    dstBytes[d] = srcBytes[s];
                    dstBytes[d + 1] = srcBytes[s + 1];
                    dstBytes[d + 2] = srcBytes[s + 2];
                    dstBytes[d + 3] = 255;
                    continue;
                }
                int sr = srcBytes[s + 2], sg = srcBytes[s + 1], sb = srcBytes[s];
                if (premultiplied)
                {
                    int ia = 255 - a;
                    // The source is premultiplied, so its colour already carries its alpha; only
                    // the base is scaled by (255 - a). For example, a = 128, sb = 64 and base 208
                    // give 64 + (208 × 127 + 127) / 255 = 64 + 104 = 168. Math.Min keeps a source
                    // channel that exceeds its alpha from wrapping past 255.
                    dstBytes[d] = (byte)Math.Min(255, sb + ((dstBytes[d] * ia + 127) / 255));
                    dstBytes[d + 1] = (byte)Math.Min(255, sg + ((dstBytes[d + 1] * ia + 127) / 255));
                    dstBytes[d + 2] = (byte)Math.Min(255, sr + ((dstBytes[d + 2] * ia + 127) / 255));
                }
                else
                {
                    int ia = 255 - a;
                    // Straight alpha needs both terms weighted, and the +127 rounds to nearest.
                    // For example, sb = 255, a = 128 and base 152 give (32640 + 19304 + 127) / 255
                    // = 204.
                    dstBytes[d] = (byte)((sb * a + dstBytes[d] * ia + 127) / 255);
                    dstBytes[d + 1] = (byte)((sg * a + dstBytes[d + 1] * ia + 127) / 255);
                    dstBytes[d + 2] = (byte)((sr * a + dstBytes[d + 2] * ia + 127) / 255);
                }
                // The result is forced opaque, matching the Opaque alpha type the result bitmap
                // was created with.
                dstBytes[d + 3] = 255;
            }
        }
        System.Runtime.InteropServices.Marshal.Copy(dstBytes, 0, dst.GetPixels(), dstBytes.Length);
        dst.NotifyPixelsChanged();
    }

    /// <summary>
    /// A rect is "baked in" (hidden from preview) if it's a pixelate rect, or
    /// if it intersects a later pixelate rect — directly, or through a chain of
    /// intersecting later rects. That way an object that sits on only part of a
    /// pixelate rect (or is stacked with another object on top of it) doesn't
    /// double-draw on the preview.
    /// </summary>
    public static bool[] BakedConcealment(EditorDocument doc)
    {
        // An empty document yields an empty array, and neither loop runs.
        var n = doc.Objects.Count;
        var baked = new bool[n];

        // rect coverage = hit bounds + callout tip + half the stroke/border width.
        var cov = new SKRect[n];
        for (int i = 0; i < n; i++) cov[i] = Coverage(doc.Objects[i]);

        // First pass: every pixelate object is baked. Any object whose coverage touches a pixelate
        // object later in the list (drawn above it) is baked too. A pixelate object earlier in the
        // list never bakes a later one.
        for (int i = 0; i < n; i++)
        {
            if (doc.Objects[i].Kind == AnnoKind.Pixelate) { baked[i] = true; continue; }
            for (int j = i + 1; j < n; j++)
            {
                if (doc.Objects[j].Kind == AnnoKind.Pixelate && cov[j].IntersectsWith(cov[i]))
                { baked[i] = true; break; }
            }
        }

        // propagate: i intersects j (j baked) ⇒ i is baked too (using
        // rect coverage, not exact geometry, so edge overlap still counts).
        bool changed = true;
        // This repeats until nothing changes, so chains of any length are caught. Flags only go
        // from false to true, so there are at most n passes. Baking spreads only from a later
        // object to an earlier one (j > i).
        while (changed)
        {
            changed = false;
            for (int i = 0; i < n; i++)
            {
                if (baked[i]) continue;
                for (int j = i + 1; j < n; j++)
                {
                    if (baked[j] && cov[j].IntersectsWith(cov[i]))
                    { baked[i] = true; changed = true; break; }
                }
            }
        }
        return baked;
    }

    /// <summary>Draws only the baked objects.</summary>
    public static void DrawConcealment(SKCanvas canvas, EditorDocument doc, SKBitmap highlightRaster = null)
    {
        // Baked flags are recomputed on every call, which costs O(n²) or more per pass.
        var baked = BakedConcealment(doc);
        for (int i = 0; i < doc.Objects.Count; i++)
            if (baked[i])
                // One broken object (e.g. an image without its raster) must not take down the whole preview.
                try { DrawOne(canvas, doc, doc.Objects[i], highlightRaster, null, 0, 0, false, false); } catch { }
    }

    /// <summary>visual bbox = hit area + half of this object's stroke/border width, to check "is an object
    /// covered by a pixelate rect". Text callouts also count the tip.</summary>
    private static SKRect Coverage(Annotation o)
    {
        var r = o.HitBounds();
        // A callout's tail can reach far outside its box, so the tip point is folded into the
        // rect.
        if (o.Kind == AnnoKind.Text && o.TextShape == TextShape.Callout)
        {
            r.Left = Math.Min(r.Left, o.CalloutTip.X); r.Top = Math.Min(r.Top, o.CalloutTip.Y);
            r.Right = Math.Max(r.Right, o.CalloutTip.X); r.Bottom = Math.Max(r.Bottom, o.CalloutTip.Y);
        }
        // Pixelate coverage is not inflated, because its stroke width sets the mosaic block size,
        // not a drawn border. For other kinds, a stroke of 6 adds 3 on every side.
        float half = o.Kind == AnnoKind.Pixelate ? 0f : Math.Max(o.StrokeWidth, o.BorderWidth) * 0.5f;
        if (half > 0f) r.Inflate(half, half);
        return r;
    }

    /// <param name="drawBaseImage">false = only draw the markings onto a transparent
    /// canvas (so the parts with no markings are transparent), used when saving an image with transparency.</param>
    /// <param name="zoom">current zoom factor — handles and selection chrome are divided by it so they
    /// keep a constant on-screen size.</param>
    /// <param name="hideIndex">index of an object the caller draws itself elsewhere; skipped here.</param>
    /// <param name="highlightRaster">pixel buffer that highlights are blended into directly, if available.</param>
    public static void Draw(SKCanvas canvas, EditorDocument doc, int selected, SKRect? crop,
                            Annotation extra = null, bool drawBaseImage = true, float zoom = 1f,
                            float dipScale = 1f, int hideIndex = -1, SKBitmap highlightRaster = null,
                            SKSurface highlightSurface = null, int highlightSurfaceWidth = 0, int highlightSurfaceHeight = 0,
                            bool reduceHighlightCost = false, bool fastPlacedImage = false)
    {
        if (drawBaseImage && doc.Image is not null)
        {
            using var basePaint = new SKPaint { Color = SKColors.White, IsAntialias = false, FilterQuality = SKFilterQuality.None };
            canvas.DrawBitmap(doc.Image, 0, 0, basePaint);
        }
        foreach (var (o, i) in doc.Objects.Select((o, i) => (o, i)))
        {
            // The hidden object is also skipped for selection chrome, even when it is the selected
            // one.
            if (i == hideIndex) continue;
            // One broken object (e.g. an image without its raster) must not take down the whole preview.
            try { DrawOne(canvas, doc, o, highlightRaster, highlightSurface, highlightSurfaceWidth, highlightSurfaceHeight, reduceHighlightCost, fastPlacedImage && i == selected); } catch { }
            // A selected index of -1, or one outside the list, draws no chrome.
            if (i == selected)
            {
                switch (o.Kind)
                {
                    case AnnoKind.Arrow:
                    case AnnoKind.Line:
                        DrawEndpointHandles(canvas, o.A, o.B, zoom, dipScale);
                        DrawWidthHandle(canvas, ArrowWidthHandle(o.A, o.B, o.StrokeWidth, zoom, dipScale), zoom, dipScale);
                        break;
                    case AnnoKind.Brace:
                        DrawEndpointHandles(canvas, o.A, o.B, zoom, dipScale);
                        DrawTipHandle(canvas, BraceShape.Tip(o.A, o.B, o.CalloutTip), zoom, dipScale);
                        break;
                    default:
                        using (var selPen = new SKPaint { Color = new SKColor(0, 0x78, 0xD4),
                            Style = SKPaintStyle.Stroke, StrokeWidth = Chrome(1.5f, zoom, dipScale), IsAntialias = true })
                        {
                            float pad = Chrome(8f, zoom, dipScale);
                            var hb = o.HitBounds();
                            hb.Inflate(pad, pad);
                            canvas.DrawRect(hb, selPen);
                            // Resize handles for the box-shaped kinds; callouts add the tip handle.
                            switch (o.Kind)
                            {
                                case AnnoKind.Rect:
                                case AnnoKind.Ellipse:
                                case AnnoKind.Highlight:
                                case AnnoKind.Pixelate:
                                case AnnoKind.Text:
                                    DrawSelectionHandles(canvas, hb, zoom, dipScale);
                                    break;
                            }
                            if (o.Kind == AnnoKind.Text && o.TextShape == TextShape.Callout)
                                DrawTipHandle(canvas, o.CalloutTip, zoom, dipScale);
                        }
                        break;
                }
            }
        }
        // The extra object is drawn above every document object and over the selection chrome.
        if (extra is not null)
            // One broken object (e.g. an image without its raster) must not take down the whole preview.
            try { DrawOne(canvas, doc, extra, highlightRaster, highlightSurface, highlightSurfaceWidth, highlightSurfaceHeight, reduceHighlightCost, fastPlacedImage); } catch { }

        // Crops under 2 units on either side are treated as no crop.
        if (crop is SKRect r && r.Width >= 2 && r.Height >= 2)
        {
            if (doc.Image is not null)
            {
                // dim outside the cropped area.
                var iw = (float)doc.Image.Width;
                var ih = (float)doc.Image.Height;
                float top = Math.Clamp(r.Top, 0, ih), bottom = Math.Clamp(r.Bottom, 0, ih);
                float left = Math.Clamp(r.Left, 0, iw), right = Math.Clamp(r.Right, 0, iw);
                using var dim = new SKPaint { Color = new SKColor(0, 0, 0, 90) };
                // The top and bottom strips span the full width. Left and right strips fill only
                // the middle height, so no area is dimmed twice.
                if (top > 0) canvas.DrawRect(new SKRect(0, 0, iw, top), dim);                 // top
                if (bottom < ih) canvas.DrawRect(new SKRect(0, bottom, iw, ih), dim);         // bottom
                if (bottom > top) // left & right of middle height
                {
                    if (left > 0) canvas.DrawRect(new SKRect(0, top, left, bottom), dim);
                    if (right < iw) canvas.DrawRect(new SKRect(right, top, iw, bottom), dim);
                }
            }
            using var cross = new SKPaint
            {
                Color = new SKColor(0, 0x78, 0xD4), Style = SKPaintStyle.Stroke,
                StrokeWidth = 2f * Math.Max(dipScale, 0.5f), IsAntialias = true
            };
            canvas.DrawRect(r, cross);
        }
    }

    // Handle and stroke sizes are divided by the zoom factor (see Draw's doc) so they stay a
    // constant on-screen size, and multiplied by the DPI scale.
    private static float Chrome(float dip, float zoom, float dipScale)
        => dip * Math.Max(dipScale, 0.5f) / Math.Max(zoom, 0.05f);

    /// <summary>Width grip for arrows/lines — a perpendicular handle next to the line middle, separate
    /// from the endpoint handles.</summary>
    public static SKPoint ArrowWidthHandle(SKPoint a, SKPoint b, float strokeWidth, float zoom, float dipScale)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        var mid = new SKPoint((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f);
        // A near-zero-length line has no direction, so the grip sits on the midpoint.
        if (len < 1f) return mid;
        var perp = new SKPoint(-dy / len, dx / len);
        // The grip sits 10 dip past the line's visual edge, or past 8 dip for thin strokes, so it
        // never lands on the stroke.
        float off = Chrome(10f, zoom, dipScale) + Math.Max(strokeWidth * 0.55f, Chrome(8f, zoom, dipScale));
        return new SKPoint(mid.X + perp.X * off, mid.Y + perp.Y * off);
    }

    private static void DrawWidthHandle(SKCanvas canvas, SKPoint p, float zoom, float dipScale)
    {
        using var fill = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var ring = new SKPaint { Color = new SKColor(0, 0x78, 0xD4), Style = SKPaintStyle.Stroke,
            StrokeWidth = Chrome(1.2f, zoom, dipScale), IsAntialias = true };
        float r = Chrome(6f, zoom, dipScale);
        canvas.DrawCircle(p.X, p.Y, r, fill);
        canvas.DrawCircle(p.X, p.Y, r, ring);
    }

    private static void DrawEndpointHandles(SKCanvas canvas, SKPoint a, SKPoint b, float zoom, float dipScale)
    {
        using var fill = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var ring = new SKPaint { Color = new SKColor(0, 0x78, 0xD4), Style = SKPaintStyle.Stroke,
            StrokeWidth = Chrome(1.2f, zoom, dipScale), IsAntialias = true };
        float r = Chrome(7f, zoom, dipScale);
        foreach (var EP in new[] { a, b })
        {
            // NaN endpoints are skipped, so a half-defined line still shows its valid handle.
            if (float.IsNaN(EP.X) || float.IsNaN(EP.Y)) continue; // skip NaN endpoints
            canvas.DrawCircle(EP.X, EP.Y, r, fill);
            canvas.DrawCircle(EP.X, EP.Y, r, ring);
        }
    }

    private static void DrawSelectionHandles(SKCanvas canvas, SKRect r, float zoom, float dipScale)
    {
        using var fill = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var ring = new SKPaint
        {
            Color = new SKColor(0, 0x78, 0xD4),
            Style = SKPaintStyle.Stroke, StrokeWidth = Chrome(1.2f, zoom, dipScale), IsAntialias = true,
        };
        var pts = new[]
        {
            new SKPoint(r.Left, r.Top), new SKPoint((r.Left + r.Right) / 2, r.Top), new SKPoint(r.Right, r.Top),
            new SKPoint(r.Right, (r.Top + r.Bottom) / 2), new SKPoint(r.Right, r.Bottom), new SKPoint((r.Left + r.Right) / 2, r.Bottom),
            new SKPoint(r.Left, r.Bottom), new SKPoint(r.Left, (r.Top + r.Bottom) / 2),
        };
        float size = Chrome(8f, zoom, dipScale);
        foreach (var p in pts)
        {
            var hr = SKRect.Create(p.X - size, p.Y - size, size * 2, size * 2);
            canvas.DrawRect(hr, fill);
            canvas.DrawRect(hr, ring);
        }
    }

    private static void DrawTipHandle(SKCanvas canvas, SKPoint tip, float zoom, float dipScale)
    {
        if (float.IsNaN(tip.X) || float.IsNaN(tip.Y)) return;
        float size = Chrome(7f, zoom, dipScale);
        using var h = new SKPath();
        h.MoveTo(tip.X, tip.Y - size);
        h.LineTo(tip.X + size, tip.Y);
        h.LineTo(tip.X, tip.Y + size);
        h.LineTo(tip.X - size, tip.Y);
        h.Close();
        using var fill = new SKPaint { Color = new SKColor(255, 0xC0, 0), Style = SKPaintStyle.Fill, IsAntialias = true };
        using var ring = new SKPaint { Color = new SKColor(0, 0x78, 0xD4), Style = SKPaintStyle.Stroke,
            StrokeWidth = Chrome(1.2f, zoom, dipScale), IsAntialias = true };
        canvas.DrawPath(h, fill);
        canvas.DrawPath(h, ring);
    }

    private static void DrawOne(SKCanvas canvas, EditorDocument doc, Annotation o, SKBitmap highlightRaster, SKSurface highlightSurface, int highlightSurfaceWidth, int highlightSurfaceHeight,
        bool reduceHighlightCost, bool fastPlacedImage)
    {
        // Stroke width is at least 1, so a zero width never becomes a hairline.
        using var stroke = new SKPaint { Color = o.Stroke, Style = SKPaintStyle.Stroke, StrokeWidth = Math.Max(1, o.StrokeWidth), StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
        switch (o.Kind)
        {
            case AnnoKind.Freehand:
                if (o.Points.Count >= 2)
                {
                    using var path = new SKPath();
                    path.MoveTo(o.Points[0]);
                    for (int i = 1; i < o.Points.Count; i++) path.LineTo(o.Points[i]);
                    canvas.DrawPath(path, stroke);
                }
                break;
            case AnnoKind.Line:
                // Same drop shadow as the arrows.
                DrawMarkShadow(canvas, o.StrokeWidth, SKPaintStyle.Stroke, stroke.StrokeWidth,
                    p => canvas.DrawLine(o.A, o.B, p));
                canvas.DrawLine(o.A, o.B, stroke);
                break;
            case AnnoKind.Arrow:
                if (o.ArrowStyle == ArrowStyle.Uniform)
                    DrawUniformArrow(canvas, o.A, o.B, o.StrokeWidth, o.Stroke);
                else
                    DrawTaperedArrow(canvas, o.A, o.B, o.StrokeWidth, o.Stroke);
                break;
            case AnnoKind.Brace:
                DrawMarkShadow(canvas, o.StrokeWidth, SKPaintStyle.Stroke, stroke.StrokeWidth,
                    p => BraceShape.Draw(canvas, p, o.A, o.B, o.CalloutTip));
                BraceShape.Draw(canvas, stroke, o.A, o.B, o.CalloutTip);
                break;
            case AnnoKind.Rect:
                canvas.DrawRect(o.Bounds, stroke); break;
            case AnnoKind.Ellipse:
                canvas.DrawOval(o.Bounds, stroke); break;
            case AnnoKind.Highlight:
                // flat translucent wash in the marker colour (see DrawHighlight).
                DrawHighlight(canvas, o, highlightRaster, highlightSurface, highlightSurfaceWidth, highlightSurfaceHeight, reduceHighlightCost);
                break;
            case AnnoKind.Pixelate:
                if (o.Blackout)
                    DrawBlackout(canvas, doc.Image, o.Bounds);
                else
                    DrawMosaic(canvas, doc.Image, o.Bounds, MosaicBlockSize(o.StrokeWidth));
                break;
            case AnnoKind.Text:
                DrawTextAnnotation(canvas, o, doc.Image);
                break;
            case AnnoKind.Number:
                NumberStamp.Draw(canvas, o.Bounds, o.Text, o.TextColor, o.BoxFill);
                break;
            case AnnoKind.Image:
                // A placed picture, scaled into its bounds; the fast path is only used for a non-stamp picture while dragged.
                if (o.EmbeddedBitmap is { } placed && o.Bounds.Width > 1 && o.Bounds.Height > 1)
                    DrawPlacedImage(canvas, placed, o.Bounds, o.ImageOpacity, o.Stamp, fastPlacedImage && !o.Stamp);
                break;
        }
    }

    /// <summary>
    /// Draws a placed picture into <paramref name="bounds"/>. <paramref name="smooth"/> = filtered
    /// resampling into the rect; otherwise the bitmap is drawn through a translate/scale transform.
    /// An opacity below 255 goes through a translucent layer.
    /// </summary>
    private static void DrawPlacedImage(SKCanvas canvas, SKBitmap src, SKRect bounds, byte opacity, bool smooth, bool fastDrag = false)
    {
        // Nothing is drawn at opacity 0, and an empty source bitmap would divide by zero in the
        // scale.
        if (opacity == 0 || src.Width < 1 || src.Height < 1) return;
        bool faded = opacity < 255;
        canvas.Save();
        using var fade = faded ? new SKPaint { Color = new SKColor(255, 255, 255, opacity) } : null;
        if (fade is not null) canvas.SaveLayer(fade);
        if (smooth)
        {
            using var p = new SKPaint { FilterQuality = fastDrag ? SKFilterQuality.None : SKFilterQuality.High, IsAntialias = !fastDrag };
            canvas.DrawBitmap(src, bounds, p);
        }
        else
        {
            // Transform + plain draw of the bitmap.
            canvas.Translate(bounds.Left, bounds.Top);
            canvas.Scale(bounds.Width / src.Width, bounds.Height / src.Height);
            if (fastDrag)
            {
                using var p = new SKPaint { FilterQuality = SKFilterQuality.None, IsAntialias = false };
                canvas.DrawBitmap(src, 0, 0, p);
            }
            else
                canvas.DrawBitmap(src, 0, 0);
        }
        // With a fade there are two saves (Save and SaveLayer), so two restores. The layer's
        // restore composites it at the chosen opacity.
        if (faded) canvas.Restore();
        canvas.Restore();
    }

    /// <summary>Highlighter: a flat translucent wash in the marker colour, blended straight into the
    /// pixel buffer (white ink lightens toward white). When no buffer is reachable, or the cost must
    /// be kept low, a SrcATop rect is drawn instead.</summary>
    private static void DrawHighlight(SKCanvas canvas, Annotation o, SKBitmap raster, SKSurface surface, int surfaceWidth, int surfaceHeight, bool reduceCost = false)
    {
        var b = o.Bounds;
        if (b.Width < 1 || b.Height < 1) return;

        // A fill alpha of 0 means "use the default strength" of 200, not "invisible".
        byte alpha = o.Fill.Alpha == 0 ? Annotation.HighlightAlpha : o.Fill.Alpha;
        // Near-white ink (all channels at least 250) skips saturation and the dark-paper mixing,
        // so it can lighten toward white.
        bool whiteInk = o.Fill.Red >= 250 && o.Fill.Green >= 250 && o.Fill.Blue >= 250;
        float strength = alpha / 255f;
        var ink = whiteInk ? o.Fill : SaturateHighlightInk(o.Fill);

        // The cheap path draws a translucent rect with SrcATop. It only paints where the
        // destination already has alpha, so transparent areas stay transparent.
        if (reduceCost)
        {
            using var pen = new SKPaint
            {
                Color = new SKColor(ink.Red, ink.Green, ink.Blue, alpha),
                Style = SKPaintStyle.Fill,
                IsAntialias = false,
                BlendMode = SKBlendMode.SrcATop,
            };
            canvas.DrawRect(b, pen);
            return;
        }

        // Blend the wash straight into the pixel buffer, once.
        canvas.Flush();
        // The order is the raster buffer first, then a surface readback, then a plain SrcATop
        // rect. Each path returns as soon as it succeeds, so the wash is applied exactly once.
        if (raster is not null && TryBlendRaster(raster, b, ink, strength, whiteInk)) return;
        // Otherwise read back the surface tile, blend it and write it back.
        if (surface is not null && TryBlendSurface(canvas, surface, surfaceWidth, surfaceHeight, b, ink, strength, whiteInk)) return;

        // Last-resort fallback when neither buffer could be used.
        using var fallback = new SKPaint
        {
            Color = new SKColor(ink.Red, ink.Green, ink.Blue, alpha),
            Style = SKPaintStyle.Fill, IsAntialias = false,
            BlendMode = SKBlendMode.SrcATop,
        };
        canvas.DrawRect(b, fallback);
    }

    /// <summary>Blends the highlight into the rows of the bitmap that the area covers, in place.</summary>
    private static bool TryBlendRaster(SKBitmap bmp, SKRect area, SKColor ink, float s, bool whiteInk)
    {
        if (bmp.ColorType != SKColorType.Bgra8888 || bmp.Width < 1 || bmp.Height < 1) return false;
        // The clamp bounds are floored and ceiled so partially covered edge pixels are included.
        // x1 and y1 are clamped to at least x0 and y0, so w and h are never negative.
        int x0 = Math.Clamp((int)MathF.Floor(area.Left), 0, bmp.Width);
        int y0 = Math.Clamp((int)MathF.Floor(area.Top), 0, bmp.Height);
        int x1 = Math.Clamp((int)MathF.Ceiling(area.Right), x0, bmp.Width);
        int y1 = Math.Clamp((int)MathF.Ceiling(area.Bottom), y0, bmp.Height);
        int w = x1 - x0, h = y1 - y0;
        if (w < 1 || h < 1) return false;

        int stride = bmp.RowBytes;
        // Whole rows from y0 are copied, including bytes left of x0 and any row padding. The blend
        // skips to x0 itself, via xSkip.
        var buf = new byte[h * stride];
        var dstPtr = nint.Add(bmp.GetPixels(), y0 * stride);
        System.Runtime.InteropServices.Marshal.Copy(dstPtr, buf, 0, buf.Length);
        BlendHighlightBuffer(buf, x0, w, h, stride, ink, s, whiteInk);
        System.Runtime.InteropServices.Marshal.Copy(buf, 0, dstPtr, buf.Length);
        bmp.NotifyPixelsChanged();
        return true;
    }

    private static bool TryBlendSurface(SKCanvas canvas, SKSurface surface, int surfaceWidth, int surfaceHeight, SKRect area, SKColor ink, float s, bool whiteInk)
    {
        if (surfaceWidth < 1 || surfaceHeight < 1) return false;

        // Canvas is in image space; blend the surface in its own pixel space.
        var map = canvas.TotalMatrix.MapRect(area);
        int x0 = Math.Clamp((int)MathF.Floor(map.Left), 0, surfaceWidth);
        int y0 = Math.Clamp((int)MathF.Floor(map.Top), 0, surfaceHeight);
        int x1 = Math.Clamp((int)MathF.Ceiling(map.Right), x0, surfaceWidth);
        int y1 = Math.Clamp((int)MathF.Ceiling(map.Bottom), y0, surfaceHeight);
        int w = x1 - x0, h = y1 - y0;
        if (w < 1 || h < 1) return false;

        using var tile = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // If readback fails, the caller falls through to the rect fallback instead.
        if (!surface.ReadPixels(tile.Info, tile.GetPixels(), tile.RowBytes, x0, y0)) return false;

        var buf = new byte[tile.ByteCount];
        System.Runtime.InteropServices.Marshal.Copy(tile.GetPixels(), buf, 0, buf.Length);
        // Tile coordinates are local: no x offset, and the stride is the tile's own.
        BlendHighlightBuffer(buf, 0, w, h, tile.RowBytes, ink, s, whiteInk);
        System.Runtime.InteropServices.Marshal.Copy(buf, 0, tile.GetPixels(), buf.Length);
        tile.NotifyPixelsChanged();

        canvas.Save();
        // The matrix is reset so x0 and y0, which are device pixels, are drawn where they were
        // read.
        canvas.ResetMatrix();
        // Write the blended tile back as-is, without blending it a second time.
        using var blit = new SKPaint { BlendMode = SKBlendMode.Src, IsAntialias = false };
        canvas.DrawBitmap(tile, x0, y0, blit);
        canvas.Restore();
        return true;
    }

    /// <summary>Makes the ink more vivid by pushing each channel away from the ink's luma.</summary>
    private static SKColor SaturateHighlightInk(SKColor ink, float amount = 1.22f)
    {
        // Each channel is pushed away from the ink's luma by the factor k, then clamped to 0..1.
        // For example, ink (200, 100, 100) has luma ≈ 0.509. R becomes 0.509 + 0.275 × 1.22 ≈
        // 0.845 (215), and G becomes 0.509 − 0.117 × 1.22 ≈ 0.366 (93).
        static float Ch(float e, float l, float k) => Math.Clamp(l + (e - l) * k, 0f, 1f);
        float R = ink.Red / 255f, G = ink.Green / 255f, B = ink.Blue / 255f;
        float l = R * 0.299f + G * 0.587f + B * 0.114f;
        return new SKColor(
            (byte)Math.Round(Ch(R, l, amount) * 255f),
            (byte)Math.Round(Ch(G, l, amount) * 255f),
            (byte)Math.Round(Ch(B, l, amount) * 255f),
            ink.Alpha);
    }

    /// <summary>In-place source-over wash (or white correction) for a buffer whose row 0 is the area's top.</summary>
    private static void BlendHighlightBuffer(byte[] buf, int xSkip, int width, int height, int stride, SKColor ink, float s, bool whiteInk)
    {
        float hr = ink.Red / 255f, hg = ink.Green / 255f, hb = ink.Blue / 255f;
        for (int row = 0; row < height; row++)
        {
            // Row 0 of buf is the area's top row. xSkip moves to the area's left column within
            // that row.
            int off = row * stride + (xSkip * 4);
            for (int px = 0; px < width; px++, off += 4)
            {
                // Transparent pixels are left alone, and the alpha byte is never written, so
                // coverage is unchanged.
                if (buf[off + 3] == 0) continue; // transparent pixel: nothing to wash
                float R = buf[off + 2] / 255f, G = buf[off + 1] / 255f, B = buf[off] / 255f;
                // white ink uses the plain strength; coloured ink is slightly stronger.
                float w = whiteInk ? s : Math.Min(1f, s * 1.08f);
                float flatR = R + (hr - R) * w, flatG = G + (hg - G) * w, flatB = B + (hb - B) * w;
                float outR = flatR, outG = flatG, outB = flatB;
                if (!whiteInk)
                {
                    // This is a multiply-style mix. Each channel is darkened toward the ink by the
                    // same strength, so a colour still shows on near-black pixels, where a flat
                    // lerp would mostly paint ink over them.
                    float mR = R * (1 - w * (1 - hr)), mG = G * (1 - w * (1 - hg)), mB = B * (1 - w * (1 - hb));
                    // On very dark paper, lerp toward the channel-mix instead of the flat wash;
                    // the smoothstep ramp avoids a hard seam.
                    float paperLuma = R * 0.299f + G * 0.587f + B * 0.114f;
                    // The ramp is 1 at luma 0 and 0 at luma 0.055 or above, so only very dark
                    // pixels use the multiply mix. Smoothstep then eases the switch.
                    float strong = Math.Clamp((0.055f - paperLuma) / 0.055f, 0f, 1f);
                    strong = strong * strong * (3f - 2f * strong);
                    outR = flatR + (mR - flatR) * strong;
                    outG = flatG + (mG - flatG) * strong;
                    outB = flatB + (mB - flatB) * strong;
                }
                buf[off + 2] = (byte)Math.Clamp((int)MathF.Round(outR * 255f), 0, 255);
                buf[off + 1] = (byte)Math.Clamp((int)MathF.Round(outG * 255f), 0, 255);
                buf[off] = (byte)Math.Clamp((int)MathF.Round(outB * 255f), 0, 255);
            }
        }
    }

    private static void UniformHeadMetrics(float width, float len, out float shaftHalf, out float headLen, out float headHalf)
        => PlaceArrow(width, len, out shaftHalf, out headLen, out headHalf);

    /// <summary>Shaft half-width and head size for an arrow; when the full head would be longer than
    /// 42% of the mark, the head is capped and the shaft shrinks by the same factor.</summary>
    private static void PlaceArrow(float width, float len, out float shaftHalf, out float headLen, out float headHalf)
    {
        // The shaft half-width is never below 1. For example, width 4 gives shaftHalf 7.2,
        // diameter 14.4, and a full head length of 31.68.
        shaftHalf = Math.Max(1f, width * ArrowShaft);
        float shaftDia = shaftHalf * 2f;
        float baseHeadLen = shaftDia * ArrowHeadLengths;
        // The head may take at most 42% of the mark's length, but never less than 6. For example,
        // a length of 50 allows 21.
        float maxHead = Math.Max(6f, len * ArrowHeadCap);
        if (baseHeadLen > maxHead && baseHeadLen > 1f)
        {
            // Shaft and head shrink by the same factor, keeping the proportions. With the numbers
            // above, 21 / 31.68 ≈ 0.663, so shaftHalf ≈ 4.77, headLen = 21, and headHalf ≈ 9.55 ×
            // 1.15 ≈ 10.98.
            shaftHalf *= maxHead / baseHeadLen;
            shaftDia = shaftHalf * 2f;
            headLen = maxHead;
        }
        else
            headLen = baseHeadLen;
        // headHalf is derived from the possibly shrunk shaft, so it always scales with it.
        headHalf = shaftDia * ArrowHeadHalf;
    }

    /// <summary>Tapered arrow without the drop shadow.</summary>
    public static void DrawTaperedArrowFlat(SKCanvas canvas, SKPoint from, SKPoint to, float width, SKColor color, float headScale = 1f)
        => DrawTaperedArrow(canvas, from, to, width, color, shadow: false, headScale);

    // Tapered marker: thin at the tail, fat at the head (V neck = 0.4 × head length,
    // small rounded corners, then a tapering tail back to the start point).
    private const float TaperHeadAspect = 1.96f;
    private const float TaperNeckRatio = 0.4f;
    private const float TaperTailRatio = 0.24f;
    private const float TaperCurve = 1.4f;
    private const float TaperBackAngleDeg = 12f;
    private const float TaperCornerScale = 1.7f;
    private const float TaperHeadCap = 0.42f;

    private static void DrawTaperedArrow(SKCanvas canvas, SKPoint from, SKPoint to, float width, SKColor color, bool shadow = true, float headScale = 1f)
    {
        if (float.IsNaN(from.X) || float.IsNaN(from.Y) || float.IsNaN(to.X) || float.IsNaN(to.Y)) return;
        // A missing or sub-pixel width falls back to 8 rather than producing a degenerate outline.
        if (float.IsNaN(width) || width < 1f) width = 8f;
        float dx = to.X - from.X, dy = to.Y - from.Y;
        float L = MathF.Sqrt(dx * dx + dy * dy);
        // Marks shorter than 8 are not drawn. This also keeps the unit vector below from dividing
        // by zero.
        if (L < 8f || float.IsNaN(L) || float.IsInfinity(L)) return;
        float ux = dx / L, uy = dy / L;
        float px = -uy, py = ux;

        // tapered geometry proportional to width (not the smaller uniform arrow head)
        float headLen = Math.Max(9f, width * ArrowHeadLengths);
        float headHalf = headLen * TaperHeadAspect;
        float maxHead = L * TaperHeadCap;
        // headHalf is 1.96 × headLen. Capping it at 42% of the length scales headLen by the same
        // ratio, so the head keeps its aspect.
        if (headHalf > maxHead) { headLen *= maxHead / headHalf; headHalf = maxHead; }
        if (headScale != 1f)
        {
            headLen *= headScale;
            headHalf *= headScale;
            // The cap is applied again after headScale, so a scaled-up head still fits the mark.
            if (headHalf > maxHead) { headLen *= maxHead / headHalf; headHalf = maxHead; }
        }
        float neckHalf = headLen * TaperNeckRatio;
        float tailHalf = Math.Max(1f, neckHalf * TaperTailRatio);
        // The setback is the rear of the head slanted by 12°. For example, headLen 20 and neckHalf
        // 8 give 12 × tan 12° ≈ 2.55.
        float backSetback = (headLen - neckHalf) * MathF.Tan(TaperBackAngleDeg * (MathF.PI / 180f));

        var head = new SKPoint(to.X - ux * headHalf, to.Y - uy * headHalf);
        var neck = new SKPoint(head.X + ux * backSetback, head.Y + uy * backSetback);
        SKPoint Off(SKPoint c, float t) => new(c.X + px * t, c.Y + py * t);
        // point on the line at parameter s (0 at neck, 1 at tail)
        SKPoint At(float s) => new(neck.X + (from.X - neck.X) * s, neck.Y + (from.Y - neck.Y) * s);
        // The half-width falls from neckHalf at s = 0 to tailHalf at s = 1. The 1.4 exponent makes
        // it taper faster near the neck.
        float Half(float s) => tailHalf + (neckHalf - tailHalf) * MathF.Pow(1f - s, TaperCurve);

        // The tail has roughly one vertex every 3 units, kept between 12 and 64 so short arrows
        // stay smooth and long ones stay cheap.
        int tailSteps = Math.Clamp((int)(MathF.Max(1f, L - headHalf + backSetback) / 3f), 12, 64);
        var n0 = Off(neck, neckHalf);
        var n1 = Off(neck, -neckHalf);
        var o0 = Off(head, headLen);
        var o1 = Off(head, -headLen);
        // Argument order here is (headLen, headHalf), unlike the uniform arrow. The result is then
        // enlarged by 1.7.
        float cornerR = HeadCornerRadius(headLen, headHalf) * TaperCornerScale;

        using var path = new SKPath();
        path.MoveTo(n0);
        // head with slightly rounded corners (V neck + two outer corners)
        LineToRound(path, n0, o0, to, cornerR);
        LineToRound(path, o0, to, o1, cornerR);
        LineToRound(path, to, o1, n1, cornerR);
        // taper from neck out to the tail (polygon boundary, not a thick round stroke)
        for (int i = 0; i <= tailSteps; i++)
        {
            float s = (float)i / tailSteps;
            var c = At(s);
            path.LineTo(Off(c, -Half(s)));
        }
        // rounded back cap at the tail (two conic segments)
        var b0 = Off(from, -tailHalf);
        var b1 = Off(from, tailHalf);
        var bc = new SKPoint(from.X - ux * tailHalf, from.Y - uy * tailHalf);
        // Conic weight √½ (cos 45°) makes each segment an exact quarter circle, so the two
        // together give a semicircular tail cap.
        path.ConicTo(new SKPoint(b0.X - ux * tailHalf, b0.Y - uy * tailHalf), bc, 0.70710677f);
        path.ConicTo(new SKPoint(b1.X - ux * tailHalf, b1.Y - uy * tailHalf), b1, 0.70710677f);
        // The return side runs from the tail back to the neck, so the outline is one closed
        // polygon rather than a stroked line.
        for (int i = tailSteps - 1; i >= 0; i--)
        {
            float s = (float)i / tailSteps;
            var c = At(s);
            path.LineTo(Off(c, Half(s)));
        }
        path.Close();

        if (shadow) DrawPathShadow(canvas, path, width);
        using var p = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
        canvas.DrawPath(path, p);
    }

    /// <summary>Image (canvas) coords uniform arrow: constant shaft width and a head sized by PlaceArrow.
    /// Every head corner gets a small radius so the outline is smooth.</summary>
    private static void DrawUniformArrow(SKCanvas canvas, SKPoint from, SKPoint to, float width, SKColor color)
    {
        if (float.IsNaN(from.X) || float.IsNaN(from.Y) || float.IsNaN(to.X) || float.IsNaN(to.Y)) return;
        if (float.IsNaN(width) || width < 1f) width = 8f;
        float dx = to.X - from.X, dy = to.Y - from.Y;
        float L = MathF.Sqrt(dx * dx + dy * dy);
        // Uniform arrows need at least 6 units of length. Shorter marks draw nothing.
        if (L < 6f || float.IsNaN(L) || float.IsInfinity(L)) return;
        float ux = dx / L, uy = dy / L;
        float px = -uy, py = ux;
        SKPoint Off(SKPoint P, float s) => new(P.X + px * s, P.Y + py * s);
        UniformHeadMetrics(width, L, out float shaftHalf, out float headLen, out float headHalf);

        var headBase = new SKPoint(to.X - ux * headLen, to.Y - uy * headLen);
        var hb0 = Off(headBase, headHalf);
        var hb1 = Off(headBase, -headHalf);
        // Head corner fillets are clamped to 0.9..2.8 units, so they stay subtle at any size.
        float r = HeadCornerRadius(headHalf, headLen);

        using var path = new SKPath();
        path.MoveTo(Off(from, shaftHalf));
        path.LineTo(Off(headBase, shaftHalf));
        LineToRound(path, Off(headBase, shaftHalf), hb0, to, r);
        LineToRound(path, hb0, to, hb1, r);
        LineToRound(path, to, hb1, Off(headBase, -shaftHalf), r);
        path.LineTo(Off(headBase, -shaftHalf));
        path.LineTo(Off(from, -shaftHalf));
        path.Close();

        DrawPathShadow(canvas, path, width);
        using var p = new SKPaint { Color = color, Style = SKPaintStyle.Fill, IsAntialias = true };
        canvas.DrawPath(path, p);
    }

    private static float HeadCornerRadius(float headHalf, float headLen)
        => Math.Clamp(Math.Min(headHalf, headLen) * 0.08f, 0.9f, 2.8f);

    /// <summary>Line toward <paramref name="corner"/>, then round it with a small quadratic fillet
    /// toward <paramref name="next"/>.</summary>
    private static void LineToRound(SKPath path, SKPoint prev, SKPoint corner, SKPoint next, float radius)
    {
        float inX = corner.X - prev.X, inY = corner.Y - prev.Y;
        float outX = next.X - corner.X, outY = next.Y - corner.Y;
        float inLen = MathF.Sqrt(inX * inX + inY * inY);
        float outLen = MathF.Sqrt(outX * outX + outY * outY);
        // The fillet radius is at most 40% of the shorter adjacent edge, so fillets at
        // neighbouring corners cannot overlap.
        float r = Math.Min(radius, Math.Min(inLen, outLen) * 0.4f);
        // Degenerate edges, or radii too small to see, fall back to a sharp corner. This also
        // avoids dividing by a near-zero length.
        if (inLen < 0.01f || outLen < 0.01f || r < 0.35f) { path.LineTo(corner); return; }
        var a = new SKPoint(corner.X - inX / inLen * r, corner.Y - inY / inLen * r);
        var b = new SKPoint(corner.X + outX / outLen * r, corner.Y + outY / outLen * r);
        path.LineTo(a);
        path.QuadTo(corner, b);
    }

    private static void DrawPathShadow(SKCanvas canvas, SKPath path, float width)
        => DrawMarkShadow(canvas, width, SKPaintStyle.Fill, 0, p => canvas.DrawPath(path, p));

    /// <summary>Shared arrow/line shadow: two draws of the same shape — a softer, wider blur
    /// plus a tighter contact blur.</summary>
    private static void DrawMarkShadow(SKCanvas canvas, float width, SKPaintStyle style, float strokeWidth,
        Action<SKPaint> draw)
    {
        // The two layers, a wide soft one and a tight one, both use clamped blur and offset. For
        // example, width 8 gives a blur of 10 and a shift of 2.72 for the first layer, and a blur
        // of 5.5 and a shift of 0.96 for the second.
        DrawShadowLayer(canvas, width, style, strokeWidth, draw,
            blurScale: 1.25f, blurMin: 5f, blurMax: 14f, shiftScale: 0.34f, shiftMin: 1.4f, shiftMax: 4.2f, alpha: 52);
        DrawShadowLayer(canvas, width, style, strokeWidth, draw,
            blurScale: 0.7f, blurMin: 2.2f, blurMax: 5.5f, shiftScale: 0.12f, shiftMin: 0.5f, shiftMax: 1.4f, alpha: 32);
    }

    private static void DrawShadowLayer(SKCanvas canvas, float width, SKPaintStyle style, float strokeWidth,
        Action<SKPaint> draw, float blurScale, float blurMin, float blurMax, float shiftScale, float shiftMin,
        float shiftMax, byte alpha)
    {
        float blur = Math.Clamp(width * blurScale, blurMin, blurMax);
        float offset = Math.Clamp(width * shiftScale, shiftMin, shiftMax);
        using var mask = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, blur);
        using var p = new SKPaint
        {
            Color = new SKColor(0, 0, 0, alpha), Style = style, StrokeWidth = strokeWidth,
            StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true, MaskFilter = mask,
        };
        canvas.Save();
        // The shadow is shifted down and right by the same amount on both axes. Save and Restore
        // keep the shift off the real mark drawn afterwards.
        canvas.Translate(offset, offset);
        draw(p);
        canvas.Restore();
    }

    /// <summary>
    /// For example, stroke width 10 gives round(4.5 + 2.5) = 7. The result is always between 3 and
    /// 14.
    /// </summary>
    private static int MosaicBlockSize(float strokeWidth)
        => Math.Clamp((int)MathF.Round(strokeWidth * 0.45f + 2.5f), 3, 14);

    /// <summary>Fill a rect with solid black, clipped to the image.</summary>
    private static void DrawBlackout(SKCanvas canvas, SKBitmap img, SKRect area)
    {
        if (area.Width < 2 || area.Height < 2) return;
        canvas.Save();
        // Without an image the rect is drawn unclipped.
        if (img is { Width: > 0, Height: > 0 })
            canvas.ClipRect(new SKRect(0, 0, img.Width, img.Height));
        using var black = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = false };
        canvas.DrawRect(area, black);
        canvas.Restore();
    }

    private static void DrawMosaic(SKCanvas canvas, SKBitmap img, SKRect area, int block)
    {
        if (img is null || img.Width <= 0 || img.Height <= 0) return;
        if (area.Width < 2 || area.Height < 2) return;

        // The area is clamped into the image so at least one pixel per axis remains. Areas fully
        // off-image collapse to the edge and are then rejected by the w/h check.
        int x0 = (int)Math.Clamp(MathF.Floor(area.Left), 0, img.Width - 1);
        int y0 = (int)Math.Clamp(MathF.Floor(area.Top), 0, img.Height - 1);
        int x1 = (int)Math.Clamp(MathF.Ceiling(area.Right), x0 + 1, img.Width);
        int y1 = (int)Math.Clamp(MathF.Ceiling(area.Bottom), y0 + 1, img.Height);
        int w = x1 - x0, h = y1 - y0;
        if (w < 2 || h < 2) return;

        // A block can't exceed the area's smaller side, so a thin strip still gets at least one
        // averaged block across it.
        block = Math.Clamp(block, 3, Math.Max(3, Math.Min(w, h)));

        // Colours come from the document image, not the canvas, so markings drawn earlier never
        // leak into the mosaic.
        using var pixmap = img.PeekPixels();
        if (pixmap is null) return;

        canvas.Save();
        // only the selected area gets overwritten
        canvas.ClipRect(new SKRect(x0, y0, x1, y1));
        using var paint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = false };
        for (int by = y0; by < y1; by += block)
        {
            // Edge blocks are clipped to the area, and each is averaged only over the pixels it
            // really covers.
            int bh = Math.Min(block, y1 - by);
            for (int bx = x0; bx < x1; bx += block)
            {
                int bw = Math.Min(block, x1 - bx);
                long sr = 0, sg = 0, sb = 0; int n = 0;
                for (int y = by; y < by + bh; y++)
                    for (int x = bx; x < bx + bw; x++)
                    {
                        var c = pixmap.GetPixelColor(x, y);
                        sr += c.Red; sg += c.Green; sb += c.Blue; n++;
                    }
                if (n == 0) continue;
                paint.Color = new SKColor((byte)(sr / n), (byte)(sg / n), (byte)(sb / n), 255);
                canvas.DrawRect(SKRect.Create(bx, by, bw, bh), paint);
            }
        }
        canvas.Restore();
    }

    private static void DrawTextAnnotation(SKCanvas canvas, Annotation o, SKBitmap image)
    {
        // Empty text is laid out as a single space, so the layout still has a line height and
        // non-empty sizes.
        var txt = string.IsNullOrEmpty(o.Text) ? " " : o.Text;
        using var fillPaint = new SKPaint
        {
            Color = o.BoxFill,
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        using var borderPaint = new SKPaint
        {
            Color = o.BorderColor,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.5f, o.BorderWidth),
            IsAntialias = true,
            StrokeJoin = SKStrokeJoin.Round,
        };

        bool hasFill = o.BoxFill.Alpha > 0;
        if (o.TextShape == TextShape.Box)
        {
            if (hasFill) canvas.DrawRoundRect(o.Bounds, 4, 4, fillPaint);
            // Stroke after the glyphs (below) so the border stays crisp.
        }
        else if (o.TextShape == TextShape.Callout)
        {
            DrawCalloutBubble(canvas, o, hasFill ? fillPaint : null, null);
            // Stroke after the glyphs (below).
        }

        var inset = Math.Max(2f, o.Pad);
        float font = Math.Clamp(o.FontSize, 8f, 480f);
        // The outline is capped at 35% of the font size, and never below 2. For example, font 40
        // with scale 1 gives 40 × 0.16 = 6.4, inside the range 3..14.
        double maxOutline = Math.Max(2.0, font * 0.35);
        double outline = o.ShowTextOutline
            ? Math.Clamp(font * 0.16 * Math.Max(0.55, o.OutlineScale), Math.Min(3.0, maxOutline), maxOutline)
            : 0.0;
        // framed text (box/callout) uses a smaller horizontal text pad than plain text.
        float textPad = o.TextShape == TextShape.Plain ? inset
                      : Math.Max(2f, inset * 0.4f);
        float innerW = Math.Max(8f, o.Bounds.Width - textPad * 2f);

        var inkBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(o.TextColor.Alpha, o.TextColor.Red, o.TextColor.Green, o.TextColor.Blue));
        inkBrush.Freeze();
        SolidColorBrush outlineBrush = null;
        if (o.ShowTextOutline)
        {
            var oc = o.TextOutlineColor;
            outlineBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(oc.Alpha == 0 ? (byte)240 : oc.Alpha, oc.Red, oc.Green, oc.Blue));
            outlineBrush.Freeze();
        }

        var formatted = TextLayout.CreateFormatted(o, txt, font, inkBrush);
        // MaxTextWidth 0 means no wrapping, which gives the natural single-line width used in the
        // next decision.
        formatted.MaxTextWidth = 0;
        float naturalW = (float)Math.Max(formatted.WidthIncludingTrailingWhitespace, font * 0.5);
        bool multiline = txt.Contains('\n') || txt.Contains('\r');
        // A single line that fits stays on one line; everything else wraps to the box width.
        formatted.MaxTextWidth = !multiline && naturalW <= innerW + 1f ? naturalW + 8f : Math.Max(8f, innerW + 8f);
        formatted.MaxTextHeight = double.PositiveInfinity;

        var inkBounds = formatted.BuildGeometry(new System.Windows.Point(0, 0)).Bounds;
        var shadow = TextLayout.ShadowMetrics(o, font);
        // The margin leaves room on each side for the outline, the blur spread, and the shadow
        // offset, so none of them clip at the bitmap edge.
        double margin = outline + 2 + shadow.Pad;
        double inkW = inkBounds.IsEmpty ? 0 : inkBounds.Width;
        double inkH = inkBounds.IsEmpty ? 0 : inkBounds.Height;
        double layoutW = Math.Max(inkW, Math.Max(formatted.WidthIncludingTrailingWhitespace, font * 0.5));
        double layoutH = Math.Max(Math.Max(inkH, formatted.Height), font);
        if (o.TextShape != TextShape.Plain)
            layoutH = Math.Max(layoutH, font * 0.75);
        int bitmapW = Math.Max(1, (int)Math.Ceiling(layoutW + margin * 2));
        int bitmapH = Math.Max(1, (int)Math.Ceiling(layoutH + margin * 2));
        // Each side is capped at 8192 pixels to bound the render-target allocation for very large
        // text.
        bitmapW = Math.Min(bitmapW, 8192);
        bitmapH = Math.Min(bitmapH, 8192);
        // Shifting by the ink's own offset puts the leftmost and topmost ink exactly at the
        // margin.
        double originX = inkBounds.IsEmpty ? margin : margin - inkBounds.X;
        double originY = inkBounds.IsEmpty ? margin : margin - inkBounds.Y;
        var origin = new System.Windows.Point(originX, originY);

        // Outline, shadow and ink are rendered by WPF into one premultiplied layer.
        var outlineVisual = new DrawingVisual
        {
            Effect = new BlurEffect { Radius = 1.6, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality },
        };
        var inkVisual = new DrawingVisual();
        using (var dc = outlineVisual.RenderOpen())
        {
            var geometry = formatted.BuildGeometry(origin);
            if (outlineBrush is not null && outline > 0)
            {
                var pen = new Pen(outlineBrush, outline) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                pen.Freeze();
                dc.DrawGeometry(null, pen, geometry);
            }
        }
        using (var dc = inkVisual.RenderOpen())
        {
            dc.DrawGeometry(inkBrush, null, formatted.BuildGeometry(origin));
        }

        DrawingVisual shadowVisual = null;
        if (o.ShowTextShadow)
        {
            var shadowBrush = ShadowBrush(BackdropIsDark(o, image));
            shadowVisual = new DrawingVisual
            {
                Effect = new BlurEffect { Radius = shadow.Blur, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality },
            };
            using var dc = shadowVisual.RenderOpen();
            var geometry = formatted.BuildGeometry(new System.Windows.Point(originX + shadow.Dx, originY + shadow.Dy));
            if (outline > 0)
            {
                var pen = new Pen(shadowBrush, outline) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                pen.Freeze();
                dc.DrawGeometry(shadowBrush, pen, geometry);
            }
            else
            {
                dc.DrawGeometry(shadowBrush, null, geometry);
            }
        }

        var target = new RenderTargetBitmap(bitmapW, bitmapH, 96, 96, PixelFormats.Pbgra32);
        // Render order is shadow, then outline, then ink, so each layer sits on the one before.
        if (shadowVisual is not null) target.Render(shadowVisual);
        if (outlineBrush is not null && outline > 0) target.Render(outlineVisual);
        target.Render(inkVisual);
        target.Freeze();
        // Pbgra32 is premultiplied BGRA with a tight stride, matching the Premul Bgra8888 layer it
        // is copied into.
        int stride = bitmapW * 4;
        var pixels = new byte[stride * bitmapH];
        target.CopyPixels(pixels, stride, 0);

        using var layer = new SKBitmap(new SKImageInfo(bitmapW, bitmapH, SKColorType.Bgra8888, SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, layer.GetPixels(), pixels.Length);
        float shiftX = o.TextShape == TextShape.Plain ? 0f : (float)(outline * 0.35);
        // The layer's margin is subtracted so the ink lands at bounds + inset, not at bounds +
        // inset + margin.
        float px0 = o.Bounds.Left + inset - (float)margin + shiftX;
        float py0 = o.Bounds.Top + inset - (float)margin;
        if (o.TextShape != TextShape.Plain)
        {
            // framed text is centred vertically inside the padded bounds.
            float avail = Math.Max(0f, o.Bounds.Height - inset * 2f);
            float textH = inkBounds.IsEmpty ? (float)layoutH : (float)inkH;
            if (avail > textH + 0.5f) py0 += (avail - textH) * 0.5f;
            // When a shadow is present, framed text is lifted by half its vertical spread so text
            // plus shadow look centred.
            if (shadow.Pad > 0) py0 -= (float)((shadow.Dy + shadow.Blur * 0.4) * 0.5);
        }
        canvas.DrawBitmap(layer, px0, py0);

        // Borders are drawn last, over the glyph layer, so glyph outlines or shadows never cover
        // them.
        if (o.ShowBorder)
        {
            if (o.TextShape == TextShape.Box)
                canvas.DrawRoundRect(o.Bounds, 4, 4, borderPaint);
            else if (o.TextShape == TextShape.Callout)
                DrawCalloutBubble(canvas, o, null, borderPaint);
        }
    }

    private static SolidColorBrush ShadowBrush(bool darkBackdrop)
    {
        // On a dark backdrop the shadow is light, otherwise a translucent gray.
        SolidColorBrush brush = darkBackdrop
            ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(210, 255, 255, 255))
            : new SolidColorBrush(System.Windows.Media.Color.FromArgb(148, 102, 102, 108));
        brush.Freeze();
        return brush;
    }

    private static bool BackdropIsDark(Annotation o, SKBitmap image)
    {
        // A mostly opaque box fill (alpha 180 or more) decides the backdrop by itself. Otherwise
        // the image under the bounds is sampled.
        if (o.TextShape != TextShape.Plain && o.BoxFill.Alpha >= 180)
            return Luma(o.BoxFill) < 0.45;

        if (image is null || image.Width < 1 || image.Height < 1) return false;
        return RegionLuma(image, o.Bounds) < 0.45;
    }

    /// <summary>
    /// Rec. 709 luma weights. Results range from 0 to 1, and 0.45 is the dark threshold used above.
    /// </summary>
    private static double Luma(SKColor c) => (c.Red * 0.2126 + c.Green * 0.7152 + c.Blue * 0.0722) / 255.0;

    private static double RegionLuma(SKBitmap image, SKRect bounds)
    {
        // The clamps keep at least one pixel inside the image even when the bounds lie outside it.
        int x0 = Math.Clamp((int)bounds.Left, 0, image.Width - 1), y0 = Math.Clamp((int)bounds.Top, 0, image.Height - 1);
        int x1 = Math.Clamp((int)Math.Ceiling(bounds.Right), x0 + 1, image.Width), y1 = Math.Clamp((int)Math.Ceiling(bounds.Bottom), y0 + 1, image.Height);
        // Coarse sample: about 16 columns and 10 rows.
        int stepX = Math.Max(1, (x1 - x0) / 16), stepY = Math.Max(1, (y1 - y0) / 10);
        double sum = 0; int n = 0;
        for (int y = y0; y < y1; y += stepY)
            for (int x = x0; x < x1; x += stepX) { sum += Luma(image.GetPixel(x, y)); n++; }
        // No samples counts as a light backdrop.
        return n == 0 ? 1.0 : sum / n;
    }

    private static void DrawCalloutBubble(SKCanvas canvas, Annotation o, SKPaint fill, SKPaint border)
    {
        var r = o.Bounds;
        if (r.Width < 1 || r.Height < 1) return;

        var tip = o.CalloutTip;
        if (float.IsNaN(tip.X) || float.IsNaN(tip.Y))
            tip = new SKPoint((r.Left + r.Right) / 2, r.Bottom + 40);

        // Pick the nearest edge from the bubble center toward the tip.
        float cx = (r.Left + r.Right) / 2;
        float cy = (r.Top + r.Bottom) / 2;
        float dirX = tip.X - cx, dirY = tip.Y - cy;
        const float tailHalf = 14f;   // half-width of the tail at the edge
        float ax, ay, bx, by;

        // The tail goes on the side the tip points most toward. On a diagonal tie it goes on the
        // top or bottom edge.
        if (Math.Abs(dirY) >= Math.Abs(dirX))
        {
            if (dirY >= 0)
            {
                ax = cx - tailHalf; ay = r.Bottom;
                bx = cx + tailHalf; by = r.Bottom;
            }
            else
            {
                ax = cx - tailHalf; ay = r.Top;
                bx = cx + tailHalf; by = r.Top;
            }
        }
        else
        {
            if (dirX >= 0)
            {
                ax = r.Right; ay = cy - tailHalf;
                bx = r.Right; by = cy + tailHalf;
            }
            else
            {
                ax = r.Left; ay = cy - tailHalf;
                bx = r.Left; by = cy + tailHalf;
            }
        }

        using var bubble = new SKPath();
        bubble.AddRoundRect(new SKRoundRect(r, 6, 6));
        // Pull the tail base 2px into the bubble so the union leaves no seam at the edge.
        float nX = 0, nY = 0, inset = 2f;
        // A vertical tail base (left or right edge) is pushed horizontally into the bubble. A
        // horizontal base is pushed vertically.
        if (Math.Abs(ax - bx) < 0.1f) nX = dirX >= 0 ? -inset : inset;
        else nY = dirY >= 0 ? -inset : inset;

        SKPoint pa = new(ax + nX, ay + nY), pb = new(bx + nX, by + nY);
        using var tri = new SKPath();
        tri.MoveTo(pa); tri.LineTo(tip); tri.LineTo(pb); tri.Close();
        using var clipped = bubble.Op(tri, SKPathOp.Union);

        // If the path union gives nothing, body and tail are drawn separately. The fallback border
        // draws only the two tail sides, leaving the base open.
        if (clipped is null || clipped.IsEmpty)
        {
            // Union failed — draw body + tail separately.
            if (fill is not null)
            {
                canvas.DrawRoundRect(r, 6, 6, fill);
                canvas.DrawPath(tri, fill);
            }
            if (border is not null)
            {
                canvas.DrawRoundRect(r, 6, 6, border);
                using var tails = new SKPath();
                tails.MoveTo(ax, ay);
                tails.LineTo(tip);
                tails.LineTo(bx, by);
                canvas.DrawPath(tails, border);
            }
            return;
        }

        if (fill is not null) canvas.DrawPath(clipped, fill);
        // Fill and border share the unioned outline, so the tail joins the body without an inner
        // seam.
        if (border is not null) canvas.DrawPath(clipped, border);
    }
}
