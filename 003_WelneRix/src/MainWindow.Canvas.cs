using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;
using WelneRix.Services;

namespace WelneRix;

// The canvas: SkiaSharp draws the visible part of the zoomed document into a WPF bitmap laid over
// the scroll viewer's viewport. Zoom is in device pixels per image pixel, so 100% shows every
// image pixel on one screen pixel.
public partial class MainWindow
{
    private const float MinZoom = 0.05f;
    private const float MaxZoom = 16f;
    private static readonly float[] ZoomSteps =
        { 0.05f, 0.1f, 0.25f, 0.33f, 0.5f, 0.67f, 0.75f, 1f, 1.25f, 1.5f, 2f, 3f, 4f, 6f, 8f, 12f, 16f };

    private WriteableBitmap? _frame;
    private bool _repaintQueued;

    private float DipScale => (float)VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>The one way to redraw the canvas: queues a single paint for this frame, however
    /// often it is called.</summary>
    private void Repaint()
    {
        if (_repaintQueued) return;
        _repaintQueued = true;
        Dispatcher.BeginInvoke(PaintNow, DispatcherPriority.Render);
    }

    private void PaintNow()
    {
        _repaintQueued = false;
        if (_current is not { } tab) return;
        float dip = DipScale;
        int w = (int)Math.Round(CanvasScroll.ViewportWidth * dip);
        int h = (int)Math.Round(CanvasScroll.ViewportHeight * dip);
        if (w < 1 || h < 1) return;
        // A new image fits once the viewport is known; the zoom change paints again.
        if (tab.FitPending && tab.Mips != null)
        {
            tab.FitPending = false;
            SetZoom(Math.Min(1f, FitZoom(tab)));
            return;
        }
        if (_frame == null || _frame.PixelWidth != w || _frame.PixelHeight != h)
        {
            _frame = new WriteableBitmap(w, h, 96 * dip, 96 * dip, PixelFormats.Pbgra32, null);
            CanvasImage.Source = _frame;
            CanvasImage.Width = w / dip;
            CanvasImage.Height = h / dip;
        }
        // Where the image's top-left corner lies in the viewport, in whole device pixels.
        Point origin = CanvasExtent.TranslatePoint(new Point(0, 0), CanvasImage);
        _frame.Lock();
        try
        {
            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info, _frame.BackBuffer, _frame.BackBufferStride);
            var canvas = surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            if (tab.Mips is { } mips)
            {
                canvas.Translate(MathF.Round((float)origin.X * dip), MathF.Round((float)origin.Y * dip));
                canvas.Scale(tab.Zoom);
                mips.Draw(canvas, tab.Zoom);
                // The object being drawn, the crop, the caption typed in place, and the cheap paths
                // while the mouse drags.
                bool dragging = _gesture != Gesture.None;
                AnnotationRenderer.Draw(canvas, tab.Doc, tab.Selected, CropShown, _draft, false, tab.Zoom, dip,
                    InlineIndex(tab), null, surface, w, h, dragging, dragging);
                DrawToolOverlay(canvas, tab);
            }
            // An empty tab still hides the ✓ / × of an area that its tab change dropped.
            else PlaceOverlay();
            canvas.Flush();
            _frame.AddDirtyRect(new Int32Rect(0, 0, w, h));
        }
        finally
        {
            _frame.Unlock();
        }
    }

    private void CanvasScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_current is { } tab)
        {
            tab.ScrollX = e.HorizontalOffset;
            tab.ScrollY = e.VerticalOffset;
        }
        Repaint();
    }

    /// <summary>The scroll extent is the zoomed image in DIPs.</summary>
    private void UpdateExtent()
    {
        var img = _current?.Doc.Image;
        float dip = DipScale;
        CanvasExtent.Width = img == null ? 0 : img.Width * _current!.Zoom / dip;
        CanvasExtent.Height = img == null ? 0 : img.Height * _current!.Zoom / dip;
    }

    /// <summary>The zoom at which the whole image fits the viewport.</summary>
    private float FitZoom(DocTab tab)
    {
        if (tab.Doc.Image is not { } img) return 1f;
        float dip = DipScale;
        double zx = CanvasScroll.ViewportWidth * dip / img.Width, zy = CanvasScroll.ViewportHeight * dip / img.Height;
        return (float)Math.Clamp(Math.Min(zx, zy), MinZoom, MaxZoom);
    }

    /// <summary>Zooms the current tab, keeping the image point at the viewport's centre in place.</summary>
    private void SetZoom(float zoom)
    {
        if (_current is not { Doc.Image: not null } tab) return;
        zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        float dip = DipScale;
        Point origin = CanvasExtent.TranslatePoint(new Point(0, 0), CanvasImage);
        double cx = (CanvasScroll.ViewportWidth / 2 - origin.X) * dip / tab.Zoom;
        double cy = (CanvasScroll.ViewportHeight / 2 - origin.Y) * dip / tab.Zoom;
        tab.Zoom = zoom;
        UpdateExtent();
        CanvasScroll.ScrollToHorizontalOffset(cx * zoom / dip - CanvasScroll.ViewportWidth / 2);
        CanvasScroll.ScrollToVerticalOffset(cy * zoom / dip - CanvasScroll.ViewportHeight / 2);
        Repaint();
    }

    /// <summary>The next zoom step in or out from the current zoom.</summary>
    private void StepZoom(bool zoomIn)
    {
        if (_current is not { } tab) return;
        float z = tab.Zoom;
        SetZoom(zoomIn
            ? ZoomSteps.FirstOrDefault(s => s > z * 1.001f, MaxZoom)
            : ZoomSteps.LastOrDefault(s => s < z / 1.001f, MinZoom));
    }

    private void Fit_Click(object sender, RoutedEventArgs e)
    {
        if (_current is { } tab) SetZoom(FitZoom(tab));
    }

    private void Zoom100_Click(object sender, RoutedEventArgs e) => SetZoom(1f);
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => StepZoom(true);
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => StepZoom(false);
}
