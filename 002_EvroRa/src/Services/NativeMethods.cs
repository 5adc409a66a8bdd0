using System.Runtime.InteropServices;

namespace EvroRa.Services;

/// <summary>
/// The Win32 calls that several parts of the capture program share. Coordinates are physical
/// pixels of the virtual screen; the process is per-monitor DPI aware (app.manifest).
/// </summary>
public static class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public int Width => Right - Left;
        public int Height => Bottom - Top;
    }

    public const int SmXVirtualScreen = 76;
    public const int SmYVirtualScreen = 77;
    public const int SmCxVirtualScreen = 78;
    public const int SmCyVirtualScreen = 79;

    public const uint SwpNoSize = 0x0001;
    public const uint SwpNoZOrder = 0x0004;
    public const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT p);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>Top-left corner of the virtual screen, which is pixel (0, 0) of a whole-desktop frame.</summary>
    public static POINT VirtualOrigin() => new()
    {
        X = GetSystemMetrics(SmXVirtualScreen),
        Y = GetSystemMetrics(SmYVirtualScreen),
    };
}
