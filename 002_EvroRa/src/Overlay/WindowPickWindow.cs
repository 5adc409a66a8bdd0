/*
 * Lets the user pick a window on screen by covering each monitor with an overlay pane that shows
 * that monitor's slice of a frozen screenshot under a dim layer, then returns the chosen window
 * handle and its capture bounds. A Session builds one Pane per monitor, and a 40 ms dispatcher
 * timer polls the window under the cursor and draws a frame around it on every pane. When a global
 * low-level mouse hook installs, the panes become click-through and the hook routes clicks;
 * otherwise the panes' own mouse events do. Every exit path goes through Finish, which runs once,
 * tears down the hook, timer, keys and panes, and completes the task.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Galrarel.Shared.Services;
using EvroRa.Services;

namespace EvroRa.Overlay;

public static class WindowPickWindow
{
    /// <summary>
    /// Hwnd of 0 means the pick was cancelled or nothing was found; HasBounds says Bounds came from
    /// a successful capture-bounds lookup, and Finish forces VisibleOnly false whenever HasBounds
    /// is false.
    /// </summary>
    public readonly record struct PickResult(nint Hwnd, NativeMethods.RECT Bounds, bool HasBounds, bool VisibleOnly);

    /// <summary>
    /// Finish completes the task with TrySetResult; an exception during setup is rethrown from
    /// BeginDispatch and so escapes this call directly instead of faulting the task.
    /// </summary>
    public static Task<PickResult> PickAsync(BitmapSource? freeze)
    {
        var session = new Session(freeze);
        return session.Run();
    }

    private sealed class Pane : Window
    {
        private readonly MonitorSlice _monitor;
        private readonly Rectangle _frame;
        private nint _hwnd;

        public bool ShowHint { get; }
        /// <summary>
        /// Caches the HWND on first successful read; it stays 0 until the native window exists, so
        /// callers must check for 0.
        /// </summary>
        public nint Handle => _hwnd = _hwnd != 0 ? _hwnd : new WindowInteropHelper(this).Handle;
        public Action<bool>? OnPress { get; init; }
        public Action<bool>? OnRelease { get; init; }
        public Action? OnConfirm { get; init; }
        public Action? OnCancel { get; init; }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern nint GetWindowLongPtr64(nint hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern nint SetWindowLongPtr64(nint hWnd, int nIndex, nint dwNewLong);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(nint hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(nint hWnd, int nIndex, int dwNewLong);

        private const int GwlExstyle = -20;
        private const long WsExTransparent = 0x20;

        /// <summary>
        /// The constructor sets up the pane's overlay layout, the screenshot and dim layers, the
        /// optional hint and the hidden frame, then wires input to the session's callbacks.
        /// </summary>
        public Pane(MonitorSlice monitor, BitmapSource? slice, bool showHint)
        {
            _monitor = monitor;
            ShowHint = showHint;

            MonitorLayout.ConfigureOverlay(this, monitor);
            Cursor = Cursors.Hand;

            var root = new Canvas();
            Content = root;

            // The image is added only when a slice exists, and it is resized on every SizeChanged
            // because a Canvas does not stretch its children.
            if (slice is not null)
            {
                var img = new Image { Source = slice, Stretch = System.Windows.Media.Stretch.Fill, IsHitTestVisible = false };
                root.Children.Add(img);
                SizeChanged += (_, _) => { img.Width = ActualWidth; img.Height = ActualHeight; };
            }

            // The dim layer uses alpha 68 of 255, so the screenshot stays visible underneath.
            var dim = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(68, 16, 16, 20)),
                IsHitTestVisible = false
            };
            root.Children.Add(dim);
            SizeChanged += (_, _) => { dim.Width = ActualWidth; dim.Height = ActualHeight; };

            // Only the pane on the cursor's monitor shows the hint, so it appears once across all
            // screens.
            if (showHint)
            {
                var hint = new TextBlock
                {
                    Text = Loc.T("overlay.windowHint"),
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(170, 32, 32, 40)),
                    Padding = new Thickness(10, 6, 10, 6),
                    FontSize = 14,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(hint, 24);
                Canvas.SetTop(hint, 24);
                root.Children.Add(hint);
            }

            // The frame stays collapsed until ShowFrame gets bounds; every overlay child is
            // hit-test invisible so that mouse events reach the pane itself.
            _frame = new Rectangle
            {
                Stroke = Brushes.White,
                StrokeThickness = 2.5,
                Fill = new SolidColorBrush(Color.FromArgb(40, 0xFF, 0xFF, 0xFF)),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            root.Children.Add(_frame);

            MouseLeftButtonDown += (_, e) => Arm(e, left: true);
            MouseRightButtonDown += (_, e) => Arm(e, left: false);
            MouseLeftButtonUp += (_, e) => Fire(e, left: true);
            MouseRightButtonUp += (_, e) => Fire(e, left: false);
            // Escape cancels and Enter confirms; these fire only while this pane has keyboard
            // focus.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                    OnCancel?.Invoke();
                else if (e.Key == Key.Enter || e.Key == Key.Return)
                    OnConfirm?.Invoke();
            };

            SourceInitialized += (_, _) => _hwnd = new WindowInteropHelper(this).Handle;
        }

        /// <summary>
        /// Capturing the mouse makes the matching button-up reach this pane even if the pointer
        /// leaves it in between.
        /// </summary>
        private void Arm(MouseButtonEventArgs e, bool left)
        {
            CaptureMouse();
            e.Handled = true;
            OnPress?.Invoke(left);
        }

        private void Fire(MouseButtonEventArgs e, bool left)
        {
            if (IsMouseCaptured)
                ReleaseMouseCapture();
            e.Handled = true;
            OnRelease?.Invoke(left);
        }

        /// <summary>
        /// Sets or clears the WS_EX_TRANSPARENT extended style so mouse input falls through to the
        /// windows below; it does nothing before the handle exists. Example: ex 0x100 becomes 0x120
        /// when on and returns to 0x100 when off.
        /// </summary>
        public void PassMouse(bool on)
        {
            nint h = Handle;
            if (h == 0)
                return;

            long ex = GetWindowLongPtrCompat(h, GwlExstyle).ToInt64();
            long next = on ? ex | WsExTransparent : ex & ~WsExTransparent;
            SetWindowLongPtrCompat(h, GwlExstyle, new nint(next));
        }

        /// <summary>
        /// A 64-bit process (pointer size 8) uses the Ptr entry points; a 32-bit process uses the
        /// 32-bit ones and narrows or widens through int.
        /// </summary>
        private static nint GetWindowLongPtrCompat(nint hWnd, int nIndex) =>
            nint.Size == 8 ? GetWindowLongPtr64(hWnd, nIndex)
                           : new nint(GetWindowLong32(hWnd, nIndex));

        private static nint SetWindowLongPtrCompat(nint hWnd, int nIndex, nint value) =>
            nint.Size == 8 ? SetWindowLongPtr64(hWnd, nIndex, value)
                           : new nint(SetWindowLong32(hWnd, nIndex, value.ToInt32()));

        /// <summary>
        /// Null hides the frame. Otherwise the physical screen rectangle is mapped into this pane's
        /// local coordinates, and width and height are clamped to at least 1 so that a degenerate
        /// rectangle still shows.
        /// </summary>
        public void ShowFrame(NativeMethods.RECT? physical)
        {
            if (physical is not { } r)
            {
                _frame.Visibility = Visibility.Collapsed;
                return;
            }

            Rect local = MonitorLayout.ToLocal(this, _monitor, r);
            Canvas.SetLeft(_frame, local.X);
            Canvas.SetTop(_frame, local.Y);
            _frame.Width = Math.Max(1, local.Width);
            _frame.Height = Math.Max(1, local.Height);
            _frame.Visibility = Visibility.Visible;
        }
    }

    private sealed class Session
    {
        private readonly DispatcherTimer _timer;
        private readonly List<Pane> _panes = new();
        private readonly TaskCompletionSource<PickResult> _done = new();

        private OverlayKeys? _keys;

        /// <summary>
        /// The last polled hover result serves as the fallback when a press or confirm finds no
        /// window with bounds.
        /// </summary>
        private nint _hover;
        private NativeMethods.RECT _hoverBounds;
        private bool _hoverOk;

        /// <summary>
        /// The target is recorded at button-down, so the pick is the window under the pointer when
        /// pressed, not when released.
        /// </summary>
        private bool _pressed;
        private nint _pressHwnd;
        private NativeMethods.RECT _pressBounds;
        private bool _pressOk;
        /// <summary>
        /// Set by a right-down seen in the hook, so a right-up cancels only after the hook has seen
        /// the matching right-down.
        /// </summary>
        private bool _cancelArmed;

        /// <summary>
        /// Guards Finish and every handler so that nothing runs after teardown begins.
        /// </summary>
        private bool _finished;

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowsHookEx")]
        private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(nint hhk);
        [DllImport("user32.dll")]
        private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        private const int VkShift = 0x10;
        private const int WhMouseLl = 14;
        private const int WmLButtonDown = 0x0201;
        private const int WmLButtonUp = 0x0202;
        private const int WmLButtonDblClk = 0x0203;
        private const int WmRButtonDown = 0x0204;
        private const int WmRButtonUp = 0x0205;
        private const int WmRButtonDblClk = 0x0206;

        private nint _hook;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable for the session's lifetime, so the
        /// garbage collector cannot free it while native code still calls it.
        /// </summary>
        private readonly LowLevelMouseProc _mouseProc;

        private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

        /// <summary>
        /// Mirrors the MSLLHOOKSTRUCT layout; only pt is read.
        /// </summary>
        private struct MsllHook
        {
            public NativeMethods.POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public nint dwExtraInfo;
        }

        public Session(BitmapSource? freeze)
        {
            _mouseProc = OnMouse;
            var cursorMon = MonitorLayout.AtCursor();
            foreach (var monitor in MonitorLayout.All())
            {
                // Every pane shares the same callbacks, so input on any monitor drives the one
                // session.
                var pane = new Pane(monitor, MonitorLayout.Slice(freeze, monitor), Same(monitor, cursorMon))
                {
                    OnPress = Press,
                    OnRelease = Release,
                    OnConfirm = Confirm,
                    OnCancel = () => Finish(0, default, false, false)
                };
                // Closing any pane cancels the whole pick; Finish closes the panes itself, which
                // raises Closed again, and the _finished guard absorbs that.
                pane.Closed += (_, _) => Finish(0, default, false, false);
                _panes.Add(pane);
            }

            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _timer.Tick += (_, _) => UpdateHover();
        }

        /// <summary>
        /// Monitors are compared only by their top-left corner.
        /// </summary>
        private static bool Same(MonitorSlice a, MonitorSlice b) =>
            a.Left == b.Left && a.Top == b.Top;

        public Task<PickResult> Run()
        {
            // With no monitors, the task completes at once with an empty result.
            if (_panes.Count == 0)
            {
                _done.TrySetResult(new PickResult(0, default, false, false));
                return _done.Task;
            }

            foreach (var p in _panes)
                p.Show();

            BeginDispatch();
            return _done.Task;
        }

        private void BeginDispatch()
        {
            try
            {
                // Installs a global hook (module 0, thread 0). If it fails, _hook stays 0, the
                // panes keep receiving clicks, and Press and Release take over.
                _hook = SetWindowsHookEx(WhMouseLl, _mouseProc, 0, 0);
                if (_hook != 0)
                {
                    // The hook handles clicks; let the mouse pass through the panes.
                    foreach (var p in _panes)
                        p.PassMouse(true);
                }

                _keys = new OverlayKeys(
                    () => Finish(0, default, false, false),
                    Confirm,
                    null);
                _timer.Start();
            }
            catch
            {
                Finish(0, default, false, false);
                throw;
            }
        }

        /// <summary>
        /// Runs on each timer tick; any exception while polling cancels the pick.
        /// </summary>
        private void UpdateHover()
        {
            if (_finished)
                return;

            try
            {
                nint hwnd = HitTest(null);
                NativeMethods.RECT bounds = default;
                // Bounds stay default when no window is found or the lookup fails, and the frame
                // is then hidden on all panes.
                bool ok = hwnd != 0 && ScreenCapture.TryGetWindowCaptureBounds(hwnd, out bounds);

                _hover = hwnd;
                _hoverBounds = bounds;
                _hoverOk = ok;

                foreach (var p in _panes)
                    p.ShowFrame(ok ? bounds : null);
            }
            catch
            {
                Finish(0, default, false, false);
            }
        }

        /// <summary>
        /// Pane-based fallback, used only when no hook is installed; a right press cancels
        /// immediately.
        /// </summary>
        private void Press(bool left)
        {
            if (_finished || _hook != 0)
                return;

            if (!left)
            {
                Finish(0, default, false, false);
                return;
            }

            Remember(HitTest(null), out _pressHwnd, out _pressBounds, out _pressOk);
            _pressed = true;
        }

        private void Release(bool left)
        {
            // Hook owns dispatch when available; panes only as a fallback.
            if (_finished || _hook != 0)
                return;

            // A right release, or a left release with no preceding left press, is ignored.
            if (!left || !_pressed)
                return;

            _pressed = false;
            CommitPress();
        }

        /// <summary>
        /// Returning 1 swallows the click so it never reaches the window below; other messages go
        /// on through CallNextHookEx. Finishing work is queued to the application dispatcher
        /// instead of running inside the callback.
        /// </summary>
        private nint OnMouse(int nCode, nint wParam, nint lParam)
        {
            // Never throw into a P/Invoke delegate — that tears down the process.
            try
            {
                if (nCode < 0 || _finished)
                    return CallNextHookEx(_hook, nCode, wParam, lParam);

                int msg = (int)wParam;

                // A right press drops any pending left press and arms the cancel for the following
                // right-up.
                if (msg is WmRButtonDown or WmRButtonDblClk)
                {
                    _pressed = false;
                    _cancelArmed = true;
                    return 1;
                }

                if (msg == WmRButtonUp && _cancelArmed)
                {
                    Dispatcher? ui = System.Windows.Application.Current?.Dispatcher;
                    ui?.BeginInvoke(new Action(() => Finish(0, default, false, false)));
                    return 1;
                }

                // Uses the event's own point from lParam rather than the current cursor position.
                if (msg is WmLButtonDown or WmLButtonDblClk)
                {
                    var info = Marshal.PtrToStructure<MsllHook>(lParam);
                    Remember(HitTest(info.pt), out _pressHwnd, out _pressBounds, out _pressOk);
                    _pressed = true;
                    return 1;
                }

                // A left-up with no recorded press is passed on unchanged.
                if (msg == WmLButtonUp && _pressed)
                {
                    _pressed = false;
                    Dispatcher? ui = System.Windows.Application.Current?.Dispatcher;
                    ui?.BeginInvoke(new Action(CommitPress));
                    return 1;
                }
            }
            catch
            {
                // On error a cancel is queued, and the event still falls through to the next hook.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Action(() => Finish(0, default, false, false)));
            }

            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Preference order: the pressed window with bounds, then the last hovered window with
        /// bounds, then the pressed handle without bounds, which may be 0. Example: a press on a
        /// window whose bounds lookup fails, after a hover that succeeded, yields the hovered
        /// window.
        /// </summary>
        private void CommitPress()
        {
            if (_finished)
                return;

            bool visibleOnly = CaptureVisibleOnly();

            if (_pressOk)
                Finish(_pressHwnd, _pressBounds, true, visibleOnly);
            else if (_hoverOk)
                Finish(_hover, _hoverBounds, true, visibleOnly);
            else
                Finish(_pressHwnd, default, false, false);
        }

        /// <summary>
        /// Uses the current cursor position and the same fallback order as CommitPress.
        /// </summary>
        private void Confirm()
        {
            Remember(HitTest(null), out nint hwnd, out NativeMethods.RECT bounds, out bool ok);
            bool visibleOnly = CaptureVisibleOnly();

            if (ok)
                Finish(hwnd, bounds, true, visibleOnly);
            else if (_hoverOk)
                Finish(_hover, _hoverBounds, true, visibleOnly);
            else
                Finish(hwnd, default, false, false);
        }

        /// <summary>
        /// The 0x8000 bit is set while Shift is physically down at the moment of the call.
        /// </summary>
        private static bool CaptureVisibleOnly() => (GetAsyncKeyState(VkShift) & 0x8000) != 0;

        private static void Remember(nint hwnd, out nint kept, out NativeMethods.RECT bounds, out bool ok)
        {
            kept = hwnd;
            bounds = default;
            ok = hwnd != 0 && ScreenCapture.TryGetWindowCaptureBounds(hwnd, out bounds);
        }

        /// <summary>
        /// The flag is set and the hook released before any other teardown; errors during teardown
        /// are swallowed, and the finally block completes the task in every case.
        /// </summary>
        private void Finish(nint hwnd, NativeMethods.RECT bounds, bool hasBounds, bool visibleOnly)
        {
            if (_finished)
                return;
            _finished = true;
            ReleaseHook();

            try
            {
                _keys?.Dispose();
                _timer.Stop();
                foreach (var p in _panes)
                    p.Close();
                if (hwnd != 0)
                    ScreenCapture.CloseTransientPopup(hwnd);
            }
            catch { }
            finally
            {
                // VisibleOnly is reported only together with bounds.
                _done.TrySetResult(new PickResult(hwnd, bounds, hasBounds, hasBounds && visibleOnly));
            }
        }

        private void ReleaseHook()
        {
            // Zeroing the field first means a repeated call cannot unhook the same handle twice.
            nint hook = _hook;
            _hook = 0;
            if (hook != 0)
                UnhookWindowsHookEx(hook);
        }

        /// <summary>Topmost real app under <paramref name="at" /> (or the cursor), skipping overlay panes.</summary>
        private nint HitTest(NativeMethods.POINT? at)
        {
            // Falls back to (0,0) if the cursor position cannot be read.
            NativeMethods.POINT point = at ?? (NativeMethods.GetCursorPos(out NativeMethods.POINT current) ? current : default);

            // The panes' own handles are skipped so the overlay is never picked; panes whose
            // handle is still 0 are left out.
            var skip = new List<nint>(_panes.Count);
            foreach (var p in _panes)
            {
                nint h = p.Handle;
                if (h != 0)
                    skip.Add(h);
            }

            return ScreenCapture.WindowUnder(point, skip);
        }
    }
}
