/*
 * Shows a brief notice that is topmost, takes no focus and lets clicks through, and returns a task
 * that completes when the notice closes. The public methods pair a monitor scale with a placement
 * rule in physical pixels and hand them to Show. Show runs Open on the application dispatcher.
 * Open opens the window near a guessed point, then on Loaded measures its real pixel size and
 * moves it to the spot the rule returns. An opacity animation fades the notice out and then closes
 * it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using EvroRa.Services;

namespace EvroRa.Overlay;

/// <summary>
/// A short notice that takes no focus and lets clicks through; the task ends when it has faded out.
/// Positions are physical pixels.
/// </summary>
public static class BriefNotice
{
    /// <summary>
    /// Time at full opacity before the fade starts; together with Fade, a notice lasts about 1.65
    /// s.
    /// </summary>
    private static readonly TimeSpan Shown = TimeSpan.FromSeconds(1.4);
    private static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// In DIPs and multiplied by the monitor scale, so 16 becomes 24 px at a scale of 1.5.
    /// </summary>
    private const int Gap = 16;
    private const int GwlExStyle = -20;
    /// <summary>
    /// Extended styles: mouse input passes through, the window is kept off the taskbar and Alt-Tab,
    /// and showing it never activates it.
    /// </summary>
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(nint hwnd, int index, int value);

    /// <summary>Centred just below the point, or above it when the work area ends there.</summary>
    public static Task ShowAsync(string message, int x, int y)
    {
        var m = MonitorLayout.At(x, y);
        return Show(message, m.Scale, x, y, (w, h) =>
        {
            var a = m.WorkArea;
            int g = (int)Math.Round(Gap * m.Scale);
            // Below the point unless that would cross the work area's bottom. For example, y=1000,
            // g=16, h=60 and bottom 1040 give 1076 > 1040, so top = 1000-16-60 = 924.
            int top = y + g + h > a.Bottom ? y - g - h : y + g;
            // The Math.Max keeps the upper bound from dropping below the lower one when the notice
            // is wider or taller than the work area, which then pins it to the left or top edge.
            return (Math.Clamp(x - w / 2, a.Left, Math.Max(a.Left, a.Right - w)),
                    Math.Clamp(top, a.Top, Math.Max(a.Top, a.Bottom - h)));
        });
    }

    /// <summary>
    /// In the corner of the primary work area beside the notification area, which sits at the end
    /// of the taskbar (right or bottom, or left-bottom when the taskbar is on the left).
    /// </summary>
    public static Task ShowNearTrayAsync(string message)
    {
        var screen = System.Windows.Forms.Screen.PrimaryScreen;
        // With no primary screen nothing is shown and the returned task is already complete.
        if (screen is null)
            return Task.CompletedTask;
        var b = screen.Bounds;
        var a = screen.WorkingArea;
        var m = MonitorLayout.At(b.Left + b.Width / 2, b.Top + b.Height / 2);
        return Show(message, m.Scale, a.Right, a.Bottom, (w, h) =>
        {
            int g = (int)Math.Round(Gap * m.Scale);
            // A work area that starts right of the screen bounds means the taskbar is on the left,
            // so the notice goes left; otherwise right. The top test works the same way.
            int left = a.Left > b.Left ? a.Left + g : a.Right - w - g;
            int top = a.Top > b.Top ? a.Top + g : a.Bottom - h - g;
            return (left, top);
        });
    }

    /// <summary>Where the capture bar opens.</summary>
    public static Task ShowAtBarHomeAsync(string message)
    {
        var (x, y) = CaptureBarWindow.Home();
        return ShowAsync(message, x, y);
    }

    private static Task Show(string message, double scale, int guessX, int guessY, Func<int, int, (int X, int Y)> place)
    {
        // Keeps the caller's continuation from running inline inside the Closed handler on the UI
        // thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return Task.CompletedTask;
        dispatcher.InvokeAsync(() =>
        {
            // A failure while building or showing the window completes the task, so the caller is
            // not left waiting.
            try { Open(message, scale, guessX, guessY, place, done); }
            catch { done.TrySetResult(); }
        });
        return done.Task;
    }

    private static void Open(string message, double scale, int guessX, int guessY, Func<int, int, (int X, int Y)> place, TaskCompletionSource done)
    {
        var w = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            IsHitTestVisible = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            // Close to the final place, so the window opens on the right monitor and DPI.
            Left = guessX / scale,
            Top = guessY / scale,
            Content = new Border
            {
                Margin = new Thickness(8),
                Padding = new Thickness(14, 8, 14, 8),
                CornerRadius = new CornerRadius(8),
                Background = OverlayChrome.Brush(OverlayChrome.PanelBg),
                BorderBrush = OverlayChrome.Brush(OverlayChrome.PanelBorder),
                BorderThickness = new Thickness(1),
                Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = OverlayChrome.Dark ? 0.4 : 0.2 },
                Child = new TextBlock
                {
                    Text = message,
                    MaxWidth = 360,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Foreground = OverlayChrome.Brush(OverlayChrome.Fg),
                },
            },
        };
        w.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExNoActivate);
            CaptureUiGuard.ExcludeHwnd(hwnd);
        };
        w.Loaded += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            if (!NativeMethods.GetWindowRect(hwnd, out var own))
                return;
            // GetWindowRect reports physical pixels, the same units as the anchor point and the
            // work area.
            var (x, y) = place(own.Width, own.Height);
            NativeMethods.SetWindowPos(hwnd, 0, x, y, 0, 0,
                NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
        };
        w.Closed += (_, _) => done.TrySetResult();
        w.Show();

        var fade = new DoubleAnimation(1, 0, Fade) { BeginTime = Shown };
        fade.Completed += (_, _) => w.Close();
        w.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
