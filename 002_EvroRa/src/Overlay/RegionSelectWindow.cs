using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvroRa.Services;
using Galrarel.Shared.Services;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace EvroRa.Overlay;

/// <summary>Fullscreen freeze-frame overlay. Drag selects, Shift snaps to an aspect preset, Esc or right-click cancels.</summary>
/// <remarks>
/// <para><b>One picture per monitor.</b> Each monitor gets its own pane. That pane shows
/// its slice of the frozen desktop.</para>
/// <para>The selection is tracked in physical pixels read from the cursor. Every pane
/// draws the part of the selection that falls on it.</para>
/// </remarks>
public static class RegionSelectWindow
{
    public static Task<NativeMethods.RECT?> PickAsync(System.Windows.Media.Imaging.BitmapSource? freeze)
    {
        var session = new Session(freeze);
        return session.Run();
    }

    private sealed class Session
    {
        private NativeMethods.POINT _start;
        private OverlayKeys? _keys;
        private bool _dragging;
        private bool _finished;

        private const int VkShift = 0x10;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        private readonly List<Pane> _panes = new();
        private readonly TaskCompletionSource<NativeMethods.RECT?> _done = new();

        public Session(System.Windows.Media.Imaging.BitmapSource? freeze)
        {
            // Where the cursor is right now picks the panel that carries the
            // instructions — asking every pane would stack the same line on them all.
            var active = MonitorLayout.AtCursor();
            foreach (var monitor in MonitorLayout.All())
            {
                // Each pane gets only its own monitor's slice; Same compares origins because two
                // monitors never share a top-left corner.
                var pane = new Pane(monitor, MonitorLayout.Slice(freeze, monitor), Same(monitor, active))
                {
                    OnDown = p => Begin(p),
                    OnMove = () => { if (_dragging) { NativeMethods.GetCursorPos(out var c); Show(FromDrag(_start, c)); } },
                    OnUp = () => FinishDrag(),
                    OnCancel = () => Finish(null),
                };
                // Closing any pane by other means ends the whole session with no result.
                pane.Closed += (_, _) => Finish(null);
                _panes.Add(pane);
            }
        }

        private static bool Same(MonitorSlice a, MonitorSlice b) =>
            a.Left == b.Left && a.Top == b.Top;

        public Task<NativeMethods.RECT?> Run()
        {
            // With no monitors there is nothing to show, so the result is null straight away.
            if (_panes.Count == 0) return Task.FromResult<NativeMethods.RECT?>(null);

            foreach (var pane in _panes) pane.Show();
            (_panes.FirstOrDefault(p => p.ShowHint) ?? _panes[0]).Activate();

            // Esc and Shift come from a keyboard poll, not the window: see OverlayKeys.
            _keys = new OverlayKeys(
                onEscape: () => Finish(null),
                onShift: () => { if (_dragging) { NativeMethods.GetCursorPos(out var c); Show(FromDrag(_start, c)); } });

            return _done.Task;
        }

        /// <summary>
        /// A press after the session has finished is ignored, so a late click cannot start a drag
        /// on closing panes.
        /// </summary>
        private void Begin(NativeMethods.POINT start)
        {
            if (_finished) return;
            _dragging = true;
            _start = start;
            foreach (var p in _panes) p.HideHint();
            // A zero-size rectangle is drawn at once so the dimming and label appear on the first
            // press.
            Show(FromDrag(start, start));
        }

        private void Show((NativeMethods.RECT Rect, string? Ratio) framed)
        {
            foreach (var pane in _panes) pane.Update(framed.Rect, framed.Ratio);
        }

        /// <returns>The rectangle, plus the preset that snapped it or null for a free drag. The label changes with that choice, and this is the cue that Shift is pressed.</returns>
        private static (NativeMethods.RECT Rect, string? Ratio) FromDrag(
            NativeMethods.POINT start, NativeMethods.POINT cur)
        {
            if (!ShiftDown())
                return (Normalize(start, cur), null);

            int dx = cur.X - start.X, dy = cur.Y - start.Y;
            int ax = Math.Abs(dx), ay = Math.Abs(dy);
            // Below 8 pixels on both axes the direction is too rough to pick a ratio, so the drag
            // stays free.
            if (ax < 8 && ay < 8) return (Normalize(start, cur), null);

            // One drag, one ratio — the snapped rectangle stays inside the dragged box,
            // anchored at the start point.
            double free = (double)ax / Math.Max(ay, 1);

            double best = double.MaxValue;
            int bw = 16, bh = 9;
            void Consider(int w, int h)
            {
                // Example: a 400 × 300 drag gives free 1.333, which matches 4:3 exactly, distance
                // 0.
                double d = Math.Abs(Math.Log(free) - Math.Log((double)w / h));
                // A strict less-than keeps the earlier preset when two are equally close.
                if (d >= best) return;
                best = d; bw = w; bh = h;
            }

            // Closest preset in log-ratio space — portrait is just the same number
            // the wrong way round, so it cannot read further "away" than landscape
            // on the log scale that measures distortion.
            foreach (var (w, h) in Aspects)
            {
                // Each preset is also tried as a portrait ratio; 1:1 is skipped because turning it
                // changes nothing.
                Consider(w, h);
                if (w != h) Consider(h, w);
            }

            // Width is kept first; if the matching height would go past the drag, height is kept
            // and width shrinks. Example: a 400 × 200 drag at 16:9 gives 225 high, over 200, so it
            // becomes 356 × 200.
            int ww = ax, wh = (int)Math.Round(ww * (double)bh / bw);
            if (wh > ay) { wh = Math.Max(1, ay); ww = Math.Max(1, (int)Math.Round(wh * (double)bw / bh)); }
            ww = Math.Max(1, ww);
            wh = Math.Max(1, wh);

            // The signs put the snapped box on the same side of the start point as the cursor, so
            // it grows from the anchor in any drag direction.
            int sx = dx < 0 ? -1 : 1, sy = dy < 0 ? -1 : 1;
            var rect = Normalize(start, new NativeMethods.POINT { X = start.X + sx * ww, Y = start.Y + sy * wh });
            return (rect, $"{bw}:{bh}");
        }

        private static bool ShiftDown() => (GetAsyncKeyState(VkShift) & 0x8000) != 0;

        private void FinishDrag()
        {
            if (_finished || !_dragging) return;
            _dragging = false;
            NativeMethods.GetCursorPos(out var end);
            var framed = FromDrag(_start, end);
            // Anything under 2 pixels wide or high counts as a click, not a selection, and returns
            // null.
            Finish(framed.Rect.Width >= 2 && framed.Rect.Height >= 2 ? framed.Rect : null);
        }

        private void Finish(NativeMethods.RECT? result)
        {
            // Esc, right-click, mouse-up and pane close can all arrive; only the first one sets
            // the result.
            if (_finished) return;
            _finished = true;

            _keys?.Dispose();
            // Closing panes raises Closed, which calls Finish again; the flag set above makes that
            // call return.
            foreach (var pane in _panes) pane.Close();
            _done.TrySetResult(result);
        }

        private static NativeMethods.RECT Normalize(NativeMethods.POINT a, NativeMethods.POINT b)
        {
            int left = Math.Min(a.X, b.X);
            int top = Math.Min(a.Y, b.Y);
            int right = Math.Max(a.X, b.X);
            int bottom = Math.Max(a.Y, b.Y);
            return new NativeMethods.RECT { Left = left, Top = top, Right = right, Bottom = bottom };
        }

        private static readonly (int W, int H)[] Aspects = { (1, 1), (4, 3), (3, 2), (16, 10), (16, 9) };
    }

    /// <summary>The overlay window for one monitor.</summary>
    private sealed class Pane : Window
    {
        private readonly MonitorSlice _monitor;
        private readonly Canvas _canvas;
        private readonly Rectangle _selOuter;   // dark line so shape holds on both faces
        private readonly Rectangle _selInner;   // white line
        private readonly TextBlock _hint;
        private readonly TextBlock _sizeLabel;

        public bool ShowHint { get; }
        public Action<NativeMethods.POINT>? OnDown { get; init; }
        public Action? OnMove { get; init; }
        public Action? OnUp { get; init; }
        public Action? OnCancel { get; init; }

        public Pane(MonitorSlice monitor, BitmapSource? slice, bool showHint)
        {
            _monitor = monitor;
            ShowHint = showHint;
            MonitorLayout.ConfigureOverlay(this, monitor);
            Cursor = System.Windows.Input.Cursors.Cross;

            _canvas = new Canvas { Background = System.Windows.Media.Brushes.Transparent };
            Content = _canvas;

            // This monitor's slice of the frozen desktop, stretched to fill the window.
            if (slice is not null)
            {
                var img = new System.Windows.Controls.Image
                {
                    Source = slice,
                    Stretch = System.Windows.Media.Stretch.Fill,
                    IsHitTestVisible = false,
                };
                _canvas.Children.Add(img);
                // WPF coordinates are DIPs, so match the window face in those rather than physical pixels.
                SizeChanged += (_, _) => { img.Width = ActualWidth; img.Height = ActualHeight; };
            }

            _selOuter = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromArgb(0xEE, 0x18, 0x18, 0x1C)),
                StrokeThickness = 3,
                Fill = System.Windows.Media.Brushes.Transparent,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
            };
            _canvas.Children.Add(_selOuter);

            _selInner = new Rectangle
            {
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.25,
                Fill = System.Windows.Media.Brushes.Transparent,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
            };
            _canvas.Children.Add(_selInner);

            _sizeLabel = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(0xDD, 0x18, 0x18, 0x1C)),
                FontSize = 12,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                Padding = new Thickness(7, 3, 7, 3),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
            };
            _canvas.Children.Add(_sizeLabel);

            // Instructions, shown on the pane under the cursor until a drag begins.
            _hint = new TextBlock
            {
                Text = Loc.T("overlay.regionHint"),
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(0xAA, 0x18, 0x18, 0x1C)),
                Padding = new Thickness(10, 6, 10, 6),
                FontSize = 13,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                IsHitTestVisible = false,
                Visibility = showHint ? Visibility.Visible : Visibility.Collapsed,
            };
            Canvas.SetLeft(_hint, 24);
            Canvas.SetTop(_hint, 24);
            _canvas.Children.Add(_hint);

            // Everything is read off the cursor in physical pixels rather than off
            // event arguments: the arguments arrive in WPF's DIP space, and a DIP
            // cannot say which 150% monitor the point was on.
            MouseLeftButtonDown += (_, e) =>
            {
                NativeMethods.GetCursorPos(out var p);
                // Capture keeps move and up events arriving here while the cursor crosses onto
                // another monitor's pane.
                CaptureMouse();
                OnDown?.Invoke(p);
                // Marked handled so the window does not handle the press itself as well.
                e.Handled = true;
            };
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += (_, _) =>
            {
                if (IsMouseCaptured) ReleaseMouseCapture();
                OnUp?.Invoke();
            };
            MouseRightButtonDown += (_, e) =>
            {
                if (IsMouseCaptured) ReleaseMouseCapture();
                OnCancel?.Invoke();
                e.Handled = true;
            };
            KeyDown += OnKey;
        }

        public void HideHint() => _hint.Visibility = Visibility.Collapsed;

        public void Update(NativeMethods.RECT phys, string? ratio)
        {
            var dip = MonitorLayout.ToLocal(this, _monitor, phys);
            _selOuter.Visibility = Visibility.Visible;
            _selInner.Visibility = Visibility.Visible;

            Place(_selOuter, dip);
            // The inner white line sits 1.5 DIP inside the dark 3-DIP outline, centred on it;
            // sizes clamp at 0 for tiny selections.
            Place(_selInner, new Rect(dip.X + 1.5, dip.Y + 1.5,
                Math.Max(0, dip.Width - 3), Math.Max(0, dip.Height - 3)));

            // EvenOdd lets one geometry carry the hole.
            var screen = new Rect(0, 0, ActualWidth > 0 ? ActualWidth : Width,
                                        ActualHeight > 0 ? ActualHeight : Height);
            var group = new GeometryGroup { FillRule = System.Windows.Media.FillRule.EvenOdd };
            group.Children.Add(new RectangleGeometry(screen));
            group.Children.Add(new RectangleGeometry(dip));
            // A new brush is made on every update; the dimmed area is the whole screen minus the
            // selection.
            _canvas.Background = new DrawingBrush
            {
                Drawing = new GeometryDrawing(new SolidColorBrush(Color.FromArgb(0x88, 0x10, 0x10, 0x14)), null, group),
            };

            // Only on the monitor the cursor is over — otherwise every pane would
            // print its own "400 × 300" and the line would appear three times.
            NativeMethods.GetCursorPos(out var cur);
            bool here = _monitor.Contains(cur.X, cur.Y);
            _sizeLabel.Visibility = here ? Visibility.Visible : Visibility.Collapsed;
            if (!here) return;

            _sizeLabel.Text = ratio is null
                ? $"{phys.Width} × {phys.Height}"
                : $"{phys.Width} × {phys.Height}   {ratio}";

            // Rough label widths in DIP, used only to keep the label from running off the right
            // edge.
            int labelW = ratio is null ? 96 : 168;
            double x = Math.Clamp(dip.X, 4, Math.Max(4, screen.Width - labelW));
            double y = dip.Y - 24;
            // With no room above the selection the label goes just below it.
            if (y < 4) y = dip.Y + dip.Height + 6;

            Canvas.SetLeft(_sizeLabel, x);
            Canvas.SetTop(_sizeLabel, y);
        }

        private void OnMouseMove(object? sender, System.Windows.Input.MouseEventArgs e) => OnMove?.Invoke();

        private void OnKey(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only active when this window has keyboard focus; OverlayKeys covers Esc when it does
            // not.
            if (e.Key == Key.Escape) OnCancel?.Invoke();
        }

        private static void Place(Rectangle r, Rect dip)
        {
            Canvas.SetLeft(r, dip.X);
            Canvas.SetTop(r, dip.Y);
            r.Width = Math.Max(0, dip.Width);
            r.Height = Math.Max(0, dip.Height);
        }
    }
}
