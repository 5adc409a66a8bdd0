using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WelneRix.Services;
using Galrarel.Shared.Services;

namespace WelneRix;

public partial class App : System.Windows.Application
{
    public static AppSettings Settings { get; } = AppSettings.Load();

    protected override void OnStartup(StartupEventArgs e)
    {
        // PDF host mode: serve renders over the pipe. Handled before any editor UI is set up.
        if (PdfHost.TryArgs(e.Args, out var pdfPipe, out var pdfParent))
        {
            // Host mode shows no window, so only an explicit Shutdown ends it; the finally calls
            // it when Serve returns or throws.
            base.OnStartup(e);
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = Task.Run(() =>
            {
                try { PdfHost.Serve(pdfPipe, pdfParent); }
                finally { ShutdownWarm(); }
            });
            return;
        }

        if (Settings.IsDark())
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        ForceLeftMenuDropAlignment();
        Loc.UseCatalog(EditorLoc.Catalog);
        Loc.Apply(Settings.Language);

        if (AppLifetime.IsExpired)
        {
            AppMessage.Info(null, AppLifetime.ExpiredMessage, "Galrarel");
            Shutdown();
            return;
        }
        // The trial stamp and the Store add-on query, behind the expiry check; no start switch passes the trial.
        FeatureTrial.Prepare(Array.Empty<string>());
        StoreLicense.BeginQuery();

        base.OnStartup(e);

        if (!e.Args.Any(a => a.Equals("--warm", StringComparison.OrdinalIgnoreCase)))
        {
            if (Settings.IsDark())
                ApplyTheme(dark: true);
            else
                Current.Resources["MenuPopupCornerRadius"] = new CornerRadius(IsWin11OrLater ? 8 : 0);
            // apply the title bar accent once each window has loaded
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((_, args) =>
                {
                    // IsDark is read at each load, so windows opened after a theme switch get the
                    // current accent.
                    if (args.Source is Window w) TitleBarAccent.Apply(w, Settings.IsDark());
                }));
            var main = new MainWindow();
            main.Show();
            // A file on the command line opens in the first tab; --switches are
            // skipped. Opened after Show, so its messages have an owner.
            if (e.Args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) is string file)
                main.OpenPath(file);
            return;
        }

        // warm start: no window until a hand-off arrives over the pipe
        if (Settings.IsDark())
            ApplyTheme(dark: true);
        else
            Current.Resources["MenuPopupCornerRadius"] = new CornerRadius(IsWin11OrLater ? 8 : 0);
        // apply the title bar accent once each window has loaded
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((_, args) =>
            {
                if (args.Source is Window w) TitleBarAccent.Apply(w, Settings.IsDark());
            }));
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        int? parent = TryReadParent(e.Args);
        _ = Task.Run(() => WaitForHandoff(parent));
    }

    // the process id that follows --warm, if any
    private static int? TryReadParent(string[] args)
    {
        // Stops one short of the end so args[i + 1] exists; a trailing "--warm" with no id gives
        // null.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals("--warm", StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(args[i + 1], out int pid))
                return pid;
        return null;
    }

    // own the warm mutex, wait for a hand-off over the pipe, then show the editor
    // on the UI thread
    private static void WaitForHandoff(int? parentPid)
    {
        var owner = EditorWarm.TryOwn();
        // Another process holds the warm mutex. This runs off the UI thread, so Shutdown goes
        // through the dispatcher.
        if (owner is null)
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Application.Current?.Shutdown());
            return;
        }
        bool shown = false;
        try
        {
            using (owner)
            using (var pipe = new NamedPipeServerStream("WelneRix.Warm", PipeDirection.In, 1,
                       PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(8)))
            {
                // The parent watcher and the 8-minute timer both cancel the wait below;
                // cancellation throws and ends in the catch.
                if (parentPid is int pid) _ = Task.Run(() => ExitWhenParentEnds(pid, cts));
                pipe.WaitForConnectionAsync(cts.Token).GetAwaiter().GetResult();
                string line = ReadLine(pipe);
                // Released on the acquiring thread, since mutex ownership is per thread, as soon
                // as the hand-off line is read.
                owner.ReleaseMutex();
                // A malformed line or a path that no longer exists ends the process without
                // showing anything.
                if (!EditorWarm.TryParse(line, out string path, out bool asCapture) || !File.Exists(path))
                {
                    ShutdownWarm();
                    return;
                }

                // Invoke blocks until the window is built, so shown is set before the usings
                // dispose.
                Current.Dispatcher.Invoke(() =>
                {
                    var win = new MainWindow { ShowInTaskbar = false };
                    // In explicit shutdown mode, closing the window would otherwise leave the
                    // process running.
                    win.Closed += (_, _) => Current?.Shutdown();
                    win.AcceptLaunch(path, asCapture);
                    shown = true;
                });
            }
        }
        catch // no hand-off or no file: give up the background process again
        {
            // Once the window exists, a later failure must not end the process.
            if (shown) return;
            try { owner.ReleaseMutex(); } catch { }
            ShutdownWarm();
        }
    }

    // exit the whole process (the WPF Shutdown also from another thread)
    private static void ShutdownWarm()
    {
        try
        {
            if (Current is not { } app) return;
            if (app.Dispatcher.CheckAccess()) app.Shutdown();
            else app.Dispatcher.Invoke(app.Shutdown);
        }
        catch
        {
            // If Shutdown or the dispatcher call throws, the process exits directly.
            Environment.Exit(0);
        }
    }

    // stop the background server with the launching process. Without parent pid, the
    // server wait runs until its own 8-min timer.
    private static void ExitWhenParentEnds(int pid, CancellationTokenSource cts)
    {
        // ArgumentException means the parent already exited, so cancel at once; any other failure
        // leaves only the timer.
        try
        {
            using var parent = Process.GetProcessById(pid);
            parent.WaitForExit();
        }
        catch (ArgumentException) { /* already gone */ }
        catch { return; }
        try { cts.Cancel(); } catch { }
    }

    private static string ReadLine(Stream pipe)
    {
        using var ms = new MemoryStream();
        int b;
        while ((b = pipe.ReadByte()) >= 0 && b != '\n') ms.WriteByte((byte)b);
        return Encoding.UTF8.GetString(ms.ToArray()).TrimEnd('\r');
    }

    // menus drop left-aligned even when the Windows handedness setting asks for
    // right-aligned drops
    private static void ForceLeftMenuDropAlignment()
    {
        if (!SystemParameters.MenuDropAlignment) return;
        // Overwrites the cached private value; if the field is absent, ?. skips it and menus keep
        // the system alignment.
        typeof(SystemParameters).GetField("_menuDropAlignment",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
          ?.SetValue(null, false);
    }

    /// <summary>
    /// Build 22000 and later counts as Windows 11 and gets 8 px menu corners; earlier builds get 0.
    /// </summary>
    private static readonly bool IsWin11OrLater =
        Environment.OSVersion.Version.Build >= 22000;

    /// <summary>Sets the shared brushes and system menu colors to the dark or light
    /// palette and updates the title bar accent of open windows.</summary>
    public static void ApplyTheme(bool dark)
    {
        // Each call stores a new brush under the key, so only DynamicResource users pick up the
        // change.
        void Set(string key, string color) =>
            Current.Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(color));
        void SetSys(object key, string color) =>
            Current.Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(color));

        if (Current == null) return;
        Current.Resources["MenuPopupCornerRadius"] = new CornerRadius(IsWin11OrLater ? 8 : 0);

        if (dark)
        {
            Set("CanvasBg",          "#1A1A1C");
            Set("ChromeBg",          "#2F2F34");
            Set("ChromeFg",          "#D2D2D8");
            Set("ChromeBorder",      "#4A4A52");
            Set("ToolRailBg",        "#2A2A30");
            Set("ToolRailBorder",    "#404048");
            Set("ToolIconFg",        "#C6C6CE");
            Set("ToolIconHoverBg",   "#3A3A42");
            Set("ToolIconSelectedBg","#46464F");
            Set("DlgFieldBg",        "#222228");
            Set("DlgFieldFg",        "#E8E8EC");
            Set("DlgFieldBorder",    "#5A5A64");
            Set("DlgButtonBg",       "#3E3E46");
            Set("DlgButtonFg",       "#E8E8EC");
            Set("DlgButtonHover",    "#4E4E58");

            // menus without their own style read the System*Key resources
            SetSys(SystemColors.MenuBrushKey,      "#2F2F34");
            SetSys(SystemColors.MenuBarBrushKey,   "#2F2F34");
            SetSys(SystemColors.MenuTextBrushKey,  "#D2D2D8");
            SetSys(SystemColors.HighlightBrushKey, "#3A3A42");
            SetSys(SystemColors.HighlightTextBrushKey, "#F0F0F2");
            SetSys(SystemColors.GrayTextBrushKey,  "#8E8E96");
        }
        else
        {
            Set("CanvasBg",          "#E8E8EC");
            Set("ChromeBg",          "#F0F0F3");
            Set("ChromeFg",          "#1E1E22");
            Set("ChromeBorder",      "#DCDCE0");
            Set("ToolRailBg",        "#F0F0F3");
            Set("ToolRailBorder",    "#DCDCE0");
            Set("ToolIconFg",        "#2B2B2F");
            Set("ToolIconHoverBg",   "#E2E2E6");
            Set("ToolIconSelectedBg","#D4D4DA");
            Set("DlgFieldBg",        "#FFFFFF");
            Set("DlgFieldFg",        "#1E1E22");
            Set("DlgFieldBorder",    "#D0D0D4");
            Set("DlgButtonBg",       "#EEEEF1");
            Set("DlgButtonFg",       "#1E1E22");
            Set("DlgButtonHover",    "#E2E2E6");

            SetSys(SystemColors.MenuBrushKey,      "#F0F0F3");
            SetSys(SystemColors.MenuBarBrushKey,   "#F0F0F3");
            SetSys(SystemColors.MenuTextBrushKey,  "#1E1E22");
            SetSys(SystemColors.HighlightBrushKey, "#E2E2E6");
            SetSys(SystemColors.HighlightTextBrushKey, "#1E1E22");
            SetSys(SystemColors.GrayTextBrushKey,  "#6A6A70");
        }
        // Covers windows already open; later ones get the accent from the Loaded class handler.
        TitleBarAccent.ApplyAll(dark);
    }
}
