using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Galrarel.Shared.Services;

/// <summary>
/// Hand-off from the capture program to an editor that was started ahead of time ("warm") and
/// waits on a pipe. The warm editor owns a named mutex while it waits; the capture side writes one
/// line: <c>C\t&lt;path&gt;</c> for a temporary capture, <c>O\t&lt;path&gt;</c> for a file.
/// </summary>
public static class EditorWarm
{
    public const string PipeName = "WelneRix.Warm";
    public const string MutexName = @"Local\WelneRix.Warm";

    /// <summary>The mutex when this process now owns it; null when another process holds it.</summary>
    public static Mutex? TryOwn()
    {
        var mutex = new Mutex(false, MutexName);
        try
        {
            if (mutex.WaitOne(0)) return mutex;
        }
        catch (AbandonedMutexException)
        {
            // The previous owner died while holding it; the wait still handed ownership over.
            return mutex;
        }
        mutex.Dispose();
        return null;
    }

    /// <summary>True while a warm editor holds the mutex, that is, waits for a hand-off.</summary>
    public static bool IsWaiting()
    {
        using var probe = TryOwn();
        if (probe is null) return true;
        probe.ReleaseMutex();
        return false;
    }

    public static string FormatLine(string path, bool asCapture)
        => (asCapture ? "C\t" : "O\t") + path.Replace("\r", "").Replace("\n", "") + "\n";

    public static bool TryParse(string line, out string path, out bool asCapture)
    {
        path = "";
        asCapture = false;
        if (line is null || line.Length < 3 || line[1] != '\t' || (line[0] != 'C' && line[0] != 'O'))
            return false;
        var rest = line.Substring(2);
        if (rest.Trim().Length == 0 || rest.IndexOfAny(new[] { '\r', '\n', '\t' }) >= 0)
            return false;
        path = rest;
        asCapture = line[0] == 'C';
        return true;
    }

    /// <summary>Writes the hand-off line to the waiting editor. False when none answers in time.</summary>
    public static bool TrySend(string path, bool asCapture, int timeoutMs)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(timeoutMs);
            var bytes = Encoding.UTF8.GetBytes(FormatLine(path, asCapture));
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }
}
