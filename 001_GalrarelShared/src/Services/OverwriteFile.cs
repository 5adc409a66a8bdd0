using System.IO;
using System.Threading;

namespace Galrarel.Shared.Services;

/// <summary>
/// Writes a file to a path it already has by writing a new file first and swapping it into place,
/// rather than truncating the existing one and writing into it.
/// </summary>
public static class OverwriteFile
{
    /// <summary>
    /// HRESULT form of the Win32 sharing-violation error.
    /// </summary>
    const int SharingViolation = unchecked((int)0x80070020);
    const int DefaultBufferSize = 4096;

    /// <summary>Replaces the file at <paramref name="path"/> with <paramref name="data"/>.</summary>
    /// <param name="path">The file to replace, created first when absent.</param>
    /// <param name="data">The whole contents.</param>
    public static void WriteAllBytes(string path, byte[] data) => Write(path, s => s.Write(data), DefaultBufferSize);

    /// <summary>Replaces the file at <paramref name="path"/>; an existing file is swapped for a fully written temp file.</summary>
    /// <param name="path">The destination; its directory is created when missing.</param>
    /// <param name="write">Writes the new contents to the stream it is handed.</param>
    /// <param name="bufferSize">The staging stream's buffer size.</param>
    public static void Write(string path, Action<Stream> write, int bufferSize = DefaultBufferSize)
    {
        ArgumentNullException.ThrowIfNull(write);
        if (bufferSize < 1)
            throw new ArgumentOutOfRangeException(nameof(bufferSize));

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // A new file is written directly. Only an existing one goes through a temp, so its old
        // contents stay whole until the swap.
        if (!File.Exists(path))
        {
            try
            {
                using var stream = OpenCreateNew(path, bufferSize);
                write(stream);
                return;
            }
            catch (IOException) when (File.Exists(path))
            {
                // Another save may have created it between the check and the open.
            }
        }

        var temp = SiblingTemp(path);
        try
        {
            // CreateNew throws rather than overwrite if the random temp name already exists.
            using (var stream = OpenCreateNew(temp, bufferSize))
                write(stream);

            MoveIntoPlace(temp, path);
        }
        catch
        {
            // The temp is removed on any failure and the original exception rethrown.
            TryDelete(temp);
            throw;
        }
    }

    static FileStream OpenCreateNew(string path, int bufferSize)
        => new(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, bufferSize);

    /// <summary>Moves, replacing the destination if there is one, retrying while another process briefly holds it.</summary>
    public static void MoveIntoPlace(string source, string destination)
    {
        // Retries up to 8 times on a sharing violation, sleeping 50, 100 … 400 ms, 1.8 s in all.
        // The ninth failure, or any other error, propagates.
        for (var retry = 0; ; retry++)
        {
            try
            {
                // Checked on every attempt, so a destination that appears or vanishes between
                // retries gets the right call.
                if (!File.Exists(destination))
                {
                    File.Move(source, destination);
                }
                else
                {
                    // No backup path, so no copy of the old file is kept.
                    File.Replace(source, destination, null);
                }
                return;
            }
            catch (IOException e) when (e.HResult == SharingViolation && retry < 8)
            {
                // Something — an indexer, a thumbnailer — briefly holds the file.
                Thread.Sleep(50 * (retry + 1));
            }
        }
    }

    /// <summary>Same directory as the destination, so the swap stays inside one filesystem and never crosses a drive.</summary>
    public static string SiblingTemp(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // Eight hex characters of a fresh GUID keep concurrent saves' temps apart, e.g.
        // "shot.png.xxxxxxxx.tmp".
        var name = Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        return string.IsNullOrEmpty(directory) ? name : Path.Combine(directory, name);
    }

    static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch { }
    }
}
