/*
 * Starts a second copy of the running executable as the PDF host and connects to it over a freshly
 * named pipe. Each call then exchanges one PdfWire request and its response. Open must succeed
 * before RenderThumb or RenderPage can return a bitmap, because the host answers Fail when no
 * document is open. Every call, and the pipe part of Dispose, runs under one lock so replies do
 * not interleave. Exceptions turn into Fail or null instead of propagating.
 */
using System.IO.Pipes;
using SkiaSharp;

namespace WelneRix.Services;

// The app's end of the PDF host pipe. One connection at a time (the
// pipe has one instance), each call a request then its response;
// calls are serialized by a lock.
internal sealed class PdfClient : IDisposable
{
    /// <summary>
    /// Dispose clears both fields; a null pipe makes Open return Fail and renders return null.
    /// </summary>
    private System.Diagnostics.Process? _proc;
    private NamedPipeClientStream? _pipe;
    private readonly object _gate = new();
    private bool _disposed;

    private PdfClient(System.Diagnostics.Process proc, NamedPipeClientStream pipe)
    {
        _proc = proc;
        _pipe = pipe;
    }

    /// <summary>
    /// Updated only by a successful Open; a failed or password answer leaves the previous count.
    /// </summary>
    public int PageCount { get; private set; }

    public static PdfClient? Start()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
            return null;
        // Unique per process instance; the host also gets our PID so it
        // exits when we do.
        var name = "Galrarel.Pdf." + Guid.NewGuid().ToString("N");
        System.Diagnostics.Process? proc;
        try
        {
            proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"{PdfHost.Arg} {name} {Environment.ProcessId}",
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
            });
        }
        catch
        {
            return null;
        }
        if (proc == null)
            return null;
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut);
        try
        {
            // Waits up to 10 seconds for the host to create its pipe. On failure the host and its
            // child processes are killed so no orphan keeps running.
            pipe.Connect(10_000);
        }
        catch
        {
            try
            {
                if (!proc.HasExited)
                    proc.Kill(true);
            }
            catch
            {
            }
            proc.Dispose();
            pipe.Dispose();
            return null;
        }
        return new PdfClient(proc, pipe);
    }

    public enum OpenKind
    {
        Ok,
        Password,
        Fail,
    }

    public OpenKind Open(string path, string? password)
    {
        lock (_gate)
        {
            if (_pipe == null)
                return OpenKind.Fail;
            try
            {
                PdfWire.WriteByte(_pipe, PdfWire.Open);
                PdfWire.WriteString(_pipe, path);
                // The host reads an empty password string as no password.
                PdfWire.WriteString(_pipe, password ?? "");
                _pipe.Flush();
                int r = PdfWire.ReadByte(_pipe);
                if (r == PdfWire.Ok)
                {
                    PageCount = PdfWire.ReadInt(_pipe);
                    return OpenKind.Ok;
                }
                return r == PdfWire.Password ? OpenKind.Password : OpenKind.Fail;
            }
            catch
            {
                return OpenKind.Fail;
            }
        }
    }

    public SKBitmap? RenderThumb(int index) => Render(PdfWire.Thumb, index);

    public SKBitmap? RenderPage(int index) => Render(PdfWire.Page, index);

    private SKBitmap? Render(byte op, int index)
    {
        lock (_gate)
        {
            if (_pipe == null)
                return null;
            try
            {
                PdfWire.WriteByte(_pipe, op);
                PdfWire.WriteInt(_pipe, index);
                _pipe.Flush();
                if (PdfWire.ReadByte(_pipe) != PdfWire.Ok)
                    return null;
                int w = PdfWire.ReadInt(_pipe);
                int h = PdfWire.ReadInt(_pipe);
                if (w < 1 || h < 1)
                    return null;
                // Anything over 16 MP is drained from the pipe and
                // refused, so the stream stays in step with the host.
                long px = (long)w * h;
                // Example: a 5000 by 4000 reply is 20 million pixels, above the 2048*2048*4 limit,
                // so its 80 million bytes are read and dropped. The guard on px*4 keeps that byte
                // count from overflowing a long.
                if (px > 2048L * 2048 * 4)
                {
                    if (px <= long.MaxValue / 4)
                        PdfWire.Discard(_pipe, px * 4);
                    return null;
                }
                // The checked multiplication throws on int overflow, and the catch below turns
                // that into null.
                var data = new byte[checked(w * 4 * h)];
                PdfWire.ReadExact(_pipe, data);
                var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
                var dst = bmp.GetPixels();
                int rowBytes = bmp.RowBytes;
                int rowSrc = w * 4;
                // Skia may pad each row. When its stride differs from the packed width*4, the rows
                // are copied one at a time.
                if (rowBytes == rowSrc)
                {
                    System.Runtime.InteropServices.Marshal.Copy(data, 0, dst, data.Length);
                }
                else
                {
                    for (int y = 0; y < h; y++)
                        System.Runtime.InteropServices.Marshal.Copy(data, y * rowSrc,
                            dst + y * rowBytes, rowSrc);
                }
                return bmp;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Repeated calls return at once. Quit is sent best-effort, then the host gets three seconds to
    /// exit before its process tree is killed. That wait happens after the lock is released.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            try
            {
                if (_pipe is { IsConnected: true })
                {
                    PdfWire.WriteByte(_pipe, PdfWire.Quit);
                    _pipe.Flush();
                }
            }
            catch
            {
            }
            _pipe?.Dispose();
            _pipe = null;
        }
        var proc = _proc;
        _proc = null;
        if (proc == null)
            return;
        try
        {
            if (!proc.WaitForExit(3000))
                proc.Kill(true);
        }
        catch
        {
        }
        finally
        {
            proc.Dispose();
        }
    }
}
