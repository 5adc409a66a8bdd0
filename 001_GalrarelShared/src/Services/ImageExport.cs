using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;
using SkiaSharp;

namespace Galrarel.Shared.Services;

/// <summary>Writing images to files and the clipboard, shared by the capture program and the editor.</summary>
public static class ImageExport
{
    /// <summary>Formats without alpha (JPEG, BMP) are flattened onto this colour.</summary>
    public static SKColor OpaqueBackground { get; set; } = SKColors.White;

    /// <summary>
    /// Writes <paramref name="bmp"/> in the format its extension names (png, jpg, jpeg, webp, avif,
    /// bmp). Anything else, or a failed encode, throws <see cref="InvalidOperationException"/>.
    /// </summary>
    public static void WriteFile(string path, SKBitmap bmp, int jpegQuality, int webpQuality, int avifQuality)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        byte[] bytes;
        switch (ext)
        {
            case ".png":
                bytes = SkiaEncode(bmp, SKEncodedImageFormat.Png, 100);
                break;
            case ".jpg":
            case ".jpeg":
                using (var flat = CompositeOnBackground(bmp, OpaqueBackground))
                    bytes = SkiaEncode(flat, SKEncodedImageFormat.Jpeg, jpegQuality);
                break;
            case ".webp":
                bytes = SkiaEncode(bmp, SKEncodedImageFormat.Webp, webpQuality);
                break;
            case ".avif":
                bytes = MagickBytes(bmp, MagickFormat.Avif, avifQuality);
                break;
            case ".bmp":
                using (var flat = CompositeOnBackground(bmp, OpaqueBackground))
                    bytes = MagickBytes(flat, MagickFormat.Bmp, 100);
                break;
            default:
                throw new InvalidOperationException("Unsupported image format: " + ext);
        }
        OverwriteFile.WriteAllBytes(path, bytes);
    }

    static byte[] SkiaEncode(SKBitmap bmp, SKEncodedImageFormat format, int quality)
    {
        using var data = bmp.Encode(format, Math.Clamp(quality, 0, 100))
            ?? throw new InvalidOperationException("Encoding failed: " + format);
        return data.ToArray();
    }

    static byte[] MagickBytes(SKBitmap bmp, MagickFormat format, int quality)
    {
        try
        {
            using var ms = new MemoryStream();
            AvifCodec.MagickEncode(bmp, ms, format, quality);
            return ms.ToArray();
        }
        catch (MagickException e)
        {
            throw new InvalidOperationException("Encoding failed: " + format, e);
        }
    }

    /// <summary>A new opaque bitmap of the same size: <paramref name="src"/> drawn over <paramref name="background"/>.</summary>
    public static SKBitmap CompositeOnBackground(SKBitmap src, SKColor background)
    {
        var dst = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(background.WithAlpha(255));
        canvas.DrawBitmap(src, 0, 0);
        return dst;
    }

    /// <summary>Puts a PNG stream (alpha kept) and a plain bitmap on the clipboard. UI thread only.</summary>
    public static void CopyToClipboard(SKBitmap bmp)
    {
        var png = new MemoryStream(SkiaEncode(bmp, SKEncodedImageFormat.Png, 100));
        var data = new DataObject();
        data.SetData("PNG", png, false);
        using (var flat = CompositeOnBackground(bmp, OpaqueBackground))
            data.SetImage(ToWriteableBitmap(flat));
        Clipboard.SetDataObject(data, true);
    }

    /// <summary>A Bgra32 copy at 96 dpi. Works off the UI thread; the caller may freeze it.</summary>
    public static WriteableBitmap ToWriteableBitmap(SKBitmap bmp)
    {
        var info = new SKImageInfo(bmp.Width, bmp.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var pixels = new byte[info.BytesSize];
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            using var source = bmp.PeekPixels();
            source.ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes, 0, 0);
        }
        finally
        {
            handle.Free();
        }
        var wb = new WriteableBitmap(bmp.Width, bmp.Height, 96, 96, PixelFormats.Bgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, bmp.Width, bmp.Height), pixels, info.RowBytes, 0);
        return wb;
    }
}
