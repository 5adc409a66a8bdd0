using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using EvroRa.Dialogs;
using EvroRa.Overlay;
using EvroRa.Services;
using EvroRa.Tray;
using Galrarel.Shared.Dialogs;
using Galrarel.Shared.Services;

namespace EvroRa;

/// <summary>
/// The capture tray program: one instance, a tray icon with its menu, global hotkeys and the
/// capture session behind them. It runs until Exit.
/// </summary>
public partial class App : System.Windows.Application
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    public static CaptureSettings Settings { get; } = CaptureSettings.Load();

    private Mutex? _single;
    private CaptureSession? _session;
    private System.Windows.Forms.NotifyIcon? _tray;
    private NativeTrayMenu? _trayMenu;
    private HwndSource? _hotkeyHost;
    private readonly List<int> _registered = new();
    private SettingsWindow? _settingsWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        Loc.UseCatalog(CaptureLoc.Catalog);
        Loc.Apply(Settings.Language);

        if (AppLifetime.IsExpired)
        {
            AppMessage.Info(null, AppLifetime.ExpiredMessage, Loc.T("app.name"));
            Shutdown();
            return;
        }

        // Only the first-launch stamp; no start switch passes the trial.
        FeatureTrial.Prepare(Array.Empty<string>());
        StoreLicense.BeginQuery();

        _single = new Mutex(true, @"Local\EvroRa.SingleInstance", out bool first);
        if (!first)
        {
            _single.Dispose();
            _single = null;
            AppMessage.Info(null, Loc.T("app.alreadyRunning"), Loc.T("app.name"));
            Shutdown();
            return;
        }

        base.OnStartup(e);
        // The capture bar becomes MainWindow while it is open; closing it must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        ApplyTheme(Settings.IsDark());
        // Windows opened later get the title bar of the current theme once they have loaded.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((_, args) =>
            {
                if (args.Source is Window w) WindowCaption.Apply(w, Settings.IsDark());
            }));

        _session = new CaptureSession(Settings) { OpenSettings = ShowSettings };
        _trayMenu = new NativeTrayMenu();
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = ExeIcon(),
            Text = Loc.T("app.name"),
            Visible = true,
        };
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == System.Windows.Forms.MouseButtons.Left)
                _ = _session.ShowBarAsync();
            else if (args.Button == System.Windows.Forms.MouseButtons.Right)
                ShowTrayMenu();
        };

        // A message-only window receives WM_HOTKEY.
        _hotkeyHost = new HwndSource(new HwndSourceParameters("EvroRa.Hotkeys") { ParentWindow = new nint(-3), WindowStyle = 0 });
        _hotkeyHost.AddHook(OnHotkeyMessage);
        RegisterHotkeys();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        UnregisterHotkeys();
        _hotkeyHost?.Dispose();
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        _trayMenu?.Dispose();
        if (_single is not null)
        {
            _single.ReleaseMutex();
            _single.Dispose();
        }
        base.OnExit(e);
    }

    // The program's own icon; the default application icon when the exe has none.
    private static System.Drawing.Icon ExeIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } exe && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon)
                return icon;
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }

    private void ShowTrayMenu()
    {
        // Labels are read at each open, so a language change shows at once.
        _trayMenu!.Show(new (string, Action?)[]
        {
            (Loc.T("tray.capture"), () => _ = _session!.ShowBarAsync()),
            ("-", null),
            (Loc.T("tray.region"), () => StartFromTray(CaptureKind.Region)),
            (Loc.T("tray.freeform"), () => StartFromTray(CaptureKind.Freeform)),
            (Loc.T("tray.window"), () => StartFromTray(CaptureKind.Window)),
            (Loc.T("tray.fullscreen"), () => StartFromTray(CaptureKind.Fullscreen)),
            (Loc.T("tray.ocr"), () => StartFromTray(CaptureKind.Ocr)),
            ("-", null),
            (Loc.T("tray.settings"), ShowSettings),
            (Loc.T("tray.about"), () => AboutWindow.Show(null)),
            ("-", null),
            (Loc.T("tray.exit"), Shutdown),
        });
    }

    private void StartFromTray(CaptureKind kind) => _ = _session!.StartAsync(kind, fromTray: true);

    /// <summary>Modal, because the dialog ends with DialogResult. On OK the language and hotkeys follow the new settings.</summary>
    private void ShowSettings()
    {
        if (_settingsWindow is { } open)
        {
            open.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow();
        bool? ok;
        try
        {
            ok = _settingsWindow.ShowDialog();
        }
        finally
        {
            _settingsWindow = null;
        }
        // Also after Cancel: a HotkeyBox that still had focus when the dialog closed never lost it,
        // so the hotkeys it suspended are registered again here.
        RegisterHotkeys();
        if (ok != true)
            return;
        Loc.Apply(Settings.Language);
        if (_tray is not null)
            _tray.Text = Loc.T("app.name");
    }

    /// <summary>Unregistered while a HotkeyBox records, so the combination reaches the box.</summary>
    public void SuspendHotkeys() => UnregisterHotkeys();

    public void ResumeHotkeys() => RegisterHotkeys();

    private void RegisterHotkeys()
    {
        UnregisterHotkeys();
        if (_hotkeyHost is null)
            return;
        foreach (var action in Enum.GetValues<HotkeyAction>())
        {
            // A combination that another program already holds is left out.
            int id = (int)action + 1;
            if (HotkeyParser.TryParse(GestureFor(action), out var modifiers, out var vk)
                && RegisterHotKey(_hotkeyHost.Handle, id, modifiers | ModNoRepeat, vk))
                _registered.Add(id);
        }
    }

    private void UnregisterHotkeys()
    {
        if (_hotkeyHost is not null)
            foreach (var id in _registered)
                UnregisterHotKey(_hotkeyHost.Handle, id);
        _registered.Clear();
    }

    private static string GestureFor(HotkeyAction action) => action switch
    {
        HotkeyAction.Region => Settings.RegionHotkey,
        HotkeyAction.Freeform => Settings.FreeformHotkey,
        HotkeyAction.Window => Settings.WindowHotkey,
        HotkeyAction.Fullscreen => Settings.FullscreenHotkey,
        HotkeyAction.Ocr => Settings.OcrHotkey,
        _ => Settings.CaptureBarHotkey,
    };

    private nint OnHotkeyMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WmHotkey || _session is null)
            return 0;
        handled = true;
        // The tray menu runs a modal loop; it is closed first so the capture is not held behind it.
        if (_trayMenu is { IsOpen: true })
            _trayMenu.Cancel();
        if (_session.IsBusy)
            return 0;
        var action = (HotkeyAction)((int)wParam - 1);
        if (action == HotkeyAction.OpenBar)
            _ = _session.ShowBarAsync();
        else
            _ = _session.StartAsync((CaptureKind)action);
        return 0;
    }

    /// <summary>
    /// Sets the dialog brushes and the overlay colours for the theme and restyles the title bars of
    /// the open windows.
    /// </summary>
    public static void ApplyTheme(bool dark)
    {
        OverlayChrome.Dark = dark;
        if (Current is null)
            return;
        void Set(string key, string color) =>
            Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        Set("ChromeFg", dark ? "#D2D2D8" : "#1E1E22");
        Set("DlgFieldBg", dark ? "#222228" : "#FFFFFF");
        Set("DlgFieldFg", dark ? "#E8E8EC" : "#1E1E22");
        Set("DlgFieldBorder", dark ? "#5A5A64" : "#D0D0D4");
        foreach (Window w in Current.Windows)
            WindowCaption.Apply(w, dark);
    }
}
