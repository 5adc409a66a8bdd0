/*
 * Raises a window above others: a minimized window is first restored, then made the foreground
 * window; when another thread owns the current foreground window, its input is attached to the
 * target window's thread for the switch and detached afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace WelneRix.Services;

/// <summary>
/// Raise a window above others: restore it if minimized, then set it as the
/// foreground window, attaching to the foreground thread's input when needed.
/// </summary>
internal static class NativeFlash
{
    private const int SwRestore = 9;

    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    public static void BringToFront(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, SwRestore);
        // Either thread id is 0 when the lookup fails, for example when there is no foreground
        // window; the plain path below is then used.
        uint fgThread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        uint winThread = GetWindowThreadProcessId(hwnd, out _);
        if (fgThread != 0 && winThread != 0 && fgThread != winThread)
        {
            // Attaching shares input state with the foreground thread while focus moves; it is
            // undone immediately after, so the threads do not stay linked.
            AttachThreadInput(fgThread, winThread, true);
            SetForegroundWindow(hwnd);
            BringWindowToTop(hwnd);
            AttachThreadInput(fgThread, winThread, false);
        }
        else
        {
            SetForegroundWindow(hwnd);
            BringWindowToTop(hwnd);
        }
    }
}
