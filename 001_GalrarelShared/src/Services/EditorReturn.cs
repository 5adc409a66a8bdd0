using System.IO;
using System.IO.Pipes;
using System.Text;

namespace Galrarel.Shared.Services;

/// <summary>
/// Back-route from the editor to the capture settings it came from.
///
/// Each Capture spawns its own Editor, so a fixed pipe name would let two concurrent captures hijack each other.
/// Every Capture publishes a request marker naming its own pipe; the Editor reads the oldest one and does not care which Capture is running.
/// </summary>
public static class EditorReturn
{
    /// <summary>Pipe name the Capture of process <paramref name="pid"/> listens on.</summary>
    public static string PipeNameFor(int pid) => "WelneRix.Return." + pid;

    /// <summary>
    /// One marker per Capture, named by its pid, so concurrent captures never overwrite each
    /// other's request.
    /// </summary>
    static string RequestDir => Path.Combine(Path.GetTempPath(), "Galrarel", "editor-return");

    /// <summary>Legacy single-file marker. Removed on first sight.</summary>
    static string LegacyRequestPath => Path.Combine(Path.GetTempPath(), "Galrarel", "editor-return.pid");

    /// <summary>Call this on the <b>Capture</b> side: asks the next Editor to call it back.</summary>
    public static void Publish(int pid)
    {
        var dir = RequestDir;
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, pid + ".pid"), pid.ToString());
    }

    /// <summary>
    /// Call this on the <b>Editor</b> side. Returns the Capture that asked to be called back, or <c>null</c>. Never throws.
    /// Consumes only the oldest request; the others stay for later Editors.
    /// </summary>
    public static int? Take()
    {
        try
        {
            // The legacy marker is moved into the directory first, so it competes for "oldest"
            // like any other request.
            MigrateLegacy();
            var dir = RequestDir;
            if (!Directory.Exists(dir))
                return null;
            string? oldest = null;
            var oldestTime = DateTime.MaxValue;
            foreach (var file in Directory.EnumerateFiles(dir, "*.pid"))
            {
                DateTime stamp;
                try { stamp = File.GetLastWriteTimeUtc(file); }
                catch { continue; }
                // Only a strictly older time wins, so a tie keeps the file enumerated first. Files
                // whose time cannot be read are skipped.
                if (stamp < oldestTime)
                {
                    oldestTime = stamp;
                    oldest = file;
                }
            }
            if (oldest == null)
                return null;

            var text = File.ReadAllText(oldest).Trim();
            // Deleted before parsing, so a corrupt marker is dropped rather than picked up again
            // by every later Editor.
            try { File.Delete(oldest); } catch { }
            // Non-numeric or non-positive contents yield null.
            return int.TryParse(text, out var pid) && pid > 0 ? pid : null;
        }
        catch
        {
            return null;
        }
    }

    static void MigrateLegacy()
    {
        try
        {
            var legacy = LegacyRequestPath;
            if (!File.Exists(legacy))
                return;
            var text = File.ReadAllText(legacy).Trim();
            // Removed whatever it holds; only a positive pid is republished.
            File.Delete(legacy);
            if (int.TryParse(text, out var pid) && pid > 0)
                Publish(pid);
        }
        catch { }
    }

    /// <summary>Best effort from the Editor. Returns false when no Capture is listening.</summary>
    public static bool TrySend(int pid, string? path, bool asCapture)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeNameFor(pid), PipeDirection.Out);
            // Waits at most 400 ms, and a timeout ends in false.
            client.Connect(400);
            var tag = asCapture ? "C\t" : "O\t";
            // An empty path sends a bare newline with no tag. Otherwise the line is "C" or "O", a
            // tab, and the path with CR and LF stripped so the message stays one line.
            var line = string.IsNullOrEmpty(path)
                ? "\n"
                : tag + path.Replace("\r", "").Replace("\n", "") + "\n";
            var bytes = Encoding.UTF8.GetBytes(line);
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
