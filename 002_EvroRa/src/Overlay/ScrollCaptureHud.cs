/*
 * Shows a borderless, topmost window below a screen region while a scroll capture runs, with
 * Finish and Cancel buttons that run the caller's callbacks and then close the window. Show builds
 * the window on the application's dispatcher thread and returns a Session handle. From any thread,
 * the Session can switch the window to a single "working" status line or close it. The window is
 * passed to CaptureUiGuard.Exclude twice: once when its native source initializes, and again right
 * after it is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvroRa.Services;
using Galrarel.Shared.Services;

namespace EvroRa.Overlay;


internal sealed class ScrollCaptureHud : Window
{
    private readonly Action _onFinish;
    private readonly Action _onCancel;
    private readonly TextBlock _lead;
    private readonly TextBlock _hint;
    private readonly StackPanel _buttons;
    private readonly TextBlock _status;

    /// <summary>
    /// Each button runs its callback before Close, so the callback runs while the HUD is still
    /// visible and a Session still sees IsVisible as true.
    /// </summary>
    private ScrollCaptureHud(Action onFinish, Action onCancel, NativeMethods.RECT region)
    {
        _onFinish = onFinish;
        _onCancel = onCancel;
        Title = Loc.T("scroll.hud.title");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // ShowActivated false and Focusable false keep the HUD from taking activation or keyboard
        // focus when it appears.
        ShowActivated = false;
        Focusable = false;
        ResizeMode = ResizeMode.NoResize;
        // The window sizes itself to the panel, so only the text MaxWidth of 300 and the padding
        // bound its width.
        SizeToContent = SizeToContent.WidthAndHeight;

        Button finish = MakeButton(Loc.T("scroll.hud.finish"), primary: true, () =>
        {
            _onFinish();
            Close();
        });
        Button cancel = MakeButton(Loc.T("scroll.hud.cancel"), primary: false, () =>
        {
            _onCancel();
            Close();
        });

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
        };
        buttons.Children.Add(finish);
        // An empty Border 8 wide is the only gap between the two buttons.
        buttons.Children.Add(new Border { Width = 8 });
        buttons.Children.Add(cancel);

        _lead = new TextBlock
        {
            Text = Loc.T("scroll.hud.lead"),
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = OverlayChrome.Brush(OverlayChrome.Fg),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            TextAlignment = TextAlignment.Left,
            LineHeight = 18,
        };
        _hint = new TextBlock
        {
            Text = Loc.T("scroll.hud.hint"),
            FontSize = 11,
            Foreground = OverlayChrome.Brush(OverlayChrome.Fg),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            TextAlignment = TextAlignment.Left,
            LineHeight = 16,
            Margin = new Thickness(0, 6, 0, 0),
        };

        _buttons = buttons;

        // The status line starts collapsed. ShowComposing reveals it and hides the lead, hint and
        // buttons, so the HUD shows either the prompt or the working message, never both.
        _status = new TextBlock
        {
            Text = Loc.T("scroll.hud.working"),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = OverlayChrome.Brush(OverlayChrome.Fg),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            TextAlignment = TextAlignment.Left,
            Visibility = Visibility.Collapsed,
        };

        StackPanel content = new();
        content.Children.Add(_lead);
        content.Children.Add(_hint);
        content.Children.Add(_buttons);
        content.Children.Add(_status);

        Border panel = new()
        {
            Background = OverlayChrome.Brush(OverlayChrome.PanelBg),
            BorderBrush = OverlayChrome.Brush(OverlayChrome.PanelBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 14, 16, 14),
            Child = content,
        };
        Content = panel;

        // The window is positioned from the capture region before it is shown.
        MonitorLayout.PlaceBelowRect(this, region);
        // SourceInitialized fires once the native window handle exists, which is the earliest
        // point the handle can be passed to CaptureUiGuard.Exclude.
        SourceInitialized += (_, _) => CaptureUiGuard.Exclude(this);
    }

    /// <summary>
    /// With no current Application, this returns Session.Empty, whose methods do nothing. Otherwise
    /// the window is created synchronously on the dispatcher thread, so the returned Session holds
    /// a window that has already been shown.
    /// </summary>
    public static Session Show(NativeMethods.RECT region, Action onFinish, Action onCancel)
    {
        Application? app = Application.Current;
        if (app is null)
            return Session.Empty;

        if (app.Dispatcher.CheckAccess())
            return ShowCore(region, onFinish, onCancel);

        return app.Dispatcher.Invoke(() => ShowCore(region, onFinish, onCancel));
    }

    private static Session ShowCore(NativeMethods.RECT region, Action onFinish, Action onCancel)
    {
        ScrollCaptureHud hud = new(onFinish, onCancel, region);
        hud.Show();
        CaptureUiGuard.Exclude(hud);
        return new Session(hud);
    }

    /// <summary>
    /// Does nothing once the window is closed or hidden, because a Session can outlive its window
    /// after Finish or Cancel closes it.
    /// </summary>
    private void ShowComposing()
    {
        if (!IsVisible)
            return;
        _status.Text = Loc.T("scroll.hud.working");
        _lead.Visibility = Visibility.Collapsed;
        _hint.Visibility = Visibility.Collapsed;
        _buttons.Visibility = Visibility.Collapsed;
        _status.Visibility = Visibility.Visible;
    }

    private static Button MakeButton(string label, bool primary, Action click)
    {
        // The primary button uses the "on" palette for its fill, text and hover colors. The
        // secondary button uses the plain button colors with the normal foreground.
        Color bg = primary ? OverlayChrome.ButtonOn : OverlayChrome.ButtonBg;
        Color fg = primary ? OverlayChrome.ButtonOnFg : OverlayChrome.Fg;
        Color hover = primary ? OverlayChrome.ButtonOnHover : OverlayChrome.ButtonHover;

        Button btn = new()
        {
            Content = label,
            FontSize = 13,
            FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = OverlayChrome.Brush(fg),
            Background = OverlayChrome.Brush(bg),
            BorderBrush = OverlayChrome.Brush(OverlayChrome.PanelBorder),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 8, 18, 8),
            MinHeight = 36,
            MinWidth = 0,
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            FocusVisualStyle = null,
            OverridesDefaultStyle = true,
            Template = ButtonFace(),
        };

        btn.Click += (_, _) => click();
        // Hover swaps the button's Background. The template's Border binds to that property, so
        // the rounded fill changes color rather than a default chrome.
        btn.MouseEnter += (_, _) => btn.Background = OverlayChrome.Brush(hover);
        btn.MouseLeave += (_, _) => btn.Background = OverlayChrome.Brush(bg);
        return btn;
    }

    /// <summary>Rounded fill that tracks Background/Border/Padding (avoids tinted rect shoulders).</summary>
    private static ControlTemplate ButtonFace()
    {
        // Each Border property is bound to the templated Button, so the Background, BorderBrush,
        // BorderThickness and Padding set in MakeButton, and later hover changes, flow into the
        // rounded face.
        FrameworkElementFactory bd = new(typeof(Border));
        bd.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        bd.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        bd.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        bd.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
        });
        // The corner radius is fixed at 6 here, not taken from the button, and is smaller than the
        // panel's radius of 10.
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(content);

        return new ControlTemplate(typeof(Button)) { VisualTree = bd };
    }

    /// <summary>
    /// A handle that lets capture code on any thread drive the HUD without touching WPF objects
    /// directly. Each call is marshalled to the window's dispatcher with a blocking Invoke.
    /// </summary>
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Holds no window, so ShowComposing and Dispose both return immediately.
        /// </summary>
        public static readonly Session Empty = new(null);

        private readonly ScrollCaptureHud? _window;

        internal Session(ScrollCaptureHud? window) => _window = window;

        public void ShowComposing()
        {
            ScrollCaptureHud? window = _window;
            if (window is null)
                return;
            Dispatcher dispatcher = window.Dispatcher;
            // Invoke blocks until the UI thread has switched the view, so the change is applied
            // before this call returns.
            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(window.ShowComposing);
                return;
            }
            window.ShowComposing();
        }

        /// <summary>
        /// The window is closed only if it is still visible. A second Dispose, or a Dispose after
        /// Finish or Cancel already closed the window, does not call Close again.
        /// </summary>
        public void Dispose()
        {
            ScrollCaptureHud? window = _window;
            if (window is null)
                return;

            Dispatcher dispatcher = window.Dispatcher;
            if (!dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() =>
                {
                    if (window.IsVisible)
                        window.Close();
                });
                return;
            }

            if (window.IsVisible)
                window.Close();
        }
    }
}
