using SkiaSharp;
using Galrarel.Shared.Services;
using Windows.Data.Pdf;
using Windows.Storage;

namespace WelneRix.Services;

/// <summary>The actual rasterizing with WinRT PDF (editing = the rasterize path).</summary>
public static class PdfRaster
{
    public const int MaxEdge = 4096;

    /// <summary>Opens the document for rasterizing. Returns success or failure as a PdfOpenResult.</summary>
    public static PdfOpenResult TryOpen(string path, string? password)
    {
        // Task.Run moves the WinRT awaits onto the thread pool, so blocking with GetResult cannot
        // deadlock a UI synchronization context.
        try
        {
            // The WinRT calls are isolated on an MTA worker thread.
            var doc = Task.Run(() => OpenAsync(path, password)).GetAwaiter().GetResult();
            return new PdfOpenResult { Source = PdfSource.FromDocument(doc) };
        }
        catch (Exception ex) when (IsPassword(ex))
        {
            return new PdfOpenResult { NeedsPassword = true };
        }
        catch (Exception)
        {
            return default;
        }
    }

    private static async Task<PdfDocument> OpenAsync(string path, string? password)
    {
        var file = await StorageFile.GetFileFromPathAsync(path).AsTask().ConfigureAwait(false);
        // An empty password counts as none and uses the overload without one.
        return string.IsNullOrEmpty(password)
            ? await PdfDocument.LoadFromFileAsync(file).AsTask().ConfigureAwait(false)
            : await PdfDocument.LoadFromFileAsync(file, password).AsTask().ConfigureAwait(false);
    }

    private static bool IsPassword(Exception ex)
    {
        // Detected by HRESULT as well as by message (so an exception with only an HRESULT is caught too).
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // Access denied (0x80070005) is a file error, not a password one, so it is not counted.
            if (e.HResult is unchecked((int)0x8007052B) or unchecked((int)0x8007052E))
                return true;
            var m = e.Message;
            // Message matching covers exceptions whose HRESULT is neither of the two listed; the
            // second string matches the Japanese message text.
            if (m.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("パスワード", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>BGRA rows (stride = w*4) → a copy in the bitmap. Rows are assumed packed.</summary>
    internal static void CopyBgra(byte[] pixels, int w, int h, SKBitmap bmp)
    {
        // Source rows must be packed. For example, w = 100 gives 400 bytes per row, so h = 50
        // needs at least 20,000 bytes. The bitmap must hold at least w×h pixels of 4 bytes each.
        int dstStride = w * 4;
        if (pixels.Length < h * dstStride)
            throw new InvalidOperationException(Loc.T("msg.openFail"));

        nint dst = bmp.GetPixels();
        int dstRow = bmp.RowBytes;
        // When the bitmap rows have no padding, one copy of h*w*4 bytes is enough. Otherwise the
        // copy goes row by row, leaving each destination row's padding untouched.
        if (dstRow == dstStride)
        {
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, dst, h * dstStride);
            return;
        }
        for (int y = 0; y < h; y++)
            System.Runtime.InteropServices.Marshal.Copy(pixels, y * dstStride, dst + y * dstRow, dstStride);
    }
}
