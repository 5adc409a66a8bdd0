using System.IO;
using ImageMagick;
using SkiaSharp;

namespace Galrarel.Shared.Services;

/// <summary>
/// AVIF through Magick.NET, which SkiaSharp 2.88 can neither decode nor encode.
/// </summary>
public static class AvifCodec
{
    /// <summary>The first frame as a new bitmap the caller owns; null for data that does not decode.</summary>
    public static SKBitmap? DecodeFirstFrame(string path)
    {
        try
        {
            using var image = new MagickImage(path, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
            return SKBitmap.Decode(image.ToByteArray(MagickFormat.Png32));
        }
        catch (MagickException)
        {
            return null;
        }
    }

    /// <summary>True when the file holds more than one frame; any read error counts as a still.</summary>
    public static bool IsAnimated(string path)
    {
        try
        {
            return MagickImageInfo.ReadCollection(path).Count() > 1;
        }
        catch
        {
            return false;
        }
    }

    public static void Encode(SKBitmap bmp, Stream output, int quality)
        => MagickEncode(bmp, output, MagickFormat.Avif, quality);

    /// <summary>Hands the pixels over as PNG, then lets Magick.NET write <paramref name="format"/>.</summary>
    internal static void MagickEncode(SKBitmap bmp, Stream output, MagickFormat format, int quality)
    {
        using var png = bmp.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("png");
        using var image = new MagickImage(png.ToArray());
        image.Quality = (uint)Math.Clamp(quality, 0, 100);
        if (format == MagickFormat.Bmp)
            image.Alpha(AlphaOption.Off);
        image.Write(output, format);
    }
}
