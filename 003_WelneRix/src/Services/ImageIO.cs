using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Galrarel.Shared.Services;
using WelneRix.Models;
using SkiaSharp;

namespace WelneRix.Services;

/// <summary>Disk and clipboard I/O for editor images.</summary>
public static class ImageIO
{
    /// <summary>Background used when an export needs opaque pixels; shared with
    /// <see cref="ImageExport"/>.</summary>
    public static SKColor OpaqueExportBackground
    {
        get => ImageExport.OpaqueBackground;
        set => ImageExport.OpaqueBackground = value;
    }

    /// <summary>
    /// Returns a new Bgra8888 unpremultiplied bitmap that the caller owns. It returns null for PDF
    /// paths and for data that does not decode. A missing file still throws from File.OpenRead.
    /// </summary>
    public static SKBitmap? LoadFile(string path)
    {
        // A capture handoff path: read it and import the result as an
        // editable document.
        if (CaptureHandoff.IsPath(path))
        {
            var cap = CaptureHandoff.Read(path);
            var capNorm = Normalize(cap);
            // The handoff bitmap is disposed only when Normalize returned a different object, so
            // the caller never receives a disposed bitmap.
            if (!ReferenceEquals(capNorm, cap)) cap?.Dispose();
            return capNorm;
        }

        // PDF paths never produce a bitmap here; ClipboardPdfPath exposes them to the caller
        // separately.
        if (IsPdfPath(path))
            return null;

        if (IsIcoPath(path))
            return LoadIcoLargest(path);

        if (IsAvifPath(path))
        {
            // Only the first frame of an AVIF is decoded, so an animated file opens as a still.
            using var codecBmp = AvifCodec.DecodeFirstFrame(path);
            return Normalize(codecBmp);
        }

        using var stream = File.OpenRead(path);
        // SKBitmap.Decode returns null for undecodable data, and Normalize passes that null
        // through.
        using var bmp = SKBitmap.Decode(stream);
        return Normalize(bmp);
    }

    public static SKBitmap? LoadBytes(byte[] bytes)
    {
        using var bmp = SKBitmap.Decode(bytes);
        return Normalize(bmp);
    }

    public static bool IsIcoPath(string? path)
    {
        return HasExt(path, ".ico");
    }

    public static bool IsGifPath(string? path)
    {
        return HasExt(path, ".gif");
    }

    public static bool IsAvifPath(string? path)
    {
        return HasExt(path, ".avif");
    }

    public static bool IsPdfPath(string? path)
    {
        return HasExt(path, ".pdf");
    }

    public static bool IsAnimatedWebpPath(string? path)
    {
        // The extension is tested first, so only .webp files are opened to count frames.
        return HasExt(path, ".webp") && IsMultiFrame(path!);
    }

    public static bool IsAnimatedAvifPath(string? path)
    {
        return IsAvifPath(path) && AvifCodec.IsAnimated(path!);
    }

    /// <summary>
    /// These paths open for viewing, but SaveFile refuses to write ICO, GIF, animated WebP and
    /// animated AVIF targets.
    /// </summary>
    public static bool IsReadOnlyContainerPath(string? path)
    {
        return IsIcoPath(path) || IsGifPath(path) || IsPdfPath(path)
            || IsAnimatedWebpPath(path) || IsAnimatedAvifPath(path);
    }

    private static bool HasExt(string? path, string ext)
    {
        // Case is ignored, so ".ICO" matches; a null path matches nothing.
        return path != null
            && Path.GetExtension(path).Equals(ext, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMultiFrame(string path)
    {
        if (!File.Exists(path)) return false;
        // Any I/O or codec error counts as a single frame.
        try
        {
            using var fs = File.OpenRead(path);
            using var codec = SKCodec.Create(fs);
            return codec != null && codec.FrameCount > 1;
        }
        catch { return false; }
    }

    private static SKBitmap? LoadIcoLargest(string path)
    {
        using var fs = File.OpenRead(path);
        // OnLoad caches the pixels, so the frames stay readable after the stream is disposed.
        var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0) return null;

        BitmapFrame? best = null;
        // Starting at -1 lets a lone 0x0 frame still be chosen. The long product avoids int
        // overflow. On a tie the earlier frame wins.
        long bestPx = -1;
        foreach (var f in decoder.Frames)
        {
            long px = (long)f.PixelWidth * f.PixelHeight;
            if (px > bestPx)
            {
                bestPx = px;
                best = f;
            }
        }

        if (best == null) return null;
        // Normalize always returns a copy, so the converted frame is disposed here.
        using var converted = FromBitmapSource(best, forceOpaque: false);
        return Normalize(converted);
    }

    /// <summary>
    /// Bitmaps live as BGRA8888 with straight alpha. Always returns a copy
    /// (never the caller's reference).
    /// </summary>
    public static SKBitmap? Normalize(SKBitmap? src)
    {
        // Null in gives null out. If conversion fails, the fallback copy keeps the source colour
        // and alpha type, not Bgra8888.
        if (src == null) return null;
        var target = new SKImageInfo(src.Width, src.Height,
            SKColorType.Bgra8888, SKAlphaType.Unpremul);
        if (src.ColorType == target.ColorType && src.AlphaType == target.AlphaType)
            return src.Copy();

        // SKBitmap.CopyTo would keep the source's alpha type (a decoded PNG is premultiplied);
        // reading the pixels into the target's info converts them to straight alpha.
        var dst = new SKBitmap(target);
        using var pixels = src.PeekPixels();
        if (pixels == null || !pixels.ReadPixels(target, dst.GetPixels(), dst.RowBytes))
        {
            dst.Dispose();
            return src.Copy();
        }
        return dst;
    }

    /// <summary>
    /// Quality-aware save: JPEG/WebP/AVIF use the user-selected encoder quality
    /// (see <see cref="ImageExport.WriteFile"/>).
    /// </summary>
    public static void SaveFile(string path, SKBitmap bmp, int jpegQuality, int webpQuality, int avifQuality)
    {
        // Files read can't be written back.
        string saveExt = Path.GetExtension(path).ToLowerInvariant();
        // ICO and GIF are refused by extension alone. WebP and AVIF are refused only when an
        // existing file at the path is animated, so new or still files are written.
        if (saveExt is ".ico" or ".gif")
            throw new InvalidOperationException(Loc.T(saveExt == ".ico" ? "io.icoNoSave" : "io.gifNoSave"));
        if (saveExt == ".webp" && File.Exists(path) && IsMultiFrame(path))
            throw new InvalidOperationException(Loc.T("io.animWebpNoSave"));
        if (saveExt == ".avif" && File.Exists(path) && AvifCodec.IsAnimated(path))
            throw new InvalidOperationException(Loc.T("io.animAvifNoSave"));

        try
        {
            ImageExport.WriteFile(path, bmp, jpegQuality, webpQuality, avifQuality);
        }
        catch (InvalidOperationException)
        {
            // Any InvalidOperationException from the encoder surfaces as the localized bad-format
            // message.
            throw new InvalidOperationException(Loc.T("io.badFormat"));
        }
    }

    /// <summary>
    /// Composites the base image plus every annotation into one Bgra8888
    /// bitmap, starting from a transparent canvas.
    /// </summary>
    public static SKBitmap Flatten(EditorDocument doc)
    {
        if (doc.Image == null)
            throw new InvalidOperationException(Loc.T("io.noImage"));

        // Re-repair any embedded image whose alpha arrived flattened.
        foreach (var o in doc.Objects)
        {
            // The embedded bitmaps are repaired in place before drawing, so both the document and
            // the flattened output see the repaired alpha.
            if (o.Kind == AnnoKind.Image && o.EmbeddedBitmap != null)
                RepairClipboardAlpha(o.EmbeddedBitmap);
        }

        // The output is sized to the base image, and drawing beyond its bounds is clipped by the
        // canvas.
        var flat = new SKBitmap(new SKImageInfo(doc.Image.Width, doc.Image.Height,
            SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(flat))
        {
            canvas.Clear(SKColors.Transparent);
            AnnotationRenderer.Draw(canvas, doc, -1, null, null, true,
                1f, 1f, -1, flat, null, 0, 0, false, false);
        }
        return flat;
    }

    public static SKBitmap CompositeOnBackground(SKBitmap src, SKColor background)
        => Galrarel.Shared.Services.ImageExport.CompositeOnBackground(src, background);

    public static void CopyToClipboard(SKBitmap bmp)
        => Galrarel.Shared.Services.ImageExport.CopyToClipboard(bmp);

    /// <summary>Read a shareable image payload from the clipboard, or null.</summary>
    public static SKBitmap? FromClipboard()
    {
        var data = System.Windows.Clipboard.GetDataObject();
        if (data == null) return null;

        // Preference order:
        //   1. CF_HDROP  - the source file itself.
        //   2. PNG       - only when it has visible pixels.
        //   3. CF_DIB    - with its alpha repaired.
        var fromFile = TryClipboardImageFile(data);
        if (fromFile != null) return fromFile;

        // Both the Windows and MIME names for PNG are tried.
        foreach (var fmt in new[] { "PNG", "image/png" })
        {
            if (data.GetDataPresent(fmt, autoConvert: true))
            {
                try
                {
                    var png = TryClipboardPng(data, fmt);
                    // A PNG whose alpha is entirely zero is skipped so the DIB route below can
                    // repair it. A PNG that throws falls through the same way.
                    if (png != null && HasVisiblePixels(png))
                        return png;
                    png?.Dispose();
                }
                catch { /* try DIB */ }
            }
        }

        if (!System.Windows.Clipboard.ContainsImage()) return null;
        var wpfSrc = System.Windows.Clipboard.GetImage();
        if (wpfSrc == null) return null;
        var bmp = FromBitmapSource(wpfSrc, forceOpaque: false);
        // The alpha is made opaque only when every pixel has zero alpha and at least one pixel has
        // non-black RGB.
        RepairClipboardAlpha(bmp);
        return bmp;
    }

    /// <summary>The first clipboard path that is a PDF file, or null.</summary>
    public static string? ClipboardPdfPath()
    {
        var files = ClipboardFileList();
        if (files == null) return null;
        // Blank entries and paths that no longer exist are skipped.
        foreach (var f in files)
            if (!string.IsNullOrWhiteSpace(f) && File.Exists(f) && IsPdfPath(f))
                return f;
        return null;
    }

    /// <summary>File paths from the clipboard's file drop list, if any.</summary>
    internal static string[]? ClipboardFileList()
    {
        try
        {
            // The typed file-drop list is tried first, then the raw FileDrop format. Any clipboard
            // exception yields null.
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var list = System.Windows.Clipboard.GetFileDropList();
                var arr = new string[list.Count];
                list.CopyTo(arr, 0);
                return arr;
            }
            var data = System.Windows.Clipboard.GetDataObject();
            if (data != null && data.GetDataPresent(System.Windows.DataFormats.FileDrop, autoConvert: true)
                && data.GetData(System.Windows.DataFormats.FileDrop) is string[] files)
                return files;
        }
        catch { /* not a file drop */ }
        return null;
    }

    /// <summary>
    /// When the clipboard carries an image FILE, decode the file itself so
    /// paste keeps its true alpha.
    /// </summary>
    private static SKBitmap? TryClipboardImageFile(System.Windows.IDataObject data)
    {
        var files = ClipboardFileList();
        if (files == null) return null;
        try
        {
            foreach (var f in files)
            {
                // The first file that decodes wins. An exception on any file ends the scan with
                // null rather than trying the remaining files.
                if (string.IsNullOrWhiteSpace(f) || !File.Exists(f) || IsPdfPath(f)) continue;
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext is not (".png" or ".jpg" or ".bmp" or ".gif"
                                           or ".ico" or ".jpeg" or ".webp" or ".avif")) continue;
                // LoadFile applies the same ICO, AVIF and capture-handoff handling as opening the
                // file from disk.
                var decoded = LoadFile(f);
                if (decoded != null) return decoded;
            }
        }
        catch { /* file vanished / unreadable / undecodable */ }
        return null;
    }

    /// <summary>
    /// Decode the clipboard's PNG payload. Accepts the bytes however WPF hands
    /// them over (stream or byte[]) and returns null for an empty payload.
    /// </summary>
    private static SKBitmap? TryClipboardPng(System.Windows.IDataObject data, string format)
    {
        var raw = data.GetData(format);
        // MemoryStream must precede Stream because it is a subclass; swapping the arms would make
        // the first one unreachable.
        byte[]? bytes = raw switch
        {
            System.IO.MemoryStream ms => ClipboardStreamBytes(ms),
            System.IO.Stream s        => ReadAll(s),
            byte[] b                  => b,
            _                         => null,
        };
        return bytes is { Length: > 0 } ? LoadBytes(bytes) : null;
    }

    private static byte[] ClipboardStreamBytes(System.IO.MemoryStream ms)
    {
        if (ms.CanSeek) ms.Position = 0;
        // ToArray returns the whole buffer whatever the Position.
        return ms.ToArray();
    }

    private static byte[] ReadAll(System.IO.Stream s)
    {
        // A non-seekable stream is read from its current position onward.
        if (s.CanSeek) s.Position = 0;
        using var ms = new System.IO.MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static bool HasVisiblePixels(SKBitmap bmp)
    {
        IntPtr px = bmp.GetPixels();
        if (px == IntPtr.Zero) return false;
        int count = bmp.Width * bmp.Height;
        for (int i = 0; i < count; i++)
        {
            // Reads byte 3 (alpha) of each 4-byte pixel; the first non-zero alpha ends the scan.
            if (System.Runtime.InteropServices.Marshal.ReadByte(px, i * 4 + 3) != 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// If the alpha channel is entirely zero but RGB is not, treat alpha as
    /// opaque.
    /// </summary>
    public static void RepairClipboardAlpha(SKBitmap bmp)
    {
        IntPtr px = bmp.GetPixels();
        if (px == IntPtr.Zero) return;
        int count = bmp.Width * bmp.Height;
        bool anyVisible = false;
        for (int i = 0; i < count; i++)
        {
            int p = i * 4;
            // Any non-zero alpha means the channel is real, and the bitmap is left untouched.
            if (System.Runtime.InteropServices.Marshal.ReadByte(px, p + 3) != 0)
                return;
            // RGB is tested only until the first non-black pixel, but the alpha scan runs to the
            // end.
            if (!anyVisible)
            {
                byte b = System.Runtime.InteropServices.Marshal.ReadByte(px, p);
                byte g = System.Runtime.InteropServices.Marshal.ReadByte(px, p + 1);
                byte r = System.Runtime.InteropServices.Marshal.ReadByte(px, p + 2);
                if (b != 0 || g != 0 || r != 0)
                    anyVisible = true;
            }
        }
        if (anyVisible)
            ForceAlphaOpaque(bmp);
    }

    public static WriteableBitmap ToWriteableBitmap(SKBitmap bmp)
        => Galrarel.Shared.Services.ImageExport.ToWriteableBitmap(bmp);

    /// <summary>
    /// Converts a WPF `BitmapSource` to a new Bgra8888 `SKBitmap`.
    /// Preserves the source alpha channel unless <paramref name="forceOpaque"/>
    /// is true, in which case every pixel is made opaque.
    /// </summary>
    public static SKBitmap FromBitmapSource(BitmapSource src, bool forceOpaque = false)
    {
        // Bgra32 has the same byte order as Skia's Bgra8888, so the rows copy across unchanged.
        var conv = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var alpha = forceOpaque ? SKAlphaType.Opaque : SKAlphaType.Unpremul;
        var bmp = new SKBitmap(conv.PixelWidth, conv.PixelHeight,
            SKColorType.Bgra8888, alpha);
        conv.CopyPixels(new Int32Rect(0, 0, conv.PixelWidth, conv.PixelHeight),
            bmp.GetPixels(), bmp.ByteCount, bmp.RowBytes);
        // Declaring the alpha type Opaque does not rewrite the stored bytes, so alpha is set to
        // 255 explicitly.
        if (forceOpaque) ForceAlphaOpaque(bmp);
        return bmp;
    }

    /// <summary>Set alpha = 255 on every pixel (in-place, BGRA order).</summary>
    private static void ForceAlphaOpaque(SKBitmap bmp)
    {
        IntPtr px = bmp.GetPixels();
        if (px == IntPtr.Zero) return;
        int count = bmp.Width * bmp.Height;
        for (int i = 0; i < count; i++)
        {
            // Bgra32 byte order: B=0, G=1, R=2, A=3
            System.Runtime.InteropServices.Marshal.WriteByte(px, i * 4 + 3, 255);
        }
    }
}
