using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvroRa.Services;

/// <summary>One monitor in physical pixels, with its work area and effective DPI.</summary>
public sealed class MonitorSlice
{
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public NativeMethods.RECT WorkArea { get; init; }
    public uint Dpi { get; init; } = 96;

    /// <summary>Physical pixels per DIP on this monitor; 1.5 at 144 DPI.</summary>
    public double Scale => Dpi / 96.0;

    public NativeMethods.RECT Bounds => new() { Left = Left, Top = Top, Right = Left + Width, Bottom = Top + Height };

    public bool Contains(int x, int y) => x >= Left && y >= Top && x < Left + Width && y < Top + Height;
}

/// <summary>
/// Places windows on monitors in physical pixels. WPF measures in DIPs, and a DIP means another
/// size on each monitor, so every placement is finished with SetWindowPos once the window has a
/// handle, and again after a DPI change.
/// </summary>
public static class MonitorLayout
{
    private const int MdtEffectiveDpi = 0;
    private const uint MonitorDefaultToNearest = 2;
    private static readonly nint HwndTopmost = -1;

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(NativeMethods.POINT pt, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    /// <summary>Every monitor, in the order of <c>Screen.AllScreens</c>, which FullscreenMonitorIndex counts in.</summary>
    public static IEnumerable<MonitorSlice> All()
    {
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var b = screen.Bounds;
            var w = screen.WorkingArea;
            yield return new MonitorSlice
            {
                Left = b.Left,
                Top = b.Top,
                Width = b.Width,
                Height = b.Height,
                WorkArea = new NativeMethods.RECT { Left = w.Left, Top = w.Top, Right = w.Right, Bottom = w.Bottom },
                Dpi = DpiAt(b.Left + b.Width / 2, b.Top + b.Height / 2),
            };
        }
    }

    public static MonitorSlice AtCursor()
    {
        NativeMethods.GetCursorPos(out var p);
        return At(p.X, p.Y);
    }

    /// <summary>The monitor holding the point; the first one when the point is on none.</summary>
    public static MonitorSlice At(int x, int y)
    {
        var all = All().ToList();
        return all.FirstOrDefault(m => m.Contains(x, y)) ?? all[0];
    }

    private static uint DpiAt(int x, int y)
    {
        try
        {
            var monitor = MonitorFromPoint(new NativeMethods.POINT { X = x, Y = y }, MonitorDefaultToNearest);
            if (GetDpiForMonitor(monitor, MdtEffectiveDpi, out var dpi, out _) == 0 && dpi > 0)
                return dpi;
        }
        catch { /* shcore is missing before Windows 8.1 */ }
        return 96;
    }

    /// <summary>The monitor's part of a whole-desktop frame, frozen; null without a frame.</summary>
    public static BitmapSource? Slice(BitmapSource? freeze, MonitorSlice m)
    {
        if (freeze is null)
            return null;
        var origin = NativeMethods.VirtualOrigin();
        int x = Math.Max(0, m.Left - origin.X), y = Math.Max(0, m.Top - origin.Y);
        int w = Math.Min(m.Width, freeze.PixelWidth - x), h = Math.Min(m.Height, freeze.PixelHeight - y);
        if (w <= 0 || h <= 0)
            return null;
        var slice = new CroppedBitmap(freeze, new Int32Rect(x, y, w, h));
        slice.Freeze();
        return slice;
    }

    /// <summary>Borderless, topmost and without a taskbar button, covering the monitor exactly.</summary>
    public static void ConfigureOverlay(Window w, MonitorSlice m)
    {
        w.WindowStyle = WindowStyle.None;
        w.ResizeMode = ResizeMode.NoResize;
        // Layered, so that WS_EX_TRANSPARENT lets clicks through when the window pick asks for it.
        w.AllowsTransparency = true;
        // Alpha 1 rather than 0: a fully transparent pixel of a layered window lets clicks through.
        w.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        w.Topmost = true;
        w.ShowInTaskbar = false;
        Pin(w, m.Left, m.Top, m.Width, m.Height, m.Scale);
    }

    /// <summary>Physical pixels of the monitor to DIPs of the window that covers it.</summary>
    public static Rect ToLocal(Window w, MonitorSlice m, NativeMethods.RECT r)
    {
        var (sx, sy) = DipsPerPixel(w, m);
        return new Rect((r.Left - m.Left) * sx, (r.Top - m.Top) * sy, r.Width * sx, r.Height * sy);
    }

    public static Point ToLocal(Window w, MonitorSlice m, NativeMethods.POINT p)
    {
        var (sx, sy) = DipsPerPixel(w, m);
        return new Point((p.X - m.Left) * sx, (p.Y - m.Top) * sy);
    }

    // The window face is the monitor, so its actual size gives the exact ratio once laid out.
    private static (double X, double Y) DipsPerPixel(Window w, MonitorSlice m)
    {
        if (w.ActualWidth > 0 && w.ActualHeight > 0 && m.Width > 0 && m.Height > 0)
            return (w.ActualWidth / m.Width, w.ActualHeight / m.Height);
        return (1 / m.Scale, 1 / m.Scale);
    }

    /// <summary>In the work area of the monitor under the cursor: centred on the cursor, or on the work area.</summary>
    public static void PlaceInWorkArea(Window w, bool centerOnCursor)
    {
        NativeMethods.GetCursorPos(out var p);
        var m = At(p.X, p.Y);
        var a = m.WorkArea;
        int pw = (int)Math.Round(w.Width * m.Scale), ph = (int)Math.Round(w.Height * m.Scale);
        int cx = centerOnCursor ? p.X : a.Left + a.Width / 2;
        int cy = centerOnCursor ? p.Y : a.Top + a.Height / 2;
        int left = Math.Clamp(cx - pw / 2, a.Left, Math.Max(a.Left, a.Right - pw));
        int top = Math.Clamp(cy - ph / 2, a.Top, Math.Max(a.Top, a.Bottom - ph));
        Pin(w, left, top, pw, ph, m.Scale);
    }

    /// <summary>
    /// Beside a physical rectangle once the window knows its size: below it, else above it, else
    /// inside its bottom edge, kept in the work area. The gap is in DIPs.
    /// </summary>
    public static void PlaceNearPhysical(Window w, NativeMethods.RECT r, double gap)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        var m = At(r.Left + r.Width / 2, r.Top + r.Height / 2);
        // A first guess in DIPs keeps the window on the right monitor until the exact place is set.
        w.Left = r.Left / m.Scale;
        w.Top = (r.Bottom + gap) / m.Scale;
        w.Loaded += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd == 0 || !NativeMethods.GetWindowRect(hwnd, out var own))
                return;
            var a = m.WorkArea;
            int g = (int)Math.Round(gap * m.Scale);
            int top = r.Bottom + g;
            if (top + own.Height > a.Bottom)
                top = r.Top - g - own.Height;
            if (top < a.Top)
                top = r.Bottom - g - own.Height;
            int left = Math.Clamp(r.Left, a.Left, Math.Max(a.Left, a.Right - own.Width));
            top = Math.Clamp(top, a.Top, Math.Max(a.Top, a.Bottom - own.Height));
            // A topmost window is raised as well: inside the bottom edge it lies on the rectangle's
            // window, which may have been activated after it was shown (the OCR host).
            NativeMethods.SetWindowPos(hwnd, w.Topmost ? HwndTopmost : 0, left, top, 0, 0,
                NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate | (w.Topmost ? 0 : NativeMethods.SwpNoZOrder));
        };
    }

    /// <summary>
    /// Borderless, topmost and exactly on the physical rectangle. Width and Height are set in DIPs
    /// at once, so the caller can read them.
    /// </summary>
    public static void PinPhysical(Window w, int left, int top, int width, int height)
    {
        w.WindowStyle = WindowStyle.None;
        w.ResizeMode = ResizeMode.NoResize;
        w.Topmost = true;
        w.ShowInTaskbar = false;
        var m = At(left + width / 2, top + height / 2);
        Pin(w, left, top, width, height, m.Scale);
    }

    /// <summary>Centres the window on the monitor under the cursor once its size is known, then shows it.</summary>
    public static void CenterOnce(Window w)
    {
        RoutedEventHandler? once = null;
        once = (_, _) =>
        {
            w.Loaded -= once;
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd != 0 && NativeMethods.GetWindowRect(hwnd, out var own))
            {
                var a = AtCursor().WorkArea;
                int left = a.Left + Math.Max(0, (a.Width - own.Width) / 2);
                int top = a.Top + Math.Max(0, (a.Height - own.Height) / 2);
                NativeMethods.SetWindowPos(hwnd, 0, left, top, 0, 0,
                    NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
            }
            // The caller hides the window until it stands in its place.
            w.Opacity = 1;
        };
        w.Loaded += once;
    }

    // Sets the DIP size for the target monitor now, and the exact physical bounds once the window
    // has a handle and whenever a DPI change has made WPF rescale it. The z-order stays as WPF made
    // it (a Topmost window is created topmost): the re-pin after a DPI change runs after later
    // windows were shown, and raising the pane then would cover them (the OCR toolbar under its dim pane).
    private static void Pin(Window w, int left, int top, int width, int height, double scale)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = left / scale;
        w.Top = top / scale;
        w.Width = width / scale;
        w.Height = height / scale;

        void Apply()
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (hwnd != 0)
                NativeMethods.SetWindowPos(hwnd, 0, left, top, width, height,
                    NativeMethods.SwpNoActivate | NativeMethods.SwpNoZOrder);
        }
        w.SourceInitialized += (_, _) => Apply();
        w.DpiChanged += (_, _) => w.Dispatcher.BeginInvoke(Apply);
    }
}
