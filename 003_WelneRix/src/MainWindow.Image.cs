using System.Windows;
using SkiaSharp;
using WelneRix.Dialogs;
using WelneRix.Services;

namespace WelneRix;

// Image commands: resize, rotate, flip, merge annotations and add margin. Each is one undo step; a
// new bitmap replaces Doc.Image (the undo step keeps the old one) and the objects move with it.
public partial class MainWindow
{
    /// <summary>The margin first offered; later the last one chosen. Its colour is kept in the
    /// settings.</summary>
    private int _marginPixels = 20;

    /// <summary>Replaces the current image with <paramref name="make"/>'s result and moves every
    /// object point through <paramref name="map"/>, which gets the old image's width and height.</summary>
    private void TransformImage(Func<SKBitmap, SKBitmap> make, Func<SKPoint, float, float, SKPoint> map)
    {
        if (_current is not { Doc.Image: { } img } tab) return;
        var next = make(img);
        float w = img.Width, h = img.Height;
        BeginEdit();
        tab.Doc.Image = next;
        foreach (var o in tab.Doc.Objects) o.MapPoints(p => map(p, w, h));
        EndEdit(imageChanged: true);
    }

    // A pixel's corner (x, y) goes where ImageOps puts it: clockwise to (H - y, x), counter-clockwise
    // to (y, W - x); mirrored to (W - x, y) or (x, H - y).
    private void RotateCw_Click(object sender, RoutedEventArgs e)
        => TransformImage(img => ImageOps.Rotate90(img, clockwise: true), (p, w, h) => new SKPoint(h - p.Y, p.X));

    private void RotateCcw_Click(object sender, RoutedEventArgs e)
        => TransformImage(img => ImageOps.Rotate90(img, clockwise: false), (p, w, h) => new SKPoint(p.Y, w - p.X));

    private void FlipH_Click(object sender, RoutedEventArgs e)
        => TransformImage(img => ImageOps.Flip(img, horizontal: true), (p, w, h) => new SKPoint(w - p.X, p.Y));

    private void FlipV_Click(object sender, RoutedEventArgs e)
        => TransformImage(img => ImageOps.Flip(img, horizontal: false), (p, w, h) => new SKPoint(p.X, h - p.Y));

    private void Resize_Click(object sender, RoutedEventArgs e)
    {
        if (_current is not { Doc.Image: { } img }) return;
        if (SizeDialog.Show(this, img.Width, img.Height) is not (int width, int height)) return;
        TransformImage(src => ImageOps.Resize(src, width, height),
            (p, w, h) => new SKPoint(p.X * width / w, p.Y * height / h));
    }

    /// <summary>Merge annotations: the objects are drawn into the image and leave the list.</summary>
    private void FlattenAnnotations_Click(object sender, RoutedEventArgs e)
    {
        if (_current is not { Doc.Image: not null } tab || tab.Doc.Objects.Count == 0) return;
        var flat = ImageIO.Flatten(tab.Doc);
        BeginEdit();
        tab.Doc.Image = flat;
        // The undo step holds copies of the objects.
        foreach (var o in tab.Doc.Objects) o.DisposeEmbedded();
        tab.Doc.Objects.Clear();
        tab.Selected = -1;
        EndEdit(imageChanged: true);
    }

    /// <summary>Add margin: a strip of the chosen width and colour on every side; the image keeps
    /// its own pixels, transparent ones included, and the objects move with it.</summary>
    private void Margin_Click(object sender, RoutedEventArgs e)
    {
        if (_current is not { Doc.Image: { } img } tab) return;
        if (MarginDialog.Show(this, _marginPixels, new SKColor(App.Settings.MarginFill)) is not { } margin) return;
        int px = _marginPixels = margin.Pixels;
        App.Settings.MarginFill = (uint)margin.Fill;
        // A settings file that cannot be written only costs the remembered colour.
        try { App.Settings.Save(); } catch { }
        var next = new SKBitmap(new SKImageInfo(img.Width + 2 * px, img.Height + 2 * px,
            SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(next))
        using (var copy = new SKPaint { BlendMode = SKBlendMode.Src })
        {
            canvas.Clear(margin.Fill);
            canvas.DrawBitmap(img, px, px, copy);
        }
        BeginEdit();
        tab.Doc.Image = next;
        foreach (var o in tab.Doc.Objects) o.Offset(px, px);
        EndEdit(imageChanged: true);
    }
}
