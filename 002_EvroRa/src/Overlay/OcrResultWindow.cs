/*
 * Shows OCR results over a captured screen region as dim panes on every monitor, a borderless host
 * window that draws the captured bitmap at the capture's physical rectangle with a selectable text
 * layer, and a floating toolbar. ShowAsync converts the SkiaSharp bitmap to a frozen WPF image,
 * builds the session on the UI dispatcher and returns a task that completes when the session
 * closes. A close request from any dim pane, the host or the toolbar tears all the windows down
 * together. TextModel turns OCR words into indexed glyphs grouped into lines in canvas units. Host
 * tracks an anchor and a focus glyph index from mouse and keyboard gestures, asks TextModel for
 * highlight rectangles and selected text, and writes the text to the clipboard, formatted
 * according to the toolbar's line-break checkbox.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Galrarel.Shared.Ocr;
using Galrarel.Shared.Services;
using EvroRa.Services;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBlock = System.Windows.Controls.TextBlock;

namespace EvroRa.Overlay;

public static class OcrResultWindow
{
    /// <summary>
    /// Returns at once, and the task completes when the session raises Closed. The windows are
    /// built inside Dispatcher.Invoke, so they are created on the UI thread even when this is
    /// called from another thread.
    /// </summary>
    public static Task ShowAsync(SKBitmap bitmap, OcrPage result, NativeMethods.RECT physicalRect)
    {
        var tcs = new TaskCompletionSource();
        // The conversion runs on the calling thread before the dispatcher call, so the image has
        // to be frozen before the UI thread can use it.
        BitmapSource bsrc = ToBitmapSource(bitmap);
        Application.Current.Dispatcher.Invoke(() =>
        {
            var sess = new Session(bsrc, bitmap.Width, bitmap.Height, result, physicalRect);
            // TrySetResult is used so that a second completion attempt cannot throw, although
            // Session already raises Closed only once.
            sess.Closed += () => tcs.TrySetResult();
            sess.Show();
        });
        return tcs.Task;
    }

    /// <summary>
    /// Copies the Skia pixel buffer into a managed array in one block and wraps it as a 96-DPI
    /// Bgra32 BitmapSource with the same row stride, so the result holds its own copy of the
    /// pixels.
    /// </summary>
    private static BitmapSource ToBitmapSource(SKBitmap bmp)
    {
        SKImageInfo info = bmp.Info;
        int stride = info.RowBytes;
        var data = new byte[bmp.ByteCount];
        Marshal.Copy(bmp.GetPixels(), data, 0, data.Length);
        BitmapSource src = BitmapSource.Create(info.Width, info.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, data, stride);
        // Freezing makes the image read-only and usable from threads other than the one that
        // created it, which is needed because it is handed into the dispatcher call.
        src.Freeze();
        return src;
    }

    // One short-lived unit: dim panes + host + toolbar. Closing any element (Escape via
    // Toolbar, backdrop click via DimPane) tears the whole session down.
    private sealed class Session
    {
        /// <summary>
        /// Raised once, after every window has been asked to close.
        /// </summary>
        public event Action? Closed;

        /// <summary>
        /// One pane per monitor that MonitorLayout reports.
        /// </summary>
        private readonly List<DimPane> _dims = new();
        private readonly Host _host;
        private readonly Toolbar _toolbar;
        /// <summary>
        /// Set on the first Close, so later requests coming from the other windows do nothing.
        /// </summary>
        private bool _closed;

        public Session(BitmapSource image, int pixelW, int pixelH, OcrPage result, NativeMethods.RECT phys)
        {
            // Every pane, the host and the toolbar route their close requests to the same Close
            // method.
            foreach (MonitorSlice m in MonitorLayout.All())
            {
                var d = new DimPane(m);
                d.ClickClose += Close;
                _dims.Add(d);
            }

            _host    = new Host(image, pixelW, pixelH, result, phys);
            _host.RequestClose += Close;

            // The toolbar gets the host so that its buttons and shortcuts act on the host's
            // selection and clipboard methods.
            _toolbar = new Toolbar(phys, _host);
            _toolbar.RequestClose += Close;
        }

        public void Show()
        {
            foreach (DimPane d in _dims) d.Show();
            _host.Show();
            _toolbar.Show();
            // The host is activated last so it ends up with keyboard focus, and its Escape and
            // Ctrl+A/Ctrl+C handling works without a click first.
            _host.Activate();
        }

        private void Close()
        {
            if (_closed) return;
            _closed = true;
            // Each window is closed inside its own try, so a failure on one neither leaves the
            // others open nor stops Closed from firing.
            foreach (DimPane d in _dims) { try { d.Close(); } catch { } }
            try { _toolbar.Close(); } catch { }
            try { _host.Close(); } catch { }
            Closed?.Invoke();
        }
    }

    // Translucent themed wash over one monitor; a click or Escape closes the session.
    private sealed class DimPane : Window
    {
        public event Action? ClickClose;

        public DimPane(MonitorSlice monitor)
        {
            MonitorLayout.ConfigureOverlay(this, monitor);
            Background = OverlayChrome.Brush(OverlayChrome.DimOverlay);
            Focusable = false;

            // Handling the preview event stops the press from going any further in the pane once
            // the session is told to close.
            PreviewMouseLeftButtonDown += (_, e) =>
            {
                ClickClose?.Invoke();
                e.Handled = true;
            };
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Escape) return;
                ClickClose?.Invoke();
                e.Handled = true;
            };
        }
    }

    // Floating themed bar: per-result actions + Dismiss. Borderless, and a separate
    // window from the host.
    private sealed class Toolbar : Window
    {
        public event Action? RequestClose;

        public Toolbar(NativeMethods.RECT phys, Host host)
        {
            Title = Loc.T("ocr.title");
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Focusable = true;

            var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            Content = Chrome(bar);

            bar.Children.Add(ThemedButton(Loc.T("ocr.copyAll"), () => host.CopyAll()));

            // The initial state comes from settings, and each toggle writes the setting and saves
            // it right away.
            CheckBox autoCopy = ThemedCheck(Loc.T("ocr.autoCopy"), App.Settings.OcrAutoCopy, v =>
            {
                App.Settings.OcrAutoCopy = v;
                App.Settings.Save();
            });
            bar.Children.Add(autoCopy);

            CheckBox strip = ThemedCheck(Loc.T("ocr.stripBreaks"), App.Settings.OcrRemoveLineBreaks, v =>
            {
                App.Settings.OcrRemoveLineBreaks = v;
                App.Settings.Save();
            });
            bar.Children.Add(strip);
            // The host reads the checkbox at the moment of each copy rather than a stored bool, so
            // a toggle affects the next copy without any rewiring.
            host.StripBreaks = () => strip.IsChecked == true;

            bar.Children.Add(ThemedButton(Loc.T("bar.dismiss"), () => RequestClose?.Invoke()));

            // Mirrors the host's shortcuts so they still work when the toolbar has keyboard focus,
            // for example after one of its buttons has been clicked.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    RequestClose?.Invoke();
                    e.Handled = true;
                }
                else if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    host.SelectAll();
                    e.Handled = true;
                }
                else if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    host.CopySelection();
                    e.Handled = true;
                }
            };

            MonitorLayout.PlaceNearPhysical(this, phys, 8);
        }

        /// <summary>
        /// Shared panel look for the bar; the shadow is stronger on the dark theme.
        /// </summary>
        private static Border Chrome(UIElement child) => new()
        {
            Background      = OverlayChrome.Brush(OverlayChrome.PanelBg),
            BorderBrush     = OverlayChrome.Brush(OverlayChrome.PanelBorder),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(10, 6, 10, 6),
            Child           = child,
            Effect          = new DropShadowEffect
            {
                BlurRadius  = 12,
                ShadowDepth = 2,
                Opacity     = OverlayChrome.Dark ? 0.35 : 0.18
            }
        };

        /// <summary>
        /// Style is cleared and the flat template applied so the default button chrome and its
        /// built-in hover look do not show; hover is instead done by Paint swapping the background
        /// brush on enter and leave.
        /// </summary>
        private static Button ThemedButton(string label, Action click)
        {
            var btn = new Button
            {
                Content         = label,
                Style           = null,
                Margin          = new Thickness(0, 0, 8, 0),
                Padding         = new Thickness(12, 5, 12, 5),
                FontSize        = 12.5,
                Cursor          = Cursors.Hand,
                BorderThickness = new Thickness(0),
                BorderBrush     = Brushes.Transparent,
                Template        = FlatTemplate(),
            };
            void Paint(bool hot)
            {
                btn.Background = OverlayChrome.Brush(hot ? OverlayChrome.ButtonHover : OverlayChrome.ButtonBg);
                btn.Foreground = OverlayChrome.Brush(OverlayChrome.Fg);
            }
            Paint(false);
            btn.MouseEnter += (_, _) => Paint(true);
            btn.MouseLeave += (_, _) => Paint(false);
            btn.Click += (_, _) => click();
            return btn;
        }

        /// <summary>
        /// The initial IsChecked is set before Checked and Unchecked are hooked, so building the
        /// box never calls changed or saves settings.
        /// </summary>
        private static CheckBox ThemedCheck(string label, bool on, Action<bool> changed)
        {
            var cb = new CheckBox
            {
                Content           = label,
                IsChecked         = on,
                Margin            = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground        = OverlayChrome.Brush(OverlayChrome.Fg),
                FontSize          = 12.5,
                Cursor            = Cursors.Hand
            };
            cb.Checked   += (_, _) => changed(true);
            cb.Unchecked += (_, _) => changed(false);
            return cb;
        }

        /// <summary>
        /// Builds a rounded border around centred content. Background, padding and foreground are
        /// bound to the templated button, so the brushes that ThemedButton's Paint sets, and its
        /// Padding, show through the template.
        /// </summary>
        private static ControlTemplate FlatTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(SnapsToDevicePixelsProperty, true);
            border.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background")
                { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.SetBinding(Border.PaddingProperty,
                new System.Windows.Data.Binding("Padding")
                { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            presenter.SetBinding(System.Windows.Documents.TextElement.ForegroundProperty,
                new System.Windows.Data.Binding("Foreground")
                { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            border.AppendChild(presenter);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }
    }

    // Overlays the captured image with a selectable text layer. Lines = rows of glyphs
    // (clustered by vertical centre), ordered by X, each glyph keeping its own rect scaled
    // from pixel space to DIPs. Selection is a linear run of glyphs across lines; copy joins
    // words with the OCR service's joiner and breaks clipboard text at line boundaries.
    // Direction-agnostic: drag either way from the first-clicked anchor.
    private sealed class Host : Window
    {
        /// <summary>
        /// Minimum pointer travel, in canvas units, before a press becomes a drag; it is compared
        /// squared, so 8 means a squared distance of 64.
        /// </summary>
        private const double DragThreshold = 8;

        /// <summary>
        /// Icon font for the menu glyphs, with a fallback family listed second.
        /// </summary>
        private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

        private readonly TextModel _text;
        private readonly Canvas _canvas;
        private readonly Canvas _selLayer;
        /// <summary>
        /// One brush shared by every selection band rectangle.
        /// </summary>
        private readonly Brush _selFill = OverlayChrome.Brush(OverlayChrome.SelectionFill);
        private bool _dragging;
        /// <summary>
        /// _pendingDrag means pressed but not yet moved past DragThreshold, and _dragging means
        /// moved past it.
        /// </summary>
        private bool _pendingDrag;
        private Point _downPoint;
        /// <summary>
        /// Glyph indices into _text, where -1 means none; either end may be the larger one, because
        /// TextModel orders them itself.
        /// </summary>
        private int _anchor = -1;
        private int _focus = -1;
        /// <summary>
        /// The open context menu, or null when no menu is showing.
        /// </summary>
        private Popup? _menu;

        public event Action? RequestClose;
        // Strip soft line breaks on copy. Wired by the toolbar to its checkbox state.
        public Func<bool> StripBreaks { get; set; } = () => false;

        public Host(BitmapSource image, int pixelW, int pixelH, OcrPage result, NativeMethods.RECT phys)
        {
            Title     = Loc.T("ocr.title");
            Focusable = true;
            Cursor    = Cursors.IBeam;
            // Width and height are floored at 1 physical pixel so that a zero-sized capture still
            // produces a window.
            MonitorLayout.PinPhysical(this, phys.Left, phys.Top, Math.Max(1, phys.Width), Math.Max(1, phys.Height));

            // Maps OCR pixel coordinates to canvas units using the Width and Height that
            // PinPhysical leaves on the window. For example, Width 200 over a 300-pixel bitmap
            // gives sx ≈ 0.667, so a word at X 150 lands at 100. A zero pixel size falls back to a
            // scale of 1.
            double sx = pixelW > 0 ? Width / pixelW : 1;
            double sy = pixelH > 0 ? Height / pixelH : 1;
            _text = TextModel.Build(result, sx, sy);

            // A Transparent background, unlike a null one, keeps the whole canvas hit-testable, so
            // presses on empty parts of the image still reach OnDown.
            _canvas = new Canvas
            {
                Background  = Brushes.Transparent,
                Width       = Width,
                Height      = Height,
                ClipToBounds = true,
                Cursor      = Cursors.IBeam
            };
            Content = _canvas;

            // The image goes first and the selection layer above it; neither takes part in hit
            // testing, so every mouse event lands on the canvas itself.
            _canvas.Children.Add(new Image
            {
                Source          = image,
                Stretch         = System.Windows.Media.Stretch.Fill,
                Width           = Width,
                Height          = Height,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false
            });
            _selLayer = new Canvas { Width = Width, Height = Height, IsHitTestVisible = false };
            _canvas.Children.Add(_selLayer);

            _canvas.PreviewMouseLeftButtonDown += OnDown;
            _canvas.MouseMove += OnMove;
            _canvas.MouseLeftButtonUp += OnUp;
            _canvas.MouseRightButtonUp += OnContextMenu;
            // If capture is taken away mid-gesture, the drag state is reset so the next move does
            // not carry on the old gesture.
            LostMouseCapture += (_, _) => EndDrag();
            PreviewKeyDown += OnKey;
        }

        /// <summary>
        /// Copies the OCR service's full page text rather than the joined glyphs, so Copy all does
        /// not depend on the line clustering in TextModel.
        /// </summary>
        public void CopyAll() => AnnounceCopy(SetClipboard(_text.FullText));

        // Cursor-anchored feedback; a failed copy has already shown its warning.
        private static void AnnounceCopy(CopyOutcome outcome)
        {
            if (outcome == CopyOutcome.Failed) return;
            // The notice is placed at the pointer, in screen coordinates.
            NativeMethods.GetCursorPos(out NativeMethods.POINT pt);
            BriefNotice.ShowAsync(Loc.T(outcome == CopyOutcome.Empty ? "ocr.empty" : "ocr.copied"), pt.X, pt.Y);
        }

        public void SelectAll()
        {
            // With no glyphs, the current selection is left as it is.
            if (_text.Count == 0) return;
            _anchor = 0;
            _focus  = _text.Count - 1;
            Paint();
        }

        public void CopySelection()
        {
            // An empty result means there is no selection, and the clipboard is not touched.
            string selected = _text.SelectedText(_anchor, _focus);
            if (string.IsNullOrEmpty(selected)) return;
            // Intentionally best-effort without AnnounceCopy: Ctrl+C inside a TextBox is the
            // same silent pattern, and an extra nag on every shortcut copy is noise.
            _ = SetClipboard(selected);
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // An open context menu takes the first Escape; only when no menu is open does
                // Escape close the session.
                if (_menu?.IsOpen == true) CloseMenu(); else RequestClose?.Invoke();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                SelectAll();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                CopySelection();
                e.Handled = true;
            }
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            // Any open context menu is closed before the press is handled.
            CloseMenu();
            Point p = e.GetPosition(_canvas);
            _downPoint = p;
            int hit = _text.HitTest(p);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            if (hit >= 0)
            {
                // Shift extends the selection from the existing anchor; without Shift, or with no
                // anchor, the press starts a new one-glyph selection.
                if (shift && _anchor >= 0) _focus = hit;
                else { _anchor = hit; _focus = hit; }
                // The drag stays pending until the pointer passes DragThreshold, so a plain click
                // selects just the glyph that was hit.
                _pendingDrag = true;
                _dragging = false;
                Paint();
                // Capture keeps the moves and the release coming to the canvas even after the
                // pointer leaves it.
                _canvas.CaptureMouse();
            }
            else
            {
                // Empty-space press without Shift clears the selection.
                if (!shift)
                {
                    _anchor = -1;
                    _focus  = -1;
                    Paint();
                }
                _pendingDrag = true; // arm drag: empty-space press + drag still creates a selection
                _dragging = false;
                _canvas.CaptureMouse();
            }
            e.Handled = true;
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            // A move with the button already up means the release was missed, so the gesture ends
            // here.
            if (e.LeftButton != MouseButtonState.Pressed) { EndDrag(); return; }
            Point p = e.GetPosition(_canvas);

            if (_pendingDrag)
            {
                // Squared-distance gate before a press turns into a drag.
                double ddx = p.X - _downPoint.X, ddy = p.Y - _downPoint.Y;
                // For example, a move of 5,5 gives 50 < 64 and the press stays pending, while 6,6
                // gives 72 and starts the drag.
                if (ddx * ddx + ddy * ddy < DragThreshold * DragThreshold) return;
                _pendingDrag = false;
                _dragging = true;

                // A drag begun in empty space takes its anchor from the glyph nearest the press
                // point; CaretAt fails only when there are no glyphs at all.
                if (_anchor < 0)
                {
                    _anchor = _text.CaretAt(_downPoint);
                    if (_anchor < 0) { EndDrag(); return; }
                }
            }
            if (!_dragging || _anchor < 0) return;

            // Sticky-row caret math: preferLineOf keeps a slightly off-baseline drag on the
            // same line; distant rows still snap to their own line via CaretAt.
            int caret = _text.CaretAt(p, _anchor);
            // -1 comes back only when the model has no glyphs.
            if (caret < 0) return;
            _focus = caret;
            Paint();
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            EndDrag();
            e.Handled = true;
        }

        /// <summary>
        /// Called on release, on a missed release and on lost capture. Releasing capture here
        /// raises LostMouseCapture, which calls this method again, and the IsMouseCaptured check
        /// makes that second call do nothing.
        /// </summary>
        private void EndDrag()
        {
            _dragging = false;
            _pendingDrag = false;
            if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        }

        private void OnContextMenu(object sender, MouseButtonEventArgs e)
        {
            ShowMenu();
            e.Handled = true;
        }

        private void ShowMenu()
        {
            CloseMenu();
            // Copy is enabled only when there is a valid selection, while Select all is always
            // offered.
            bool hasSel = _text.HasSelection(_anchor, _focus);

            var rows = new StackPanel { Margin = new Thickness(4) };
            // Each row closes the menu before it acts.
            rows.Children.Add(MenuRow("\uE8C8", Loc.T("ocr.copy"), hasSel,
                () => { CloseMenu(); CopySelection(); }));
            rows.Children.Add(MenuRow("\uE8B3", Loc.T("ocr.selectAll"), true,
                () => { CloseMenu(); SelectAll(); }));

            var chrome = new Border
            {
                Background      = OverlayChrome.Brush(OverlayChrome.PanelBg),
                BorderBrush     = OverlayChrome.Brush(OverlayChrome.PanelBorder),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Child           = rows,
                MinWidth        = 168,
                Effect = new DropShadowEffect
                {
                    BlurRadius  = 16,
                    ShadowDepth = 2,
                    Opacity     = OverlayChrome.Dark ? 0.45 : 0.22
                }
            };
            // The transparent, padded wrapper leaves room inside the popup for the drop shadow
            // around the panel.
            var outer = new Border
            {
                Background = Brushes.Transparent,
                Padding    = new Thickness(10),
                Child      = chrome
            };

            // Opens at the pointer. StaysOpen false makes an outside click close the menu, and the
            // Closed handler clears _menu so that CloseMenu and Escape treat it as gone.
            _menu = new Popup
            {
                AllowsTransparency = true,
                PlacementTarget    = _canvas,
                Placement          = PlacementMode.MousePoint,
                StaysOpen          = false,
                PopupAnimation     = PopupAnimation.Fade,
                Child              = outer
            };
            _menu.Closed += (_, _) => _menu = null;
            _menu.IsOpen = true;
        }

        private void CloseMenu()
        {
            if (_menu is null) return;
            _menu.IsOpen = false;
            _menu = null;
        }

        /// <summary>
        /// Disabled rows get muted, half-transparent content, no hit testing and no handlers, so
        /// they never react to the pointer.
        /// </summary>
        private static FrameworkElement MenuRow(string glyph, string label, bool enabled, Action click)
        {
            Brush fg = OverlayChrome.Brush(enabled ? OverlayChrome.Fg : OverlayChrome.FgMuted);
            var icon = new TextBlock
            {
                Text              = glyph,
                FontFamily        = IconFont,
                FontSize          = 16,
                Width             = 20,
                TextAlignment     = System.Windows.TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground        = fg,
                Opacity           = enabled ? 1 : 0.45,
                Margin            = new Thickness(0, 0, 10, 0)
            };
            var text = new TextBlock
            {
                Text              = label,
                FontSize          = 13,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground        = fg,
                Opacity           = enabled ? 1 : 0.45
            };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(icon);
            row.Children.Add(text);

            var host = new Border
            {
                Background   = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Padding      = new Thickness(10, 8, 14, 8),
                Cursor       = enabled ? Cursors.Hand : Cursors.Arrow,
                Child        = row,
                IsHitTestVisible = enabled
            };
            if (!enabled) return host;

            host.MouseEnter += (_, _) => host.Background = OverlayChrome.Brush(OverlayChrome.ButtonHover);
            host.MouseLeave += (_, _) => host.Background = Brushes.Transparent;
            // The row acts on button release, the same point at which the context menu itself is
            // opened.
            host.MouseLeftButtonUp += (_, e) => { click(); e.Handled = true; };
            return host;
        }

        /// <summary>
        /// Rebuilds the highlight from scratch on every selection change, with one rectangle per
        /// line band, each at least 1 unit in both dimensions.
        /// </summary>
        private void Paint()
        {
            _selLayer.Children.Clear();
            foreach (Rect b in _text.SelectionBands(_anchor, _focus))
            {
                var rect = new Rectangle
                {
                    Width           = Math.Max(1, b.Width),
                    Height          = Math.Max(1, b.Height),
                    Fill            = _selFill,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rect, b.X);
                Canvas.SetTop(rect, b.Y);
                _selLayer.Children.Add(rect);
            }
        }

        private CopyOutcome SetClipboard(string text)
        {
            // The strip flag is read again on each copy. Output that is only whitespace is
            // reported as Empty without touching the clipboard.
            bool strip = StripBreaks();
            string formatted = OcrText.FormatForClipboard(text, strip);
            if (string.IsNullOrWhiteSpace(formatted))
                return CopyOutcome.Empty;
            // Clipboard.SetText can throw when another process holds the clipboard; that case
            // becomes a warning and Failed.
            try { Clipboard.SetText(formatted); return CopyOutcome.Copied; }
            catch { AppMessage.Warning(this, Loc.T("ocr.copyFail"), Loc.T("app.name")); return CopyOutcome.Failed; }
        }

        /// <summary>
        /// Drives AnnounceCopy: Copied shows the copied notice, Empty shows the empty notice, and
        /// Failed shows nothing more.
        /// </summary>
        private enum CopyOutcome
        {
            Copied,
            Empty,
            Failed
        }
    }

    // Immutable pixel-of-text model built once per result, with hit-testing and
    // selected-text extraction. Host only owns the gesture state machine and drawing.
    private sealed class TextModel
    {
        /// <summary>
        /// Index equals the glyph's position in _glyphs, and Line equals the index of its line in
        /// _lineStarts, because the line counter advances only when a start is recorded.
        /// </summary>
        private readonly record struct Glyph(string Text, System.Windows.Rect Bounds, int Index, int Line);

        private readonly Glyph[] _glyphs;
        /// <summary>
        /// _lineStarts[l] is the first glyph of line l, in increasing order; line l ends where line
        /// l+1 starts, or at the end of the array. Build records a start only for a line that then
        /// receives at least one glyph.
        /// </summary>
        private readonly int[] _lineStarts;
        private readonly string _languageTag;
        /// <summary>
        /// The page text exactly as the OCR service produced it, used for Copy all.
        /// </summary>
        private readonly string _fullText;

        private TextModel(Glyph[] glyphs, int[] lineStarts, string languageTag, string fullText)
        {
            _glyphs = glyphs;
            _lineStarts = lineStarts;
            _languageTag = languageTag;
            _fullText = fullText;
        }

        public int Count => _glyphs.Length;
        public string FullText => _fullText;

        // Words are clustered into presentation lines by vertical centre (within 0.7x the
        // taller word's height). Space-joining languages keep one glyph per OCR word; other
        // scripts get one glyph per non-blank scalar, sliced evenly across the line's box.
        public static TextModel Build(OcrPage result, double sx, double sy)
        {
            // Whether words are sliced into scalars depends only on the page's language tag.
            bool sliceScalars = !OcrText.IsSpaceJoiningLanguage(result.LanguageTag);
            // Empty words are dropped first. Sorting by vertical centre and then by X lets the
            // clustering walk the words from top to bottom.
            List<OcrWord> ordered = result.Words
                .Where(w => !string.IsNullOrEmpty(w.Text))
                .OrderBy(w => w.Y + w.Height * 0.5)
                .ThenBy(w => w.X)
                .ToList();

            // Cluster into *presentation* lines (physical-line grouping of OCR rows).
            var clusters = new List<List<OcrWord>>();
            foreach (OcrWord w in ordered)
            {
                if (clusters.Count == 0) { clusters.Add(new List<OcrWord> { w }); continue; }
                List<OcrWord> cur = clusters[^1];
                OcrWord last = cur[^1];
                double cy = last.Y + last.Height * 0.5;
                double wy = w.Y + w.Height * 0.5;
                // Each word is compared with the last word added to the current cluster, not the
                // first, so a gently sloping line stays together. For example, a last centre of
                // 100 with height 20 and a word with centre 112 and height 18 gives 12 < 14, and
                // the word joins; at centre 115 it gives 15 ≥ 14 and starts a new line.
                if (Math.Abs(cy - wy) < Math.Max(last.Height, w.Height) * 0.7) cur.Add(w);
                else clusters.Add(new List<OcrWord> { w });
            }

            var glyphs = new List<Glyph>();
            var starts = new List<int>();
            int presentationLine = 0;
            for (int li = 0; li < clusters.Count; li++)
            {
                // Within a line, words are sorted again by X, because the centre sort can
                // interleave them.
                List<OcrWord> row = clusters[li]
                    .OrderBy(w => w.X)
                    .ToList();
                if (row.Count == 0) continue;

                // Line bounds in DIPs; per-scalar glyphs are sliced evenly across them.
                double bsx = row.Min(w => w.X) * sx;
                double bex = row.Max(w => w.X + w.Width) * sx;
                double bst = row.Min(w => w.Y) * sy;
                double bbt = row.Max(w => w.Y + w.Height) * sy;
                // The span and height are floored at 1 and are used only by the slicing branch
                // below.
                double bw = Math.Max(1, bex - bsx), bh = Math.Max(1, bbt - bst);

                // For space-joining languages, each word becomes one glyph with its own scaled
                // box.
                if (!sliceScalars)
                {
                    starts.Add(glyphs.Count);
                    foreach (OcrWord w in row)
                        glyphs.Add(new Glyph(
                            w.Text,
                            new Rect(w.X * sx, w.Y * sy, Math.Max(1, w.Width * sx), Math.Max(1, w.Height * sy)),
                            glyphs.Count,
                            presentationLine));
                    presentationLine++;
                    continue;
                }

                // Whitespace scalars are dropped, so a line made only of spaces adds no glyphs and
                // no line start.
                var glyphTexts = new List<string>();
                foreach (OcrWord w in row)
                    foreach (Rune rune in w.Text.EnumerateRunes())
                    {
                        string s = rune.ToString();
                        if (!string.IsNullOrWhiteSpace(s)) glyphTexts.Add(s);
                    }
                if (glyphTexts.Count == 0) continue;

                starts.Add(glyphs.Count);
                double glyphW = bw / glyphTexts.Count;
                for (int gi = 0; gi < glyphTexts.Count; gi++)
                    glyphs.Add(new Glyph(
                        glyphTexts[gi],
                        new Rect(bsx + gi * glyphW, bst, Math.Max(1, glyphW), bh),
                        glyphs.Count,
                        presentationLine));
                presentationLine++;
            }

            return new TextModel(
                glyphs.ToArray(),
                starts.ToArray(),
                result.LanguageTag,
                result.Text);
        }

        // Strict hit-test used only for press-in-text detection (the drag gate); within
        // the row's horizontal span, the slot is picked by floor-dividing.
        public int HitTest(Point p)
        {
            if (_glyphs.Length == 0) return -1;
            // Lines are checked in order, and the first one whose padded box holds the point wins.
            for (int l = 0; l < _lineStarts.Length; l++)
            {
                int start = _lineStarts[l];
                int end = l + 1 < _lineStarts.Length ? _lineStarts[l + 1] : _glyphs.Length;
                if (start >= end) continue;
                double left = _glyphs[start].Bounds.Left;
                double right = _glyphs[end - 1].Bounds.Right;
                double lineTop = _glyphs[start].Bounds.Top;
                double lineBottom = _glyphs[start].Bounds.Bottom;
                for (int i = start; i < end; i++)
                {
                    lineTop = Math.Min(lineTop, _glyphs[i].Bounds.Top);
                    lineBottom = Math.Max(lineBottom, _glyphs[i].Bounds.Bottom);
                }
                // The tolerance is 20% of the line height, at least 2, so a 20-tall line accepts 4
                // units above and below; X must fall within 2 units of the line's span.
                double nearTolerance = Math.Max(2, (lineBottom - lineTop) * 0.2);
                if (p.Y < lineTop - nearTolerance || p.Y > lineBottom + nearTolerance) continue;
                if (p.X < left - 2 || p.X > right + 2) continue;
                int count = end - start;
                double slotW = Math.Max(1, (right - left) / count);
                // Slots divide the span evenly rather than following each glyph's own box. A span
                // of 100 with 4 glyphs gives 25 per slot, and X at 60 past the left edge gives
                // slot 2. The clamp maps the 2-unit margins onto the end slots.
                return start + (int)Math.Clamp(Math.Floor((p.X - left) / slotW), 0, count - 1);
            }
            return -1;
        }

        // Glyph under a drag point: always a valid row (nearest-line fallback when off
        // every line). preferLineOf keeps the anchor's line while the point stays near it
        // (or near no line at all), so a drag that dips slightly off the line stays there.
        public int CaretAt(Point p, int preferLineOf = -1)
        {
            if (_glyphs.Length == 0) return -1;
            int line;
            if (preferLineOf >= 0 && preferLineOf < _glyphs.Length)
            {
                int anchorLine = _glyphs[preferLineOf].Line;
                // The anchor's line is kept when Y is inside its generous band or inside no line's
                // band at all; otherwise the line with the nearest midpoint is used.
                line = YInLine(p.Y, anchorLine) || !YInAnyLine(p.Y) ? anchorLine : NearestLine(p.Y);
            }
            else line = NearestLine(p.Y);

            int start = _lineStarts[line];
            int end = line + 1 < _lineStarts.Length ? _lineStarts[line + 1] : _glyphs.Length;
            if (start >= end)
                return preferLineOf >= 0 && preferLineOf < _glyphs.Length
                    ? preferLineOf
                    : Math.Clamp(start, 0, Math.Max(0, _glyphs.Length - 1));

            // X before the first glyph picks the first glyph, and X past the last picks the last.
            // Otherwise the first glyph whose right edge reaches X is chosen, so a gap between
            // words resolves to the glyph after the gap.
            if (p.X <= _glyphs[start].Bounds.Left) return start;
            if (p.X >= _glyphs[end - 1].Bounds.Right) return end - 1;
            for (int i = start; i < end; i++)
                if (p.X <= _glyphs[i].Bounds.Right) return i;
            return end - 1;
        }

        private bool YInLine(double y, int line)
        {
            // An out-of-range line index counts as not containing Y.
            if (line < 0 || line >= _lineStarts.Length) return false;
            int start = _lineStarts[line];
            int end = line + 1 < _lineStarts.Length ? _lineStarts[line + 1] : _glyphs.Length;
            double lineTop = double.MaxValue, lineBottom = double.MinValue;
            for (int i = start; i < end; i++)
            {
                lineTop = Math.Min(lineTop, _glyphs[i].Bounds.Top);
                lineBottom = Math.Max(lineBottom, _glyphs[i].Bounds.Bottom);
            }
            // Looser than HitTest: the tolerance is half the line height, at least 4, so a 20-tall
            // line accepts Y from 10 above its top down to 10 below its bottom.
            double nearTolerance = Math.Max(4, (lineBottom - lineTop) * 0.5);
            return y >= lineTop - nearTolerance && y <= lineBottom + nearTolerance;
        }

        private bool YInAnyLine(double y)
        {
            for (int line = 0; line < _lineStarts.Length; line++)
                if (YInLine(y, line)) return true;

            return false;
        }

        private int NearestLine(double y)
        {
            int best = 0;
            double bestDist = double.MaxValue;
            for (int line = 0; line < _lineStarts.Length; line++)
            {
                int start = _lineStarts[line];
                int end = line + 1 < _lineStarts.Length ? _lineStarts[line + 1] : _glyphs.Length;
                double lineTop = double.MaxValue, lineBottom = double.MinValue;
                for (int i = start; i < end; i++)
                {
                    lineTop = Math.Min(lineTop, _glyphs[i].Bounds.Top);
                    lineBottom = Math.Max(lineBottom, _glyphs[i].Bounds.Bottom);
                }
                // Distance is measured to the line's vertical midpoint. Strict < keeps the earlier
                // line on a tie, and with no lines the result is 0.
                double mid = (lineTop + lineBottom) * 0.5;
                double dist = Math.Abs(y - mid);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = line;
                }
            }
            return best;
        }

        /// <summary>
        /// Both ends must be valid glyph indices; equal ends mean a one-glyph selection.
        /// </summary>
        public bool HasSelection(int a, int b) =>
            a >= 0 && b >= 0 && a < Count && b < Count;

        // Glyphs form one run across lines. Lines are joined by line breaks; within a line
        // the parts go through the OCR service's joiner for the language.
        public string SelectedText(int anchor, int focus)
        {
            if (!HasSelection(anchor, focus)) return "";
            // Anchor and focus may come in either order, and the run is always the indices from
            // the lower one to the higher one.
            int lo = Math.Min(anchor, focus);
            int hi = Math.Max(anchor, focus);

            var sb = new StringBuilder();
            var lineParts = new List<string>();

            void FlushLine()
            {
                if (lineParts.Count == 0) return;
                // Line breaks go only between lines, never before the first line.
                if (sb.Length > 0) sb.Append(Environment.NewLine);
                sb.Append(OcrText.JoinWords(lineParts, _languageTag));
                lineParts.Clear();
            }

            int? current = null;
            for (int i = lo; i <= hi; i++)
            {
                Glyph g = _glyphs[i];
                // A change of Line flushes the gathered parts; because each line's glyphs are
                // contiguous, each line in the run is flushed exactly once.
                if (current is not null && g.Line != current.Value) FlushLine();
                lineParts.Add(g.Text);
                current = g.Line;
            }
            FlushLine();
            return sb.ToString();
        }

        // Marquee = glyph run clipped at line ends: per-line horizontal spans over the run.
        public IEnumerable<Rect> SelectionBands(int anchor, int focus)
        {
            if (!HasSelection(anchor, focus)) yield break;
            int lo = Math.Min(anchor, focus);
            int hi = Math.Max(anchor, focus);
            // Each line's glyphs are contiguous, so the inner loop gathers the selected part of
            // one line into a single union rectangle and the outer loop then jumps to the next
            // line; a run spanning three lines yields three bands.
            for (int i = lo; i <= hi;)
            {
                int line = _glyphs[i].Line;
                double left = _glyphs[i].Bounds.Left, top = _glyphs[i].Bounds.Top;
                double right = _glyphs[i].Bounds.Right, bottom = _glyphs[i].Bounds.Bottom;
                int j = i + 1;
                while (j <= hi && _glyphs[j].Line == line)
                {
                    Rect r = _glyphs[j].Bounds;
                    left = Math.Min(left, r.Left);
                    top = Math.Min(top, r.Top);
                    right = Math.Max(right, r.Right);
                    bottom = Math.Max(bottom, r.Bottom);
                    j++;
                }
                yield return new Rect(left, top, right - left, bottom - top);
                i = j;
            }
        }
    }
}
