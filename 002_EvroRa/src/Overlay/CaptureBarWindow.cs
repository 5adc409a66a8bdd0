using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using EvroRa.Services;
using Galrarel.Shared.Services;

namespace EvroRa.Overlay;

/// <summary>
/// The capture bar at the top of the monitor under the cursor: the five modes (the last one
/// preselected), the delay, the OCR options, a menu and Close. It closes with the user's choice,
/// which CaptureSession reads from it; it stays out of captures itself.
/// </summary>
public sealed class CaptureBarWindow : Window
{
    public enum BarAction { Dismissed, Capture, Settings }

    private static readonly (CaptureKind Kind, string Key)[] Modes =
    {
        (CaptureKind.Region, "tray.region"),
        (CaptureKind.Freeform, "tray.freeform"),
        (CaptureKind.Window, "tray.window"),
        (CaptureKind.Fullscreen, "tray.fullscreen"),
        (CaptureKind.Ocr, "tray.ocr"),
    };

    // Flat buttons whose Background, border and Padding are set in code.
    private static readonly ControlTemplate FlatButton = (ControlTemplate)XamlReader.Parse(
        "<ControlTemplate TargetType=\"Button\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
        "<Border Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" " +
        "BorderThickness=\"{TemplateBinding BorderThickness}\" Padding=\"{TemplateBinding Padding}\" CornerRadius=\"5\">" +
        "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border></ControlTemplate>");

    private readonly CaptureSettings _settings = App.Settings;
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal };
    private Button? _preselected;

    public BarAction ResultAction { get; private set; }
    public CaptureKind? ChosenMode { get; private set; }
    public int ChosenDelay { get; private set; }
    public bool ClosedForCapture { get; private set; }

    public CaptureBarWindow()
    {
        Title = Loc.T("bar.title");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ChosenDelay = CaptureSettings.NormalizeDelay(_settings.DelaySeconds);

        // A first guess in DIPs opens the bar on the right monitor; Loaded puts it exactly home.
        var (x, y) = Home();
        var scale = MonitorLayout.At(x, y).Scale;
        Left = x / scale;
        Top = y / scale;

        Content = new Border
        {
            Margin = new Thickness(10),
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(8),
            Background = OverlayChrome.Brush(OverlayChrome.PanelBg),
            BorderBrush = OverlayChrome.Brush(OverlayChrome.PanelBorder),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = OverlayChrome.Dark ? 0.35 : 0.18 },
            Child = _row,
        };
        Build();

        // Buttons handle their own presses, so only the panel itself drags the bar.
        MouseLeftButtonDown += (_, _) => DragMove();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
                return;
            e.Handled = true;
            Close();
        };
        SourceInitialized += (_, _) => CaptureUiGuard.Exclude(this);
        Loaded += (_, _) => PlaceHome();
    }

    /// <summary>Top centre of the work area of the monitor under the cursor, in physical pixels.</summary>
    internal static (int X, int Y) Home()
    {
        var m = MonitorLayout.AtCursor();
        var a = m.WorkArea;
        return (a.Left + a.Width / 2, a.Top + (int)Math.Round(8 * m.Scale));
    }

    public void BringToFront()
    {
        if (!IsVisible)
            Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // Another topmost window may have come later; setting the flag again puts this one above it.
        Topmost = false;
        Topmost = true;
        _preselected?.Focus();
    }

    /// <summary>The bar is being closed for a capture started elsewhere (tray or hotkey).</summary>
    public void MarkClosedForCapture() => ClosedForCapture = true;

    private void PlaceHome()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == 0 || !NativeMethods.GetWindowRect(hwnd, out var own))
            return;
        var (x, y) = Home();
        NativeMethods.SetWindowPos(hwnd, 0, x - own.Width / 2, y, 0, 0,
            NativeMethods.SwpNoSize | NativeMethods.SwpNoZOrder | NativeMethods.SwpNoActivate);
    }

    // Rebuilt when the small bar is switched on or off.
    private void Build()
    {
        _row.Children.Clear();
        foreach (var (kind, key) in Modes)
        {
            var button = BarButton(Loc.T(key), () =>
            {
                ChosenMode = kind;
                ResultAction = BarAction.Capture;
                Close();
            });
            if (kind == _settings.LastMode)
            {
                button.BorderBrush = OverlayChrome.Brush(OverlayChrome.Fg);
                _preselected = button;
            }
            _row.Children.Add(button);
        }

        _row.Children.Add(new Border { Width = 1, Margin = new Thickness(6, 4, 6, 4), Background = OverlayChrome.Brush(OverlayChrome.PanelBorder) });

        Button delay = null!;
        delay = BarButton(DelayLabel(ChosenDelay), () => OpenMenu(delay, CaptureSettings.DelayChoices.Select(c =>
            Item(DelayLabel(c, inMenu: true), c == ChosenDelay, () =>
            {
                ChosenDelay = c;
                delay.Content = DelayLabel(c);
            }))));
        delay.ToolTip = Loc.T("bar.delay");
        _row.Children.Add(delay);

        Button ocr = null!;
        ocr = BarButton(Loc.T("bar.ocrOptions"), () => OpenMenu(ocr, new[]
        {
            Item(Loc.T("ocr.autoCopy"), _settings.OcrAutoCopy, () => { _settings.OcrAutoCopy = !_settings.OcrAutoCopy; _settings.Save(); }),
            Item(Loc.T("ocr.stripBreaks"), _settings.OcrRemoveLineBreaks, () => { _settings.OcrRemoveLineBreaks = !_settings.OcrRemoveLineBreaks; _settings.Save(); }),
        }));
        _row.Children.Add(ocr);

        Button more = null!;
        more = BarButton(Loc.T("bar.more"), () => OpenMenu(more, new[]
        {
            Item(Loc.T("bar.keepOpen"), _settings.KeepCaptureBarOpen, () => { _settings.KeepCaptureBarOpen = !_settings.KeepCaptureBarOpen; _settings.Save(); }),
            Item(Loc.T("bar.compact"), _settings.CompactBar, () =>
            {
                _settings.CompactBar = !_settings.CompactBar;
                _settings.Save();
                Build();
                Dispatcher.BeginInvoke(PlaceHome, System.Windows.Threading.DispatcherPriority.Loaded);
            }),
            Item(Loc.T("tray.settings"), null, () =>
            {
                ResultAction = BarAction.Settings;
                Close();
            }),
        }));
        _row.Children.Add(more);

        _row.Children.Add(BarButton(Loc.T("bar.dismiss"), Close));
    }

    /// <summary>Short labels on the small bar, long ones on the normal bar and in the delay menu.</summary>
    private string DelayLabel(int seconds, bool inMenu = false)
    {
        bool full = inMenu || !_settings.CompactBar;
        return seconds == 0
            ? Loc.T(full ? "bar.delayNoneLong" : "bar.delayNone")
            : Loc.Tf(full ? "bar.delaySecLong" : "bar.delaySec", seconds);
    }

    private Button BarButton(string label, Action click)
    {
        bool compact = _settings.CompactBar;
        var button = new Button
        {
            Content = label,
            Template = FlatButton,
            Margin = new Thickness(2, 0, 2, 0),
            Padding = compact ? new Thickness(8, 3, 8, 3) : new Thickness(12, 6, 12, 6),
            FontSize = compact ? 11.5 : 13,
            Foreground = OverlayChrome.Brush(OverlayChrome.Fg),
            Background = OverlayChrome.Brush(OverlayChrome.ButtonBg),
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
        };
        button.MouseEnter += (_, _) => button.Background = OverlayChrome.Brush(OverlayChrome.ButtonHover);
        button.MouseLeave += (_, _) => button.Background = OverlayChrome.Brush(OverlayChrome.ButtonBg);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A menu entry; a null state makes it a plain command rather than a check.</summary>
    private static MenuItem Item(string header, bool? isChecked, Action click)
    {
        var item = new MenuItem { Header = header, IsCheckable = isChecked is not null, IsChecked = isChecked == true };
        item.Click += (_, _) => click();
        return item;
    }

    private static void OpenMenu(Button under, IEnumerable<MenuItem> items)
    {
        var menu = new ContextMenu { PlacementTarget = under, Placement = PlacementMode.Bottom };
        foreach (var item in items)
            menu.Items.Add(item);
        menu.IsOpen = true;
    }
}
