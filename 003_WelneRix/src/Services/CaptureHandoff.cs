using System.IO;
using SkiaSharp;

namespace WelneRix.Services;

/// <summary>
/// A capture handed over by the capture program: a PNG written directly into %TEMP%\Galrarel.
/// Subfolders such as editor-return are not captures.
/// </summary>
public static class CaptureHandoff
{
    private static string Folder => Path.Combine(Path.GetTempPath(), "Galrarel");

    public static bool IsPath(string path)
    {
        try
        {
            string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
            return dir != null && string.Equals(Path.TrimEndingDirectorySeparator(dir),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(Folder)), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>The decoded capture, or null when the file is missing or does not decode.</summary>
    public static SKBitmap? Read(string path)
    {
        try { return SKBitmap.Decode(path); }
        catch { return null; }
    }
}
