using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvroRa.Services;

internal static class CaptureUiGuard
{
    /// <summary>
    /// Display-affinity value passed to SetWindowDisplayAffinity for every window this guard
    /// excludes.
    /// </summary>
    private const uint WdaExcludeFromCapture = 0x00000011;

    // Diagnostic escape hatch: when true, no window excludes itself, so the UI
    // shows up in captured output. Lets you confirm the rest of the capture
    // stack works with WDA_EXCLUDEFROMCAPTURE removed.
    private static readonly bool ShowInCapture = string.Equals(
        Environment.GetEnvironmentVariable("GALRAREL_SHOW_IN_CAPTURE"),
        "1", StringComparison.Ordinal);

    // Bounded: if a window's chrome is somehow absent, don't spin forever.
    private const int MaxFrames = 45;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    public static void Exclude(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        ExcludeHwnd(handle);
    }

    public static void ExcludePopup(Popup popup)
    {
        // A popup that is null or has no visual child has no window to exclude yet.
        if (popup?.Child is not Visual child)
        {
            return;
        }

        // The popup's child is hosted in its own HwndSource. Before the popup has opened there is
        // none, and nothing is excluded.
        if (PresentationSource.FromVisual(child) is HwndSource source)
        {
            ExcludeHwnd(source.Handle);
        }
    }

    public static void ExcludeHwnd(nint hwnd)
    {
        // A zero handle means the window has no HWND yet; WindowInteropHelper returns zero until
        // the window has been created.
        if (ShowInCapture || hwnd == nint.Zero)
        {
            return;
        }

        SetWindowDisplayAffinity(hwnd, WdaExcludeFromCapture);
    }

    // Force any pending DWM composition of the just-mutated window tree to be
    // issued now. Used after closes that need to be reflected in the next
    // captured frame.
    public static void FlushComposition()
    {
        try { DwmFlush(); } catch { /* best-effort */ }
    }

    // Runs after a close and its companion-popup teardown, before capture begins.
    //
    // Completion is measured in capture semantics, not wall-clock time. Rather
    // than sleep, this waits on the two facts the capture actually depends on:
    // that each editor window is gone, and that DWM has submitted a frame with
    // it gone.
    public static async Task WaitUntilGoneAsync(IReadOnlyList<nint>? hwnds = null)
    {
        // WPF's render and layout work lives in queued dispatcher operations.
        // Working the queue down at Render and then Loaded priority lets the
        // close propagate before the windows are checked.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            // Render runs before Loaded, so this order lets pending rendering finish before the
            // Loaded-priority work queued by the close.
            await dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Render);
            await dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Loaded);
        }

        // At most 45 rounds, each yielding once at Render priority and flushing DWM. The count is
        // the bound, not a time.
        for (var i = 0; i < MaxFrames; i++)
        {
            if (!AnyVisible(hwnds))
            {
                // The flush after the windows are gone is what lets DWM submit a frame without
                // them before capture begins.
                FlushComposition();
                return;
            }

            if (dispatcher is not null)
            {
                await dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Render);
            }

            FlushComposition();
        }

        // Chrome never left within the bound. One final flush.
        FlushComposition();
    }

    private static bool AnyVisible(IReadOnlyList<nint>? hwnds)
    {
        if (hwnds is null)
        {
            // Without handles there is nothing to wait on, so the first check returns at once
            // after a single flush.
            return false;
        }

        foreach (var hwnd in hwnds)
        {
            // A destroyed or zero handle counts as gone. Only an existing, visible window keeps
            // the wait going.
            if (hwnd != nint.Zero && IsWindow(hwnd) && NativeMethods.IsWindowVisible(hwnd))
            {
                return true;
            }
        }

        return false;
    }
}
