using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EvroRa.Services;

/// <summary>Dark or light native title bar through DWM, following the capture theme.</summary>
public static class WindowCaption
{
    // Attribute 20 since Windows 10 20H1; builds before it read the same flag as 19.
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeBefore20H1 = 19;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public static void Apply(Window w, bool dark)
    {
        // Borderless windows have no title bar to style.
        if (w.WindowStyle == WindowStyle.None)
            return;

        var hwnd = new WindowInteropHelper(w).Handle;
        // Before SourceInitialized there is no handle; the handler applies it once, then removes itself.
        if (hwnd == 0)
        {
            EventHandler? later = null;
            later = (_, _) =>
            {
                w.SourceInitialized -= later;
                Apply(w, dark);
            };
            w.SourceInitialized += later;
            return;
        }

        int on = dark ? 1 : 0;
        if (DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref on, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkModeBefore20H1, ref on, sizeof(int));
    }
}
