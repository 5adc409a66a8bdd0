using System.Diagnostics;
using System.IO;
using Galrarel.Shared.Services;

namespace EvroRa.Services;

/// <summary>
/// Starts the editor (WelneRix.exe beside this program) ahead of time and hands captures to it
/// over the EditorWarm pipe. A warm editor serves one hand-off and leaves with this process.
/// </summary>
public static class EditorLauncher
{
    /// <summary>A waiting editor answers at once; one just started needs the time of its start.</summary>
    private const int WaitingConnectMs = 500;
    private const int StartingConnectMs = 15000;

    private const int AsfwAny = -1;

    // This process has just had the user's input, so it may let the editor come to the front.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private static string EditorPath => Path.Combine(AppContext.BaseDirectory, "WelneRix.exe");

    /// <summary>Starts a warm editor unless one already waits.</summary>
    public static void Warm()
    {
        if (!EditorWarm.IsWaiting())
            StartWarm();
    }

    /// <summary>
    /// Opens the file in the editor: as an unsaved capture when <paramref name="tempSource"/>,
    /// else as the file itself. The pipe is written off the UI thread.
    /// </summary>
    public static void Open(string path, bool tempSource)
    {
        if (OperatingSystem.IsWindows())
            AllowSetForegroundWindow(AsfwAny);
        Task.Run(() => Send(path, tempSource));
    }

    private static void Send(string path, bool tempSource)
    {
        if (EditorWarm.TrySend(path, tempSource, WaitingConnectMs))
            return;
        // No editor waits (or one is still starting): start one and give it time to listen. A
        // second warm editor that loses the race for the mutex quits by itself.
        if (!StartWarm())
        {
            ReportMissing();
            return;
        }
        EditorWarm.TrySend(path, tempSource, StartingConnectMs);
    }

    private static bool StartWarm()
    {
        var exe = EditorPath;
        if (!File.Exists(exe))
            return false;
        try
        {
            var start = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.ArgumentList.Add("--warm");
            start.ArgumentList.Add(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using var _ = Process.Start(start);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void ReportMissing() =>
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            AppMessage.Warning(null, Loc.T("app.editorMissing"), Loc.T("app.name")));
}
