/*
 * Collects a freehand closed lasso as a list of physical screen points that may span several
 * monitors. PickAsync builds a Session, which opens one Pane window per monitor. Each pane shows
 * that monitor's part of the optional frozen image under a dim layer. Panes only forward
 * button-down, move, button-up and cancel events. The session reads the real cursor position
 * itself, keeps one shared point list and copies each point into every pane's stroke. The task
 * yields the closed point list, or null on Escape, right-click, a pane closing, a too-short stroke
 * or no monitors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using EvroRa.Services;
using Galrarel.Shared.Services;
using NativePt = EvroRa.Services.NativeMethods.POINT;

namespace EvroRa.Overlay;

/// <summary>
/// Click-and-drag lasso. Each monitor gets a full-size pane that receives
/// mouse input and paints the shared path, so the lasso may cross monitor
/// edges into the adjacent pane.
/// </summary>
public static class FreeformSelectWindow
{
    public static Task<List<NativePt>?> PickAsync(BitmapSource? freeze)
    {
        var session = new Session(freeze);
        return session.Run();
    }

    /// <summary>
    /// Holds the shared state for one pick. _drawing is true between button-down and button-up.
    /// _finished latches once so the result is set a single time.
    /// </summary>
    private sealed class Session
    {
        private readonly List<Pane> _panes = [];
        private readonly List<NativePt> _points = [];
        private readonly TaskCompletionSource<List<NativePt>?> _done = new();
        private OverlayKeys? _keys;
        private bool _drawing;
        private bool _finished;

        public Session(BitmapSource? freeze)
        {
            var cursorMonitor = MonitorLayout.AtCursor();
            foreach (var monitor in MonitorLayout.All())
            {
                var slice = MonitorLayout.Slice(freeze, monitor);
                // Only the pane on the cursor's monitor shows the hint, and Run activates that
                // pane first.
                var pane = new Pane(monitor, slice, IsSameMonitor(monitor, cursorMonitor))
                {
                    OnDown = Begin,
                    OnMove = AddPoint,
                    OnUp = FinishDraw,
                    OnCancel = () => Finish(null)
                };
                // A pane closed from outside cancels the whole pick. When Finish itself closes the
                // panes, this handler calls Finish again but returns at once because _finished is
                // already set.
                pane.Closed += (_, _) => Finish(null);
                _panes.Add(pane);
            }
        }

        /// <summary>
        /// Monitors are treated as the same when their top-left origins match. Size is not
        /// compared.
        /// </summary>
        private static bool IsSameMonitor(MonitorSlice a, MonitorSlice b)
            => a.Left == b.Left && a.Top == b.Top;

        public Task<List<NativePt>?> Run()
        {
            // With no monitors, the pick returns null at once and no window is shown.
            if (_panes.Count == 0)
            {
                _done.TrySetResult(null);
                return _done.Task;
            }

            foreach (var pane in _panes)
                pane.Show();

            // This falls back to the first pane when no pane is on the cursor's monitor.
            var first = _panes.FirstOrDefault(p => p.ShowHint) ?? _panes[0];
            first.Activate();
            _keys = new OverlayKeys(onEscape: () => Finish(null));
            return _done.Task;
        }

        /// <summary>
        /// Pressing again after a stroke starts over. It clears the old points and every pane's
        /// stroke, which also hides the hint, then records the press position as the first point.
        /// </summary>
        private void Begin()
        {
            if (_finished) return;
            _drawing = true;
            _points.Clear();
            foreach (var p in _panes)
                p.ClearStroke();
            AddPoint();
        }

        private void AddPoint()
        {
            if (!_drawing) return;
            // The OS cursor position is used instead of the event's window-relative position, so
            // points from every pane share one screen coordinate space.
            NativeMethods.GetCursorPos(out var cursor);
            if (_points.Count > 0)
            {
                var last = _points[^1];
                // A point is dropped when it is under 2 px from the last kept point on both axes.
                // From (100,100), the point (101,99) is skipped, but (102,100) is kept because dx
                // is 2.
                if (Math.Abs(last.X - cursor.X) < 2 && Math.Abs(last.Y - cursor.Y) < 2)
                    return;
            }
            _points.Add(cursor);
            // Paint in every pane; off-monitor parts are clipped by overflow.
            foreach (var pane in _panes)
                pane.AddLocal(cursor);
        }

        private void FinishDraw()
        {
            if (_finished || !_drawing) return;
            _drawing = false;
            // Fewer than 8 kept points counts as a click or a tiny scribble, so the pick is
            // cancelled with null.
            if (_points.Count < 8)
            {
                Finish(null);
                return;
            }
            // Repeating the first point closes the polygon, so 10 sampled points return 11. ToList
            // hands back a separate list from _points.
            _points.Add(_points[0]);
            Finish(_points.ToList());
        }

        /// <summary>
        /// Disposes the key handler and closes all panes before completing the task. The panes'
        /// Closed handlers re-enter this method harmlessly.
        /// </summary>
        private void Finish(List<NativePt>? result)
        {
            if (_finished) return;
            _finished = true;
            _keys?.Dispose();
            foreach (var pane in _panes)
                pane.Close();
            _done.TrySetResult(result);
        }
    }

    /// <summary>
    /// One full-monitor overlay window. Its canvas stacks the image, the dim rectangle, a dark
    /// under-stroke, a white stroke and the hint, in that order.
    /// </summary>
    private sealed class Pane : Window
    {
        private readonly MonitorSlice _monitor;
        private readonly Polyline _strokeUnder;
        private readonly Polyline _stroke;
        private readonly TextBlock _hint;
        private readonly Rectangle _dim;

        public bool ShowHint { get; }
        public Action? OnDown { get; init; }
        public Action? OnMove { get; init; }
        public Action? OnUp { get; init; }
        public Action? OnCancel { get; init; }

        public Pane(MonitorSlice monitor, BitmapSource? slice, bool showHint)
        {
            _monitor = monitor;
            ShowHint = showHint;
            MonitorLayout.ConfigureOverlay(this, monitor);
            Cursor = Cursors.Cross;

            var canvas = new Canvas();
            Content = canvas;

            if (slice != null)
            {
                var img = new Image { Source = slice, Stretch = Stretch.Fill, IsHitTestVisible = false };
                canvas.Children.Add(img);
                // A Canvas does not stretch its children, so the image and the dim layer are sized
                // to the window by hand whenever it resizes.
                SizeChanged += (_, _) =>
                {
                    img.Width = ActualWidth;
                    img.Height = ActualHeight;
                };
            }

            _dim = new Rectangle
            {
                Fill = new SolidColorBrush(Color.FromArgb(0x66, 0x10, 0x10, 0x14)),
                IsHitTestVisible = false
            };
            canvas.Children.Add(_dim);
            SizeChanged += (_, _) =>
            {
                _dim.Width = ActualWidth;
                _dim.Height = ActualHeight;
            };

            // A wider dark line under the thinner white one keeps the path visible on both light
            // and dark backgrounds. The upper line's translucent fill shades the enclosed area.
            _strokeUnder = new Polyline
            {
                Stroke = new SolidColorBrush(Color.FromArgb(0xEE, 0x18, 0x18, 0x1C)),
                StrokeThickness = 4.5,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                IsHitTestVisible = false
            };
            _stroke = new Polyline
            {
                Stroke = Brushes.White,
                StrokeThickness = 2.5,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                IsHitTestVisible = false
            };
            canvas.Children.Add(_strokeUnder);
            canvas.Children.Add(_stroke);

            _hint = new TextBlock
            {
                Text = Loc.T("overlay.freeformHint"),
                Foreground = Brushes.White,
                FontSize = 14,
                FontFamily = new FontFamily("Segoe UI"),
                Opacity = 0.9,
                IsHitTestVisible = false,
                Visibility = showHint ? Visibility.Visible : Visibility.Collapsed
            };
            Canvas.SetLeft(_hint, 24);
            Canvas.SetTop(_hint, 24);
            canvas.Children.Add(_hint);

            MouseLeftButtonDown += (_, e) =>
            {
                // Capturing the mouse keeps moves and button-up coming to this pane even after the
                // pointer crosses into another monitor.
                CaptureMouse();
                OnDown?.Invoke();
                e.Handled = true;
            };
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += (_, _) =>
            {
                if (IsMouseCaptured) ReleaseMouseCapture();
                OnUp?.Invoke();
            };
            // A right-click cancels the pick at any time, even during a drag.
            MouseRightButtonDown += (_, e) =>
            {
                if (IsMouseCaptured) ReleaseMouseCapture();
                OnCancel?.Invoke();
                e.Handled = true;
            };
            KeyDown += OnKey;
        }

        public void ClearStroke()
        {
            _hint.Visibility = Visibility.Collapsed;
            _stroke.Points.Clear();
            _strokeUnder.Points.Clear();
        }

        public void AddLocal(NativePt physical)
        {
            // The point is converted from physical screen coordinates into this pane's local
            // coordinates before it is added to both lines.
            var local = MonitorLayout.ToLocal(this, _monitor, physical);
            _strokeUnder.Points.Add(local);
            _stroke.Points.Add(local);
        }

        private void OnMouseMove(object sender, MouseEventArgs e) => OnMove?.Invoke();

        /// <summary>
        /// Escape in the focused pane cancels alongside the session's own Escape handler. Finish's
        /// guard makes a double cancel harmless.
        /// </summary>
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                OnCancel?.Invoke();
        }
    }
}
