using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Galrarel.Shared.Services;
using SkiaSharp;

namespace EvroRa.Services;

/// <summary>
/// Grabs the screen and windows with GDI, cuts frames and writes the results. Every bitmap is
/// Bgra8888 and opaque where the screen was; coordinates are physical pixels of the virtual screen.
/// </summary>
public static class ScreenCapture
{
    private const int SrcCopy = 0x00CC0020;
    private const int CaptureBlt = 0x40000000;
    private const uint PwRenderFullContent = 0x00000002;
    private const int CursorShowing = 0x00000001;
    private const int DiNormal = 0x0003;
    private const int DwmwaExtendedFrameBounds = 9;
    private const int DwmwaCloaked = 14;
    private const uint GwHwndNext = 2;
    private const int GwlExStyle = -20;
    private const long WsExTransparent = 0x20;
    private const uint WmKeyDown = 0x0100;
    private const int VkEscape = 0x1B;

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint hdc, ref BitmapInfoHeader bmi, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hdc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, int rop);

    [DllImport("user32.dll")]
    private static extern bool PrintWindow(nint hwnd, nint hdc, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint icon, out IconInfo info);

    [DllImport("user32.dll")]
    private static extern bool DrawIconEx(nint hdc, int x, int y, nint icon, int w, int h, uint step, nint brush, int flags);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetTopWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint hwnd, int index);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out NativeMethods.RECT value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attr, out int value, int size);

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public NativeMethods.POINT ScreenPos;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool IsIcon;
        public int HotspotX;
        public int HotspotY;
        public nint Mask;
        public nint Color;
    }

    /// <summary>The whole virtual screen, every monitor in one frame.</summary>
    public static SKBitmap CaptureVirtualScreen(bool includeCursor)
    {
        var origin = NativeMethods.VirtualOrigin();
        int w = NativeMethods.GetSystemMetrics(NativeMethods.SmCxVirtualScreen);
        int h = NativeMethods.GetSystemMetrics(NativeMethods.SmCyVirtualScreen);
        return Grab(w, h, origin, includeCursor, dc =>
        {
            nint screen = GetDC(0);
            try
            {
                // CAPTUREBLT takes layered windows (tooltips, menus with shadows) into the frame.
                return BitBlt(dc, 0, 0, w, h, screen, origin.X, origin.Y, SrcCopy | CaptureBlt);
            }
            finally
            {
                ReleaseDC(0, screen);
            }
        }) ?? throw new InvalidOperationException("The screen could not be read.");
    }

    public static System.Windows.Media.Imaging.WriteableBitmap ToWriteableBitmap(SKBitmap bmp)
        => ImageExport.ToWriteableBitmap(bmp);

    /// <summary>A new bitmap with the frame's pixels under <paramref name="screenRect"/>; null when they miss the frame.</summary>
    public static SKBitmap? CropFromFreeze(SKBitmap freeze, NativeMethods.RECT screenRect)
        => Crop(freeze, NativeMethods.VirtualOrigin(), screenRect);

    internal static SKBitmap? Crop(SKBitmap freeze, NativeMethods.POINT origin, NativeMethods.RECT screenRect)
    {
        var area = SKRectI.Intersect(
            new SKRectI(screenRect.Left - origin.X, screenRect.Top - origin.Y, screenRect.Right - origin.X, screenRect.Bottom - origin.Y),
            new SKRectI(0, 0, freeze.Width, freeze.Height));
        if (area.Width <= 0 || area.Height <= 0)
            return null;
        using var subset = new SKBitmap();
        if (!freeze.ExtractSubset(subset, area))
            return null;
        return subset.Copy(SKColorType.Bgra8888);
    }

    /// <summary>The lasso's bounding box, transparent outside the lasso.</summary>
    public static SKBitmap? CropFreeformFromFreeze(SKBitmap freeze, List<NativeMethods.POINT> points)
        => CropFreeform(freeze, NativeMethods.VirtualOrigin(), points);

    internal static SKBitmap? CropFreeform(SKBitmap freeze, NativeMethods.POINT origin, List<NativeMethods.POINT> points)
    {
        if (points.Count < 3)
            return null;
        var box = new NativeMethods.RECT
        {
            Left = points.Min(p => p.X),
            Top = points.Min(p => p.Y),
            Right = points.Max(p => p.X) + 1,
            Bottom = points.Max(p => p.Y) + 1,
        };
        using var square = Crop(freeze, origin, box);
        if (square is null || square.Width < 2 || square.Height < 2)
            return null;

        // The crop may have been cut at the frame's edge, so the lasso is drawn relative to the
        // part that was kept.
        int dx = Math.Max(box.Left, origin.X);
        int dy = Math.Max(box.Top, origin.Y);
        using var path = new SKPath();
        path.MoveTo(points[0].X - dx, points[0].Y - dy);
        foreach (var p in points.Skip(1))
            path.LineTo(p.X - dx, p.Y - dy);
        path.Close();

        var result = new SKBitmap(new SKImageInfo(square.Width, square.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        canvas.ClipPath(path, SKClipOperation.Intersect, antialias: true);
        canvas.DrawBitmap(square, 0, 0);
        return result;
    }

    public static SKBitmap CaptureFullscreen(CaptureSettings s)
    {
        var all = CaptureVirtualScreen(s.IncludeCursor);
        var shot = CaptureFullscreenFromFreeze(s, all);
        if (!ReferenceEquals(shot, all))
            all.Dispose();
        return shot;
    }

    /// <summary>The fullscreen shot cut from a whole-desktop frame; the frame itself for all monitors.</summary>
    public static SKBitmap CaptureFullscreenFromFreeze(CaptureSettings s, SKBitmap virtualScreen)
    {
        NativeMethods.GetCursorPos(out var cursor);
        var monitors = MonitorLayout.All().Select(m => m.Bounds).ToList();
        var rect = FullscreenRect(s.FullscreenTarget, s.FullscreenMonitorIndex, monitors, cursor);
        if (rect is not { } r)
            return virtualScreen;
        return CropFromFreeze(virtualScreen, r) ?? virtualScreen;
    }

    /// <summary>
    /// The monitor a fullscreen shot covers; null for all monitors. A pinned monitor that is gone
    /// falls back to the one under the cursor.
    /// </summary>
    internal static NativeMethods.RECT? FullscreenRect(FullscreenTarget target, int index,
        IReadOnlyList<NativeMethods.RECT> monitors, NativeMethods.POINT cursor)
    {
        if (target == FullscreenTarget.AllMonitors || monitors.Count == 0)
            return null;
        if (target == FullscreenTarget.SpecificMonitor && index >= 0 && index < monitors.Count)
            return monitors[index];
        foreach (var m in monitors)
            if (cursor.X >= m.Left && cursor.X < m.Right && cursor.Y >= m.Top && cursor.Y < m.Bottom)
                return m;
        return monitors[0];
    }

    /// <summary>
    /// One window. With <paramref name="visibleOnly"/> the frame shows what was on screen inside
    /// its bounds; otherwise the window draws itself, covered parts included, and the frame is the
    /// fallback when it cannot.
    /// </summary>
    public static SKBitmap? CaptureWindow(nint hwnd, bool includeCursor, SKBitmap freeze, NativeMethods.RECT? bounds, bool visibleOnly)
    {
        NativeMethods.RECT r;
        if (bounds is { } b)
            r = b;
        else if (!TryGetWindowCaptureBounds(hwnd, out r))
            return null;

        if (visibleOnly)
            return CropFromFreeze(freeze, r);
        return PrintWhole(hwnd, r, includeCursor) ?? CropFromFreeze(freeze, r);
    }

    private static SKBitmap? PrintWhole(nint hwnd, NativeMethods.RECT bounds, bool includeCursor)
    {
        if (!NativeMethods.IsWindowVisible(hwnd) || IsIconic(hwnd) || !NativeMethods.GetWindowRect(hwnd, out var outer))
            return null;
        // PrintWindow draws the whole window rectangle, invisible resize borders included; the
        // visible frame is cut out of it afterwards.
        using var whole = Grab(outer.Width, outer.Height, new NativeMethods.POINT { X = outer.Left, Y = outer.Top }, includeCursor,
            dc => PrintWindow(hwnd, dc, PwRenderFullContent));
        return whole is null ? null : Crop(whole, new NativeMethods.POINT { X = outer.Left, Y = outer.Top }, bounds);
    }

    /// <summary>The visible frame of a shown, uncloaked window, without the invisible resize borders.</summary>
    public static bool TryGetWindowCaptureBounds(nint hwnd, out NativeMethods.RECT bounds)
    {
        bounds = default;
        if (hwnd == 0 || !NativeMethods.IsWindowVisible(hwnd) || IsIconic(hwnd))
            return false;
        if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
            return false;
        if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out bounds, Marshal.SizeOf<NativeMethods.RECT>()) != 0
            && !NativeMethods.GetWindowRect(hwnd, out bounds))
            return false;
        return bounds.Width > 0 && bounds.Height > 0;
    }

    /// <summary>
    /// The topmost top-level window whose frame holds the point, skipping the given ones and
    /// click-through overlays, which a click would not reach either.
    /// </summary>
    public static nint WindowUnder(NativeMethods.POINT p, List<nint> skip)
    {
        for (nint h = GetTopWindow(0); h != 0; h = GetWindow(h, GwHwndNext))
        {
            if (skip.Contains(h) || (ExStyle(h) & WsExTransparent) != 0
                || !TryGetWindowCaptureBounds(h, out var r))
                continue;
            if (p.X >= r.Left && p.X < r.Right && p.Y >= r.Top && p.Y < r.Bottom)
                return h;
        }
        return 0;
    }

    // GetWindowLongPtrW exists only in 64-bit user32.
    private static long ExStyle(nint hwnd) =>
        nint.Size == 8 ? GetWindowLongPtr64(hwnd, GwlExStyle) : GetWindowLong32(hwnd, GwlExStyle);

    /// <summary>
    /// A menu that stayed open under the overlay is still on screen after the pick; it is closed,
    /// and its picture comes from the frozen frame.
    /// </summary>
    public static void CloseTransientPopup(nint hwnd)
    {
        var name = new StringBuilder(64);
        if (GetClassNameW(hwnd, name, name.Capacity) > 0 && name.ToString() == "#32768")
            NativeMethods.PostMessageW(hwnd, WmKeyDown, VkEscape, 0);
    }

    /// <summary>A unique file in the folder, named by the time, in the format <paramref name="ext"/> (without the dot).</summary>
    public static string? SaveFile(SKBitmap bmp, string folder, string ext, int jpegQ, int webpQ, int avifQ)
    {
        ext = ext.Trim().TrimStart('.').ToLowerInvariant();
        if (ext.Length == 0)
            ext = "png";
        var path = UniquePath(folder, "EvroRa_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture), ext);
        ImageExport.WriteFile(path, bmp, jpegQ, webpQ, avifQ);
        return path;
    }

    /// <summary>A PNG directly in <paramref name="folder"/>, which the editor treats as an unsaved capture.</summary>
    public static string? SaveTempPng(SKBitmap bmp, string folder)
    {
        var path = UniquePath(folder, "capture_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture), "png");
        ImageExport.WriteFile(path, bmp, 100, 100, 100);
        return path;
    }

    private static string UniquePath(string folder, string stem, string ext)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{stem}.{ext}");
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{stem}_{n}.{ext}");
        return path;
    }

    public static void CopyToClipboard(SKBitmap bmp) => ImageExport.CopyToClipboard(bmp);

    // Draws through a 32-bit top-down DIB section and copies it out with the alpha set, because
    // GDI leaves the fourth byte undefined.
    private static SKBitmap? Grab(int w, int h, NativeMethods.POINT origin, bool includeCursor, Func<nint, bool> draw)
    {
        if (w <= 0 || h <= 0)
            return null;
        nint screen = GetDC(0);
        nint dc = CreateCompatibleDC(screen);
        var header = new BitmapInfoHeader
        {
            Size = Marshal.SizeOf<BitmapInfoHeader>(),
            Width = w,
            Height = -h,
            Planes = 1,
            BitCount = 32,
        };
        nint dib = CreateDIBSection(screen, ref header, 0, out nint bits, 0, 0);
        try
        {
            if (dib == 0)
                return null;
            nint old = SelectObject(dc, dib);
            bool ok = draw(dc);
            if (ok && includeCursor)
                DrawCursor(dc, origin);
            SelectObject(dc, old);
            if (!ok)
                return null;

            var pixels = new byte[w * h * 4];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            foreach (ref var px in MemoryMarshal.Cast<byte, uint>(pixels.AsSpan()))
                px |= 0xFF000000;
            var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
            Marshal.Copy(pixels, 0, bmp.GetPixels(), pixels.Length);
            return bmp;
        }
        finally
        {
            if (dib != 0)
                DeleteObject(dib);
            DeleteDC(dc);
            ReleaseDC(0, screen);
        }
    }

    private static void DrawCursor(nint dc, NativeMethods.POINT origin)
    {
        var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info) || (info.Flags & CursorShowing) == 0 || info.Cursor == 0)
            return;
        int hx = 0, hy = 0;
        if (GetIconInfo(info.Cursor, out var icon))
        {
            hx = icon.HotspotX;
            hy = icon.HotspotY;
            // GetIconInfo hands out copies of the cursor's bitmaps.
            if (icon.Mask != 0) DeleteObject(icon.Mask);
            if (icon.Color != 0) DeleteObject(icon.Color);
        }
        DrawIconEx(dc, info.ScreenPos.X - hx - origin.X, info.ScreenPos.Y - hy - origin.Y, info.Cursor, 0, 0, 0, 0, DiNormal);
    }
}
