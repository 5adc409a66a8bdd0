/*
 * Runs inside the child process started by PdfClient. TryArgs pulls the pipe name and parent
 * process id from the command line. Serve opens a single-instance server pipe, waits for the one
 * client, then loops reading an opcode and its arguments and writing the reply. At most one
 * PdfSource is open at a time: each Open disposes the previous one, Thumb and Page render from the
 * current one, and the finally block disposes whatever remains. A watcher task cancels the wait
 * for a client when the parent process ends.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using SkiaSharp;

namespace WelneRix.Services;

// The PDF process. Same executable with "--pdf-host <pipe> <parentPid>":
// one pipe instance, one request at a time until quit or parent exit,
// so PDF rendering runs outside the UI process.
internal static class PdfHost
{
    public const string Arg = "--pdf-host";

    /// <summary>
    /// Only the first occurrence of the flag is examined. Example: ["--pdf-host", "abc", "1234"]
    /// gives pipe abc and parentPid 1234. Without a third argument, or with a non-numeric one,
    /// parentPid stays 0 and Serve starts no parent watcher.
    /// </summary>
    public static bool TryArgs(string[] args, out string pipe, out int parentPid)
    {
        pipe = "";
        parentPid = 0;
        for (int i = 0; i < args.Length; i++)
        {
            if (!args[i].Equals(Arg, StringComparison.OrdinalIgnoreCase))
                continue;
            if (i + 1 >= args.Length)
                return false;
            pipe = args[i + 1];
            // Reject empty names and names with path separators.
            if (pipe.Length == 0 || pipe.IndexOfAny(['\\', '/']) >= 0)
                return false;
            if (i + 2 < args.Length && int.TryParse(args[i + 2], out var pid))
                parentPid = pid;
            return true;
        }
        return false;
    }

    public static void Serve(string pipeName, int parentPid)
    {
        using var pipe = new NamedPipeServerStream(
            pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
        using var cts = new CancellationTokenSource();
        if (parentPid > 0)
        {
            _ = Task.Run(() => ExitWhenParentEnds(parentPid, cts));
        }
        try
        {
            // Parent exit cancels the wait.
            pipe.WaitForConnectionAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch
        {
            // Cancellation, or any other failure before a client connects, ends the host without
            // serving.
            return;
        }
        PdfSource? src = null;
        try
        {
            while (!cts.IsCancellationRequested && pipe.IsConnected)
            {
                int op;
                try
                {
                    // End of stream, as when the client closes its end, ends the loop normally.
                    op = PdfWire.ReadByte(pipe);
                }
                catch
                {
                    break;
                }
                if (op == PdfWire.Quit)
                    break;
                try
                {
                    switch (op)
                    {
                        case PdfWire.Open:
                        {
                            // The previous document is released before the new path is read, so
                            // after a failed open any render request answers Fail.
                            src?.Dispose();
                            src = null;
                            var path = PdfWire.ReadString(pipe);
                            var password = PdfWire.ReadString(pipe);
                            PdfOpenResult result;
                            try
                            {
                                // An empty password on the wire means none.
                                result = PdfRaster.TryOpen(path, password.Length == 0 ? null : password);
                            }
                            catch
                            {
                                // An open that throws answers like a failed open.
                                PdfWire.WriteByte(pipe, PdfWire.Fail);
                                pipe.Flush();
                                break;
                            }
                            if (result.Source != null)
                            {
                                src = result.Source;
                                PdfWire.WriteByte(pipe, PdfWire.Ok);
                                PdfWire.WriteInt(pipe, src.PageCount);
                            }
                            else
                            {
                                // NeedsPassword picks between the two failure statuses; no page
                                // count follows either one.
                                PdfWire.WriteByte(pipe, result.NeedsPassword
                                    ? PdfWire.Password
                                    : PdfWire.Fail);
                            }
                            pipe.Flush();
                            break;
                        }
                        case PdfWire.Thumb:
                        case PdfWire.Page:
                        {
                            // The index is always read, even with no open document, so the next
                            // opcode starts at the right byte.
                            var index = PdfWire.ReadInt(pipe);
                            if (src == null)
                            {
                                PdfWire.WriteByte(pipe, PdfWire.Fail);
                                pipe.Flush();
                            }
                            else
                            {
                                SKBitmap bmp;
                                try
                                {
                                    bmp = op == PdfWire.Thumb
                                        ? src.RenderThumb(index)
                                        : src.RenderPage(index);
                                }
                                catch
                                {
                                    // A failed render answers Fail instead
                                    // of ending the host.
                                    PdfWire.WriteByte(pipe, PdfWire.Fail);
                                    pipe.Flush();
                                    break;
                                }
                                // WriteBitmap writes the Ok status, size and pixels itself, and
                                // the bitmap is disposed once it has been sent.
                                using (bmp)
                                    PdfWire.WriteBitmap(pipe, bmp);
                                pipe.Flush();
                            }
                            break;
                        }
                        // An unknown opcode ends serving; the finally block still releases the
                        // document.
                        default:
                            return;
                    }
                }
                catch
                {
                    return;
                }
            }
        }
        finally
        {
            src?.Dispose();
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id. That case is treated
    /// like a parent that has already exited, so cancellation still happens. Any other failure
    /// returns without cancelling.
    /// </summary>
    private static void ExitWhenParentEnds(int parentPid, CancellationTokenSource cts)
    {
        try
        {
            using var parent = Process.GetProcessById(parentPid);
            parent.WaitForExit();
        }
        catch (ArgumentException)
        {
        }
        catch
        {
            return;
        }
        try
        {
            cts.Cancel();
        }
        catch
        {
        }
    }
}

// Wire protocol between the app and the host. Requests are answered in
// the order they arrive on one connection; the host serves one client.
// Byte: 0 ok, 1 need password, 2 fail. Open answers (ok, pageCount) or a
// status byte; render requests answer (ok, w, h, bgra) or a status byte.
internal static class PdfWire
{
    /// <summary>
    /// These are the request opcodes sent by the client. The reply statuses below reuse the same
    /// numbers but are only read from replies.
    /// </summary>
    public const byte Open = 1;
    public const byte Thumb = 2;
    public const byte Page = 3;
    public const byte Quit = 4;

    public const byte Ok = 0;
    public const byte Password = 1;
    public const byte Fail = 2;

    public static void WriteByte(Stream stream, byte value) => stream.WriteByte(value);

    /// <summary>
    /// Stream.ReadByte returns -1 at end of stream. Turning that into an exception lets callers
    /// treat a closed pipe like any other failure.
    /// </summary>
    public static int ReadByte(Stream stream)
    {
        int value = stream.ReadByte();
        if (value < 0)
            throw new EndOfStreamException();
        return value;
    }

    /// <summary>
    /// Integers are always four bytes, little-endian.
    /// </summary>
    public static void WriteInt(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        stream.Write(bytes);
    }

    public static int ReadInt(Stream stream)
    {
        Span<byte> bytes = stackalloc byte[4];
        ReadExact(stream, bytes);
        return System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes);
    }

    /// <summary>
    /// The prefix is the UTF-8 byte count, not the character count: "é" is sent as length 2
    /// followed by two bytes.
    /// </summary>
    public static void WriteString(Stream stream, string value)
    {
        var utf8 = System.Text.Encoding.UTF8.GetBytes(value);
        WriteInt(stream, utf8.Length);
        stream.Write(utf8);
    }

    public static string ReadString(Stream stream)
    {
        int n = ReadInt(stream);
        // Negative lengths and lengths over 1,000,000 bytes are rejected before allocating.
        if (n < 0 || n > 1_000_000)
            throw new InvalidDataException();
        var bytes = new byte[n];
        ReadExact(stream, bytes);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Strips any row padding so exactly width*4*height bytes follow the Ok, width and height
    /// header, in the order PdfClient reads them.
    /// </summary>
    public static void WriteBitmap(Stream stream, SKBitmap bmp)
    {
        int width = bmp.Width;
        int height = bmp.Height;
        int rowBytes = width * 4;
        var packed = new byte[rowBytes * height];
        var src = bmp.GetPixels();
        int srcRowBytes = bmp.RowBytes;
        if (srcRowBytes == rowBytes)
        {
            System.Runtime.InteropServices.Marshal.Copy(src, packed, 0, packed.Length);
        }
        else
        {
            for (int y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(
                    src + y * srcRowBytes, packed, y * rowBytes, rowBytes);
        }
        WriteByte(stream, Ok);
        WriteInt(stream, width);
        WriteInt(stream, height);
        stream.Write(packed);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until dest is full, staging
    /// through a pooled buffer of at most 1 MiB. A zero-byte read before that throws.
    /// </summary>
    public static void ReadExact(Stream stream, Span<byte> dest)
    {
        var chunk = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Min(dest.Length, 1 << 20));
        try
        {
            int done = 0;
            while (done < dest.Length)
            {
                int read = stream.Read(chunk, 0, Math.Min(chunk.Length, dest.Length - done));
                if (read == 0)
                    throw new EndOfStreamException();
                chunk.AsSpan(0, read).CopyTo(dest[done..]);
                done += read;
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(chunk);
        }
    }

    /// <summary>
    /// Reads and drops count bytes in 1 MiB steps so a refused payload is consumed; zero or
    /// negative counts do nothing.
    /// </summary>
    public static void Discard(Stream stream, long count)
    {
        if (count < 1)
            return;
        var chunk = System.Buffers.ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            while (count > 0)
            {
                int read = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, count));
                if (read == 0)
                    throw new EndOfStreamException();
                count -= read;
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(chunk);
        }
    }
}
