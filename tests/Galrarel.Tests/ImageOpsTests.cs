using System.Runtime.InteropServices;
using SkiaSharp;
using WelneRix.Models;
using WelneRix.Services;
using Xunit;

namespace Galrarel.Tests;

// The editor's image commands: ImageOps on made bitmaps, objects moved by the same transform as
// the pixels, Flatten, and straight alpha from decoded files.
public class ImageOpsTests : IDisposable
{
    private static readonly SKColor Red = new(220, 20, 30);
    private static readonly SKColor Blue = new(0, 0, 255, 128);
    private readonly string _dir = Directory.CreateTempSubdirectory("welnerix-ops-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static SKBitmap Filled(int w, int h, SKColor colour)
    {
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        bmp.Erase(colour);
        return bmp;
    }

    private static bool IsRed(SKColor c) => c.Red > 180 && c.Green < 80 && c.Alpha == 255;

    // White 60×40 with a red 10×8 block; a rectangle object covers the block exactly. After each
    // command the object, moved as MainWindow moves it, still covers exactly the red pixels
    // (resampling blurs the edges of a resize, so there a border of two pixels is left out).
    [Theory]
    [InlineData("rotateCw")]
    [InlineData("rotateCcw")]
    [InlineData("flipH")]
    [InlineData("flipV")]
    [InlineData("resize")]
    [InlineData("crop")]
    public void ObjectsLandOnTheSamePixelsAsTheImage(string command)
    {
        const float W = 60, H = 40;
        using var src = Filled(60, 40, SKColors.White);
        src.Erase(Red, SKRectI.Create(10, 5, 10, 8));
        var o = new Annotation { Kind = AnnoKind.Rect, Bounds = SKRect.Create(10, 5, 10, 8) };
        SKBitmap result;
        switch (command)
        {
            case "rotateCw":
                result = ImageOps.Rotate90(src, clockwise: true);
                o.MapPoints(p => new SKPoint(H - p.Y, p.X));
                break;
            case "rotateCcw":
                result = ImageOps.Rotate90(src, clockwise: false);
                o.MapPoints(p => new SKPoint(p.Y, W - p.X));
                break;
            case "flipH":
                result = ImageOps.Flip(src, horizontal: true);
                o.MapPoints(p => new SKPoint(W - p.X, p.Y));
                break;
            case "flipV":
                result = ImageOps.Flip(src, horizontal: false);
                o.MapPoints(p => new SKPoint(p.X, H - p.Y));
                break;
            case "resize":
                result = ImageOps.Resize(src, 90, 80);
                o.MapPoints(p => new SKPoint(p.X * 90 / W, p.Y * 80 / H));
                break;
            default:
                // Crop keeps the part from (4, 3) on; the objects move by minus its corner.
                result = new SKBitmap();
                Assert.True(src.ExtractSubset(result, SKRectI.Create(4, 3, 30, 20)));
                o.Offset(-4, -3);
                break;
        }
        using (result)
        {
            int slack = command == "resize" ? 2 : 0;
            var b = o.Bounds;
            for (int y = 0; y < result.Height; y++)
                for (int x = 0; x < result.Width; x++)
                {
                    float cx = x + 0.5f, cy = y + 0.5f;
                    bool inside = cx > b.Left + slack && cx < b.Right - slack && cy > b.Top + slack && cy < b.Bottom - slack;
                    bool outside = cx < b.Left - slack || cx > b.Right + slack || cy < b.Top - slack || cy > b.Bottom + slack;
                    if (inside) Assert.True(IsRed(result.GetPixel(x, y)), $"{command}: ({x}, {y}) should be red");
                    if (outside) Assert.False(IsRed(result.GetPixel(x, y)), $"{command}: ({x}, {y}) should not be red");
                }
        }
    }

    [Fact]
    public void ClearRectangleClearsOnlyTheRectanglesPartInsideTheImage()
    {
        using var bmp = Filled(20, 10, Red);
        // Rows -5..4 and columns 15..24: inside the image, rows 0..4 of columns 15..19.
        ImageOps.ClearRectangle(bmp, 15, -5, 10, 10);
        Assert.Equal(SKColor.Empty, bmp.GetPixel(15, 0));
        Assert.Equal(SKColor.Empty, bmp.GetPixel(19, 4));
        Assert.Equal(Red, bmp.GetPixel(14, 4));
        Assert.Equal(Red, bmp.GetPixel(19, 5));
    }

    // White 12×5 split by a black column at x = 6; a near-white pixel within the tolerance and a
    // light grey one in the feather band, both on the left.
    private static SKBitmap SplitWhite()
    {
        var bmp = Filled(12, 5, SKColors.White);
        bmp.Erase(SKColors.Black, SKRectI.Create(6, 0, 1, 5));
        bmp.SetPixel(2, 2, new SKColor(240, 240, 240));
        bmp.SetPixel(3, 0, new SKColor(220, 220, 220));
        return bmp;
    }

    [Fact]
    public void MakeTransparentClearsTheConnectedRegionAndFeathersItsEdge()
    {
        using var src = SplitWhite();
        using var done = ImageOps.MakeColorTransparent(src, 0, 0);
        Assert.Equal(0, done.GetPixel(0, 0).Alpha);
        Assert.Equal(0, done.GetPixel(2, 2).Alpha);
        // Distance 35: (35 - 28) / 16 of the alpha stays.
        Assert.Equal(new SKColor(220, 220, 220, 111), done.GetPixel(3, 0));
        Assert.Equal(SKColors.Black, done.GetPixel(6, 2));
        Assert.Equal(SKColors.White, done.GetPixel(9, 2));
        // The source is left as it was.
        Assert.Equal(SKColors.White, src.GetPixel(0, 0));
    }

    [Fact]
    public void FillPaintsTheRegionInATranslucentColourAndBlendsTheFeather()
    {
        using var src = SplitWhite();
        using var done = ImageOps.FloodFill(src, 1, 1, Blue);
        Assert.Equal(SKAlphaType.Unpremul, done.AlphaType);
        Assert.Equal(Blue, done.GetPixel(0, 4));
        Assert.Equal(Blue, done.GetPixel(2, 2));
        // 9/16 of the way from the grey toward the fill, alpha included.
        Assert.Equal(new SKColor(96, 96, 240, 184), done.GetPixel(3, 0));
        Assert.Equal(SKColors.White, done.GetPixel(9, 2));
    }

    // A file with a half-transparent left half and an opaque right half in one colour: in straight
    // alpha it is one region, which the fill crosses; premultiplied, the halves differ by 100.
    [Fact]
    public void DecodedTranslucentPngReachesTheFillWithStraightAlpha()
    {
        var orange = new SKColor(200, 100, 50);
        string path = Path.Combine(_dir, "half.png");
        using (var made = Filled(8, 4, orange))
        {
            made.Erase(orange.WithAlpha(128), SKRectI.Create(0, 0, 4, 4));
            ImageIO.SaveFile(path, made, 90, 80, 80);
        }
        using var loaded = ImageIO.LoadFile(path)!;
        Assert.Equal(SKAlphaType.Unpremul, loaded.AlphaType);
        var raw = new byte[4];
        Marshal.Copy(loaded.GetPixels(), raw, 0, 4);
        Assert.InRange(raw[2], 198, 200);

        using var done = ImageOps.FloodFill(loaded, 7, 0, Blue);
        Assert.Equal(Blue, done.GetPixel(0, 0));
    }

    // A pasted picture whose alpha arrived as zero is repaired and drawn in opaque; the base image
    // shows elsewhere.
    [Fact]
    public void FlattenDrawsThePastedPictureIntoThePixels()
    {
        var doc = new EditorDocument { Image = Filled(40, 30, SKColors.White) };
        var pasted = new SKBitmap(new SKImageInfo(10, 10, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        var bytes = new byte[pasted.ByteCount];
        for (int i = 0; i < bytes.Length; i += 4) (bytes[i], bytes[i + 1], bytes[i + 2]) = (210, 40, 20);
        Marshal.Copy(bytes, 0, pasted.GetPixels(), bytes.Length);
        doc.Objects.Add(new Annotation { Kind = AnnoKind.Image, EmbeddedBitmap = pasted, Bounds = SKRect.Create(20, 10, 10, 10) });

        using var flat = ImageIO.Flatten(doc);
        Assert.Equal(new SKColor(20, 40, 210), flat.GetPixel(25, 15));
        Assert.Equal(SKColors.White, flat.GetPixel(15, 15));
        doc.Clear();
    }
}
