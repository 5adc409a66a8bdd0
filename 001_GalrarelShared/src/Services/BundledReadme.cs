/*
 * Finds a README shipped next to the executable and opens it with the shell. It picks the Japanese
 * or English one by the current UI language and falls back to the other. Exists and TryOpen both
 * go through Find, so every call checks the disk again.
 */
using System.Diagnostics;
using System.IO;

namespace Galrarel.Shared.Services;

public static class BundledReadme
{
    public static bool Exists => Find() != null;

    public static string? Find()
    {
        var baseDir = AppContext.BaseDirectory;
        // A Japanese UI looks for README.md first, and any other language looks for README.en.md
        // first. The other file is used only when the first is absent.
        var preferJa = Loc.Current == UiLanguage.Ja;
        var primary = preferJa ? "README.md" : "README.en.md";
        var fallback = preferJa ? "README.en.md" : "README.md";

        var preferred = Path.Combine(baseDir, primary);
        if (File.Exists(preferred))
            return preferred;

        var other = Path.Combine(baseDir, fallback);
        return File.Exists(other) ? other : null;
    }

    /// <summary>
    /// Opens the bundled README. Returns false if the file is missing or cannot be opened.
    /// </summary>
    public static bool TryOpen()
    {
        var path = Find();
        if (path == null)
            return false;

        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch
        {
            // No Markdown association — at least a plain text view beats nothing.
            var notepad = Path.Combine(Environment.SystemDirectory, "notepad.exe");
            try
            {
                // Notepad is started directly, with the path in quotes so a path containing spaces
                // stays one argument.
                Process.Start(new ProcessStartInfo(notepad, "\"" + path + "\"")
                {
                    UseShellExecute = false,
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
