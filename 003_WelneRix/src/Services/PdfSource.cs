/*
 * Wraps one opened Windows.Data.Pdf.PdfDocument and turns its pages into Skia bitmaps. Each render
 * picks a scale and has the page render itself into an in-memory stream. That stream is decoded to
 * straight-alpha BGRA, and the pixels are copied into a new SKBitmap through PdfRaster.CopyBgra.
 * One lock covers rendering and Dispose, so a render never overlaps the document being closed.
 * Instances come from FromDocument.
 */
using SkiaSharp;

namespace WelneRix.Services;

// Reads pages from one PDF file. Rendering is serialized per source:
// PdfPage objects are used by one caller at a time.
public sealed class PdfSource : IDisposable
{
    private Windows.Data.Pdf.PdfDocument? _doc;
    private bool _disposed;
    private readonly object _gate = new();

    private PdfSource(Windows.Data.Pdf.PdfDocument doc, int pageCount)
    {
        _doc = doc;
        PageCount = pageCount;
    }

    public int PageCount { get; }

    // A page at its native size for the editor viewport; a thumbnail
    // fits its long edge to 220 px.
    public SKBitmap RenderPage(int pageIndex) => Render(pageIndex, fitLongEdge: 0);

    public SKBitmap RenderThumb(int pageIndex) => Render(pageIndex, fitLongEdge: 220);

    private SKBitmap Render(int pageIndex, int fitLongEdge)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed || _doc == null, this);
            var doc = _doc;
            // Out-of-range indexes throw, and the host's catch turns that into a Fail reply.
            if (pageIndex < 0 || pageIndex >= PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageIndex));
            using var page = doc.GetPage((uint)pageIndex);
            // Example: a 612 by 792 page as a thumbnail gets a scale of 220/792, about 0.278,
            // giving 170 by 220 pixels. A full page starts at scale 1 and is only shrunk when its
            // long edge passes PdfRaster.MaxEdge.
            double scale = fitLongEdge > 0
                ? fitLongEdge / Math.Max(page.Size.Width, page.Size.Height)
                : 1;
            // Cap the long edge at 4096 px.
            double longEdge = Math.Max(page.Size.Width, page.Size.Height) * scale;
            if (longEdge > PdfRaster.MaxEdge)
                scale *= PdfRaster.MaxEdge / longEdge;
            // Sizes are rounded and never fall below one pixel.
            uint width = (uint)Math.Max(1, Math.Round(page.Size.Width * scale));
            uint height = (uint)Math.Max(1, Math.Round(page.Size.Height * scale));

            // Render into an in-memory stream, then decode it to BGRA pixels.
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var opts = new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = width,
                DestinationHeight = height,
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            };
            page.RenderToStreamAsync(stream, opts).AsTask().GetAwaiter().GetResult();

            // Rendering leaves the stream positioned at its end, so it is rewound before decoding.
            stream.Seek(0);
            var decoder = Windows.Graphics.Imaging.BitmapDecoder
                .CreateAsync(stream).AsTask().GetAwaiter().GetResult();
            try
            {
                var data = decoder.GetPixelDataAsync(
                        Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                        Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
                        new Windows.Graphics.Imaging.BitmapTransform(),
                        Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                        Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage)
                    .AsTask().GetAwaiter().GetResult();
                // The bitmap takes the decoder's reported size, not the requested width and
                // height.
                int pw = (int)decoder.PixelWidth;
                int ph = (int)decoder.PixelHeight;
                var bmp = new SKBitmap(new SKImageInfo(pw, ph, SKColorType.Bgra8888, SKAlphaType.Unpremul));
                PdfRaster.CopyBgra(data.DetachPixelData(), pw, ph, bmp);
                return bmp;
            }
            finally
            {
                // Close only; the GC collects the COM wrapper.
                CloseWinRt(decoder);
            }
        }
    }

    /// <summary>
    /// The document is detached under the lock and closed after the lock is released. Later renders
    /// throw ObjectDisposedException, and repeated calls return at once.
    /// </summary>
    public void Dispose()
    {
        Windows.Data.Pdf.PdfDocument? doc;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            doc = _doc;
            _doc = null;
        }
        CloseWinRt(doc);
    }

    // Calls Close (or Dispose) when the object has one; otherwise
    // releases the COM object.
    private static void CloseWinRt(object? obj)
    {
        if (obj == null)
            return;
        var mi = obj.GetType().GetMethod("Close", Type.EmptyTypes)
            ?? obj.GetType().GetMethod("Dispose", Type.EmptyTypes);
        if (mi != null)
        {
            try
            {
                mi.Invoke(obj, null);
            }
            catch
            {
                // Best effort.
            }
            return;
        }
        try
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(obj))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
        }
        catch
        {
        }
    }

    internal static PdfSource FromDocument(Windows.Data.Pdf.PdfDocument doc)
        => new(doc, (int)doc.PageCount);
}

/// <summary>
/// A non-null Source means the open succeeded; otherwise NeedsPassword tells a password prompt
/// apart from a plain failure.
/// </summary>
public readonly struct PdfOpenResult
{
    public PdfSource? Source { get; init; }
    public bool NeedsPassword { get; init; }
}
