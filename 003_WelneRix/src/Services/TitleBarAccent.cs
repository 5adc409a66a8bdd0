/*
 * Themes a WPF window's native frame dark or light. Apply sets the WPF background first. If the
 * window has no handle yet, it retries from SourceInitialized. Once a handle exists, it sets the
 * DWM dark-mode flag (and on newer builds the caption, text and border colours), swaps the window
 * class background brush, paints the client area if the window is still hidden, and installs a
 * message hook once per window. Per-window State records the theme for that hook. The hook fills
 * background erases until the first content render and repaints the caption on deactivation.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace WelneRix.Services;

/// <summary>
/// Styles the native Windows title bar to match the active theme.
/// </summary>
public static class TitleBarAccent
{
    /// <summary>
    /// Caption, text and border colour attributes are set only from build 22000; older systems get
    /// only the dark-mode flag.
    /// </summary>
    private static readonly bool SupportsCaptionColor = Environment.OSVersion.Version.Build >= 22000;

    /// <summary>
    /// Weak table: a window's State goes away once the window is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, State> States = new();

    private sealed class State
    {
        public bool Dark;
        /// <summary>
        /// Ensures the hook is added only once, even though Apply runs again on each theme switch.
        /// </summary>
        public bool Hooked;
        /// <summary>Hidden window still processes WM_ERASEBKGND with stale theme bits.</summary>
        public bool EraseChrome;
    }

    private const int WmEraseBkgnd = 0x0014;
    private const int WmNcActivate = 0x0086;
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaBorderColor = 34;
    private const int DwmwaCaptionColor = 35;
    private const int DwmwaTextColor = 36;
    private const int GclpHbrBackground = -10;

    /// <summary>
    /// Holds the brush from the most recent UseClassBrush call, whichever window that call was for;
    /// both client fills paint with it.
    /// </summary>
    private static IntPtr _classBrush;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int pvAttribute, int cbAttribute);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr DefWindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetClassLongW")]
    private static extern int SetClassLong32(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern int FillRect(IntPtr hDC, ref RECT lprc, IntPtr hbr);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(int color);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    public static void Apply(Window window, bool dark)
    {
        // Borderless windows have no native chrome and are skipped.
        if (window.WindowStyle == WindowStyle.None) return;

        window.Background = ChromeBrush(dark);

        IntPtr hwnd = new WindowInteropHelper(window).Handle;
        // Before SourceInitialized there is no handle, so the handler removes itself and reruns
        // Apply with the same theme.
        if (hwnd == IntPtr.Zero)
        {
            EventHandler? onSourceInitialized = null;
            onSourceInitialized = (_, __) =>
            {
                window.SourceInitialized -= onSourceInitialized;
                Apply(window, dark);
            };
            window.SourceInitialized += onSourceInitialized;
            return;
        }

        var state = States.GetOrCreateValue(window);
        state.Dark = dark;
        // Erasing is overridden only when the theme is applied before the window is shown.
        state.EraseChrome = !window.IsVisible;
        UseClassBrush(hwnd, dark);
        Paint(hwnd, dark);
        if (!window.IsVisible)
            FillClient(hwnd);

        Hook(window, hwnd, state);
    }

    public static void ApplyAll(bool dark)
    {
        if (Application.Current == null) return;
        foreach (Window w in Application.Current.Windows)
            Apply(w, dark);
    }

    private static SolidColorBrush ChromeBrush(bool dark)
    {
        var brush = new SolidColorBrush(ChromeColor(dark));
        brush.Freeze();
        return brush;
    }

    private static Color ChromeColor(bool dark) =>
        (Color)ColorConverter.ConvertFromString(dark ? "#2F2F34" : "#F0F0F3");

    private static void Paint(IntPtr hwnd, bool dark)
    {
        int immersive = dark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, 19, ref immersive, sizeof(int));
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref immersive, sizeof(int));

        // The WPF composition target is cleared to the same chrome colour.
        var src = HwndSource.FromHwnd(hwnd);
        if (src?.CompositionTarget is { } target)
            target.BackgroundColor = ChromeColor(dark);

        if (!SupportsCaptionColor) return;

        // 0x00BBGGRR
        int captionColor = ColorRef(dark ? "#2F2F34" : "#F0F0F3");
        int textColor = ColorRef(dark ? "#D2D2D8" : "#1E1E22");
        int borderColor = ColorRef(dark ? "#4A4A52" : "#DCDCE0");

        DwmSetWindowAttribute(hwnd, DwmwaCaptionColor, ref captionColor, sizeof(int));
        DwmSetWindowAttribute(hwnd, DwmwaTextColor, ref textColor, sizeof(int));
        DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref borderColor, sizeof(int));
    }

    /// <summary>
    /// Paint the client area with the class brush before first show.
    /// </summary>
    private static void FillClient(IntPtr hwnd)
    {
        if (_classBrush == IntPtr.Zero || !GetClientRect(hwnd, out var rc))
            return;

        IntPtr hdc = GetDC(hwnd);
        if (hdc == IntPtr.Zero) return;
        try
        {
            FillRect(hdc, ref rc, _classBrush);
        }
        finally
        {
            ReleaseDC(hwnd, hdc);
        }
    }

    /// <summary>
    /// Window class background brush — DefWindowProc fills WM_ERASEBKGND from this.
    /// </summary>
    private static void UseClassBrush(IntPtr hwnd, bool dark)
    {
        // A new brush is created on every call. The one this window's class held before is deleted
        // only after the class points at the new one.
        IntPtr brush = CreateSolidBrush(ColorRef(dark ? "#2F2F34" : "#F0F0F3"));
        if (brush == IntPtr.Zero) return;

        IntPtr previous;
        // An 8-byte IntPtr selects the pointer-sized class API; otherwise the 32-bit call takes
        // the handle as an int.
        if (IntPtr.Size == 8)
            previous = SetClassLongPtr64(hwnd, GclpHbrBackground, brush);
        else
            previous = SetClassLong32(hwnd, GclpHbrBackground, brush.ToInt32());

        // Each window has its own class, so the brush deleted is the one the class gave back; a
        // stock brush is left alone by DeleteObject. _classBrush keeps the newest for the fills.
        if (previous != IntPtr.Zero)
            DeleteObject(previous);
        _classBrush = brush;
    }

    private static void Hook(Window window, IntPtr hwnd, State state)
    {
        // Later Apply calls only update state.Dark, which the existing hook reads.
        if (state.Hooked) return;

        var src = HwndSource.FromHwnd(hwnd);
        if (src == null) return;

        state.Hooked = true;

        // The erase override ends at the first ContentRendered; the handler removes itself.
        if (state.EraseChrome)
        {
            EventHandler? onContentRendered = null;
            onContentRendered = (_, _) =>
            {
                window.ContentRendered -= onContentRendered;
                state.EraseChrome = false;
            };
            window.ContentRendered += onContentRendered;
        }

        src.AddHook((IntPtr h, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
        {
            // WM_ERASEBKGND carries the DC in wParam. If it is zero, a DC is fetched here and
            // released afterwards, and returning 1 reports the background as erased.
            if (msg == WmEraseBkgnd && state.EraseChrome && _classBrush != IntPtr.Zero)
            {
                IntPtr hdc = wParam != IntPtr.Zero ? wParam : GetDC(h);
                if (hdc != IntPtr.Zero && GetClientRect(h, out var rc))
                    FillRect(hdc, ref rc, _classBrush);
                if (wParam == IntPtr.Zero && hdc != IntPtr.Zero)
                    ReleaseDC(h, hdc);
                handled = true;
                return new IntPtr(1);
            }

            // On deactivation, repaint the caption with the stored theme.
            if (msg != WmNcActivate || wParam != IntPtr.Zero)
                return IntPtr.Zero;

            // The stored theme is read at message time, so later Apply calls take effect without a
            // new hook.
            bool dark = States.TryGetValue(window, out var s) && s.Dark;
            Paint(h, dark);
            handled = true;
            // Handled here, with the message forwarded to DefWindowProc using the arguments given.
            return DefWindowProc(h, WmNcActivate, new IntPtr(1), new IntPtr(-1));
        });
    }

    private static int ColorRef(string hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        // Builds COLORREF with red in the low byte: "#2F2F34" gives 0x00342F2F.
        return c.R | (c.G << 8) | (c.B << 16);
    }
}
