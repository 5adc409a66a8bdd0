/*
 * Saves an editing project inside an ordinary PNG and reads it back. Write flattens the document
 * for normal viewers, bakes the redactions into a full-size copy, serializes the objects that are
 * not yet baked to JSON, and puts the header, JSON and baked PNG into one private chunk placed
 * just before IEND. TryRead walks the chunks up to IEND, checks the header, sizes and object
 * count, then decodes the JSON and the image and rebuilds each annotation. If any object fails,
 * the whole load fails. Both sides share the big-endian helpers, the chunk walk and the CRC.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using SkiaSharp;
using Galrarel.Shared.Services;
using WelneRix.Models;

namespace WelneRix.Services;

// Project PNG: a viRo chunk is inserted just before the IEND of an ordinary flattened PNG.
// viRo holds: "VRN" + version (1B) + JSON length (4B BE) + JSON (objects for re-editing) + the full-size PNG with the redactions baked in.
public static class ProjectPng
{
    /// <summary>
    /// Written at offset 3 of the chunk. TryRead rejects any other value, so changing it stops
    /// files that carry the old value from loading.
    /// </summary>
    private const int Version = 1;
    /// <summary>
    /// Size limit for the whole chunk payload, applied both on save and on load. 96 × 1024 × 1024 =
    /// 100,663,296 bytes.
    /// </summary>
    private const int MaxChunk = 96 * 1024 * 1024;
    private const int MaxObjects = 4000;
    /// <summary>
    /// A side longer than this is refused when saving, and a decoded image with such a side is
    /// refused when loading.
    /// </summary>
    private const int MaxSide = 16384;
    /// <summary>
    /// Lets NaN or Infinity in float fields serialize as named strings. Without it, writing them
    /// would throw.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>
    /// Compared against the first eight bytes of a file before any chunk walk starts.
    /// </summary>
    private static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
    /// <summary>
    /// PNG naming treats a lowercase first letter as an ancillary chunk, so decoders that do not
    /// know this type skip it and just show the flattened image.
    /// </summary>
    private static readonly byte[] ChunkType = { (byte)'v', (byte)'i', (byte)'R', (byte)'o' };

    /// <summary>The decoded viRo chunk. The caller disposes Image/Objects.</summary>
    public sealed class Loaded
    {
        /// <summary>
        /// Already normalized by TryRead. Ownership passes to whoever receives the Loaded.
        /// </summary>
        public required SKBitmap Image { get; init; }
        public required List<Annotation> Objects { get; init; }
        /// <summary>
        /// TryRead clamps this to 1..100.
        /// </summary>
        public int NextNumber { get; init; } = 1;
    }

    /// <summary>Decodes the viRo chunk if there is one. false when it is missing or broken.</summary>
    public static bool TryRead(string path, out Loaded? loaded)
    {
        // Every false return leaves this null.
        loaded = null;
        try
        {
            // Only the extension is checked here. A project saved under another extension is never
            // opened as one.
            if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return false;
            // Eight bytes are the minimum: three letters, one version byte and a four-byte JSON
            // length.
            if (!TryChunk(File.ReadAllBytes(path), out var j) || j.Length is < 8 or > MaxChunk) return false;
            if (j[0] != (byte)'V' || j[1] != (byte)'R' || j[2] != (byte)'N' || j[3] != Version) return false;
            // n is the JSON length. For example, a 1000-byte chunk with n = 300 has its JSON at
            // bytes 8..307 and the image from byte 308. Values below 2 are rejected because even
            // "{}" takes two bytes.
            int n = ReadBe(j, 4);
            if (n < 2 || 8 + n > j.Length) return false;

            // Malformed JSON throws and ends in the catch below as false.
            var payload = JsonSerializer.Deserialize<Payload>(j.AsSpan(8, n), JsonOpts);
            if (payload?.Objects == null || payload.Objects.Count > MaxObjects) return false;

            // Everything after the JSON is the baked full-size PNG.
            var img = SKBitmap.Decode(j.AsSpan(8 + n));
            if (img == null || img.Width is < 1 or > MaxSide || img.Height is < 1 or > MaxSide)
            {
                img?.Dispose();
                return false;
            }
            // A null result counts as "unchanged". When Normalize returns a different bitmap, the
            // original is disposed, so only one bitmap stays owned.
            var norm = ImageIO.Normalize(img) ?? img;
            if (!ReferenceEquals(norm, img)) img.Dispose();

            var objs = new List<Annotation>();
            foreach (var dto in payload.Objects)
            {
                var o = FromDto(dto);
                if (o == null) // An unknown kind or a damaged image drops the whole (no half-built state is handed on)
                {
                    // Embedded bitmaps from objects already rebuilt are released along with the
                    // base image before giving up.
                    foreach (var a in objs) a.DisposeEmbedded();
                    norm.Dispose();
                    return false;
                }
                objs.Add(o);
            }

            // Next is clamped before it is exposed, so a stored 0 becomes 1 and 250 becomes 100.
            loaded = new Loaded
            {
                Image = norm,
                Objects = objs,
                NextNumber = Math.Clamp(payload.Next, 1, 100)
            };
            return true;
        }
        catch
        {
            // Failures in reading, JSON, base64 or decoding all end here as a plain false.
            loaded = null;
            return false;
        }
    }

    /// <summary>
    /// Saves as a project. Viewers get the flattened image; viRo carries the JSON for re-editing and
    /// the full-size image with the redactions baked in. Redaction objects already baked are left out of the JSON.
    /// </summary>
    public static void Write(string path, EditorDocument doc)
    {
        // Both checks run before any encoding, so an unsuitable document fails without producing
        // output.
        if (doc.Image == null) throw new InvalidOperationException(Loc.T("io.noImage"));
        if (doc.Image.Width > MaxSide || doc.Image.Height > MaxSide)
            throw new InvalidOperationException(Loc.T("io.projectBig"));

        // A per-object flag list indexed like doc.Objects. The index pairs the two, which is why
        // Select keeps i alongside each object.
        var baked = AnnotationRenderer.BakedConcealment(doc);
        var payload = new Payload
        {
            Next = doc.NextNumber,
            // Objects already baked in are left out
            Objects = doc.Objects.Select((o, i) => (o, i)).Where(t => !baked[t.i])
                .Select(t => ToDto(t.o)).ToList()
        };
        // Counted after filtering, so redactions already baked do not count toward the object
        // limit.
        if (payload.Objects.Count > MaxObjects) throw new InvalidOperationException(Loc.T("io.projectMany"));

        // flat is what viewers show. crt goes into the chunk and becomes the base image on reload,
        // so baked redactions stay permanent in the project.
        using var flat = ImageIO.Flatten(doc);
        using var crt = BakeConcealment(doc);
        var meta = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOpts);
        using var crtData = crt.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException(Loc.T("io.badFormat"));
        using var flatData = flat.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException(Loc.T("io.badFormat"));
        var pngCrt = crtData.ToArray();
        var pngFlat = flatData.ToArray();

        // Layout example: a 120-byte JSON and a 5000-byte PNG give 5128 bytes, with the JSON at
        // 8..127 and the PNG from 128 on.
        var j = new byte[8 + meta.Length + pngCrt.Length];
        j[0] = (byte)'V'; j[1] = (byte)'R'; j[2] = (byte)'N'; j[3] = Version;
        WriteBe(j, 4, meta.Length);
        meta.CopyTo(j.AsSpan(8));
        pngCrt.CopyTo(j.AsSpan(8 + meta.Length));
        // This matches the read-side limit, so a chunk that gets written also passes TryRead's
        // size check.
        if (j.Length > MaxChunk) throw new InvalidOperationException(Loc.T("io.projectBig"));

        // The chunk goes into the flattened PNG's bytes, and nothing reaches disk unless every
        // earlier step succeeded.
        File.WriteAllBytes(path, InsertChunk(pngFlat, j));
    }

    /// <summary>Makes a copy of the full-size image with the redactions baked in.</summary>
    private static SKBitmap BakeConcealment(EditorDocument doc)
    {
        var img = doc.Image!;
        // Same size as the source, unpremultiplied BGRA, so pixels can be copied one-to-one.
        var bmp = new SKBitmap(new SKImageInfo(img.Width, img.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        using (var c = new SKCanvas(bmp))
        {
            c.Clear(SKColors.Transparent);
            // No antialiasing or filtering, and drawing at 0,0 keeps each source pixel unchanged
            // before the concealment is drawn over it.
            using var paint = new SKPaint { IsAntialias = false, FilterQuality = SKFilterQuality.None };
            c.DrawBitmap(img, 0, 0, paint);
            AnnotationRenderer.DrawConcealment(c, doc, bmp);
        }
        return bmp;
    }

    /// <summary>
    /// Splices the given data, wrapped as a chunk, directly before IEND. For example, a 1000-byte
    /// PNG with IEND at 988 plus a 62-byte chunk gives 1062 bytes, with IEND moved to 1050.
    /// </summary>
    private static byte[] InsertChunk(byte[] png, byte[] data)
    {
        // The minimum is the signature plus one chunk's 12 bytes of length, type and CRC.
        if (png.Length < Sig.Length + 12 || !png.AsSpan(0, Sig.Length).SequenceEqual(Sig))
            throw new InvalidOperationException(Loc.T("io.badFormat"));
        int iend = FindIend(png);
        byte[] ins = Chunk(data);
        var o = new byte[png.Length + ins.Length];
        png.AsSpan(0, iend).CopyTo(o);
        ins.CopyTo(o.AsSpan(iend));
        png.AsSpan(iend).CopyTo(o.AsSpan(iend + ins.Length));
        return o;
    }

    /// <summary>
    /// Returns the offset of IEND's length field. Each chunk takes 4 length + 4 type + data + 4 CRC
    /// bytes, so the walk advances by 12 + len.
    /// </summary>
    private static int FindIend(byte[] png)
    {
        int off = Sig.Length;
        while (off + 12 <= png.Length)
        {
            int len = ReadBe(png, off);
            // len < 0 is a huge length past the limit (2GB), wrapped round to a negative int.
            if (len < 0 || off + 12 + (long)len > png.Length) break;
            if (png[off + 4] == 'I' && png[off + 5] == 'E' && png[off + 6] == 'N' && png[off + 7] == 'D')
                return off;
            off += 12 + len;
        }
        // A truncated file, an overlong length or a missing IEND all end here.
        throw new InvalidOperationException(Loc.T("io.badFormat"));
    }

    /// <summary>
    /// Uses the same walk as FindIend but stops at IEND, so data after IEND is never read. It
    /// returns the first matching chunk only.
    /// </summary>
    private static bool TryChunk(byte[] png, out byte[] data)
    {
        data = Array.Empty<byte>();
        if (png.Length < Sig.Length + 12 || !png.AsSpan(0, Sig.Length).SequenceEqual(Sig)) return false;
        int off = Sig.Length;
        while (off + 12 <= png.Length)
        {
            int len = ReadBe(png, off);
            if (len < 0 || off + 12 + (long)len > png.Length) return false; // a negative int = past the limit (wrapped)
            var type = png.AsSpan(off + 4, 4);
            if (type.SequenceEqual(ChunkType)) { data = png.AsSpan(off + 8, len).ToArray(); return true; }
            if (type.SequenceEqual("IEND"u8)) return false;
            off += 12 + len;
        }
        return false;
    }

    /// <summary>
    /// Builds length, type, data and CRC in PNG chunk order.
    /// </summary>
    private static byte[] Chunk(byte[] data)
    {
        var o = new byte[12 + data.Length];
        WriteBe(o, 0, data.Length);
        ChunkType.CopyTo(o, 4);
        data.CopyTo(o, 8);
        // The CRC covers the type and data but not the length, as PNG defines, so a mismatch would
        // make readers reject the chunk.
        uint crc = Crc(o.AsSpan(4, 4 + data.Length));
        WriteBe(o, 8 + data.Length, crc);
        return o;
    }

    /// <summary>
    /// Bitwise table-free CRC, processing eight shifts per byte, with the usual pre- and
    /// post-inversion by all ones.
    /// </summary>
    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320u : c >> 1;
        }
        return c ^ 0xFFFFFFFF;
    }

    /// <summary>
    /// A first byte above 127 yields a negative int. The callers treat that as an invalid length.
    /// </summary>
    private static int ReadBe(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
    /// <summary>
    /// Reinterprets the int's bits, so negative values write their two's-complement bytes.
    /// </summary>
    private static void WriteBe(byte[] b, int i, int value) => WriteBe(b, i, unchecked((uint)value));
    private static void WriteBe(byte[] b, int i, uint value)
    {
        b[i] = (byte)(value >> 24); b[i + 1] = (byte)(value >> 16);
        b[i + 2] = (byte)(value >> 8); b[i + 3] = (byte)value;
    }

    private sealed class Payload
    {
        public int Next { get; set; } = 1;
        public List<ObjDto> Objects { get; set; } = new();
    }

    /// <summary>
    /// Colors are stored as packed ARGB uints, point lists as flat x,y float arrays, and the
    /// embedded image as base64 PNG text.
    /// </summary>
    private sealed class ObjDto
    {
        public int Kind { get; set; }
        public uint Stroke { get; set; }
        public uint Fill { get; set; }
        public float StrokeWidth { get; set; }
        public float[] Points { get; set; } = Array.Empty<float>();
        public float[] A { get; set; } = Array.Empty<float>();
        public float[] B { get; set; } = Array.Empty<float>();
        public float[] Bounds { get; set; } = Array.Empty<float>();
        public string? Text { get; set; }
        public string? FontFamily { get; set; }
        public float FontSize { get; set; }
        public bool Bold { get; set; }
        public int TextShape { get; set; }
        public int ArrowStyle { get; set; }
        public bool Blackout { get; set; }
        public float[] CalloutTip { get; set; } = Array.Empty<float>();
        public uint TextColor { get; set; }
        public uint BoxFill { get; set; }
        public uint BorderColor { get; set; }
        public float BorderWidth { get; set; }
        public bool ShowBorder { get; set; }
        public float Pad { get; set; }
        /// <summary>
        /// Defaults to 255, so JSON without this field loads fully opaque.
        /// </summary>
        public byte ImageOpacity { get; set; } = 255;
        public float OutlineScale { get; set; }
        public bool ShowTextOutline { get; set; }
        public uint TextOutlineColor { get; set; }
        public bool ShowTextShadow { get; set; }
        public bool Stamp { get; set; }
        public string? Bitmap { get; set; }
    }

    private static ObjDto ToDto(Annotation o) => new()
    {
        Kind = (int)o.Kind,
        Stroke = Pack(o.Stroke), Fill = Pack(o.Fill), StrokeWidth = o.StrokeWidth,
        Points = PackPoints(o.Points), A = PackPoint(o.A), B = PackPoint(o.B),
        Bounds = new[] { o.Bounds.Left, o.Bounds.Top, o.Bounds.Right, o.Bounds.Bottom },
        Text = o.Text, FontFamily = o.FontFamily, FontSize = o.FontSize, Bold = o.Bold,
        TextShape = (int)o.TextShape, ArrowStyle = (int)o.ArrowStyle, Blackout = o.Blackout,
        CalloutTip = PackPoint(o.CalloutTip), TextColor = Pack(o.TextColor), BoxFill = Pack(o.BoxFill),
        BorderColor = Pack(o.BorderColor), BorderWidth = o.BorderWidth, ShowBorder = o.ShowBorder,
        Pad = o.Pad, OutlineScale = o.OutlineScale, ShowTextOutline = o.ShowTextOutline,
        TextOutlineColor = Pack(o.TextOutlineColor), ShowTextShadow = o.ShowTextShadow,
        ImageOpacity = o.ImageOpacity, Stamp = o.Stamp, Bitmap = EncodeBitmap(o.EmbeddedBitmap)
    };

    // null = broken or past a limit (the caller drops the whole document)
    private static Annotation? FromDto(ObjDto o)
    {
        // Pixelate objects are refused outright, so a chunk containing one fails the whole load.
        if (o.Kind == (int)AnnoKind.Pixelate) return null;
        if (!Enum.IsDefined(typeof(AnnoKind), o.Kind)) return null; // an unknown kind is dropped
        SKBitmap? emb = null;
        if (!string.IsNullOrEmpty(o.Bitmap))
        {
            try
            {
                // Bad base64 throws a FormatException, and an undecodable image returns null. Both
                // discard the document.
                var src = SKBitmap.Decode(Convert.FromBase64String(o.Bitmap!));
                if (src == null) return null;
                emb = ImageIO.Normalize(src) ?? src;
                if (!ReferenceEquals(emb, src)) src.Dispose();
            }
            catch
            {
                return null;
            }
        }
        // An empty font family gets a fixed default. An unknown text shape or arrow style falls
        // back to default instead of failing.
        return new Annotation
        {
            Kind = (AnnoKind)o.Kind,
            Stroke = Unpack(o.Stroke), Fill = Unpack(o.Fill), StrokeWidth = o.StrokeWidth,
            Points = UnpackPoints(o.Points), A = UnpackPoint(o.A), B = UnpackPoint(o.B),
            Bounds = UnpackRect(o.Bounds),
            Text = o.Text ?? "", FontFamily = string.IsNullOrWhiteSpace(o.FontFamily) ? "Yu Gothic UI" : o.FontFamily!,
            FontSize = o.FontSize, Bold = o.Bold,
            TextShape = Enum.IsDefined(typeof(TextShape), o.TextShape) ? (TextShape)o.TextShape : default,
            ArrowStyle = Enum.IsDefined(typeof(ArrowStyle), o.ArrowStyle) ? (ArrowStyle)o.ArrowStyle : default,
            Blackout = o.Blackout, CalloutTip = UnpackPoint(o.CalloutTip),
            TextColor = Unpack(o.TextColor), BoxFill = Unpack(o.BoxFill), BorderColor = Unpack(o.BorderColor),
            BorderWidth = o.BorderWidth, ShowBorder = o.ShowBorder, Pad = o.Pad,
            OutlineScale = o.OutlineScale, ShowTextOutline = o.ShowTextOutline,
            TextOutlineColor = Unpack(o.TextOutlineColor), ShowTextShadow = o.ShowTextShadow,
            ImageOpacity = o.ImageOpacity, Stamp = o.Stamp, EmbeddedBitmap = emb
        };
    }

    /// <summary>
    /// Returns null when encoding fails, so the object is saved without an image rather than
    /// aborting the save.
    /// </summary>
    private static string? EncodeBitmap(SKBitmap? bmp)
    {
        if (bmp == null) return null;
        using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
        return data == null ? null : Convert.ToBase64String(data.ToArray());
    }

    /// <summary>
    /// For example, RGB 0x11,0x22,0x33 with alpha 0x80 packs to 0x80112233. Unpack reads the same
    /// byte positions back.
    /// </summary>
    private static uint Pack(SKColor c) => (uint)c.Alpha << 24 | (uint)c.Red << 16 | (uint)c.Green << 8 | c.Blue;
    private static SKColor Unpack(uint v) => new((byte)(v >> 16), (byte)(v >> 8), (byte)v, (byte)(v >> 24));
    private static float[] PackPoint(SKPoint p) => new[] { p.X, p.Y };
    /// <summary>
    /// A missing or short array yields (0,0).
    /// </summary>
    private static SKPoint UnpackPoint(float[]? p) => p == null || p.Length < 2 ? default : new SKPoint(p[0], p[1]);

    private static float[] PackPoints(List<SKPoint> points)
    {
        var a = new float[points.Count * 2];
        for (int i = 0; i < points.Count; i++) { a[i * 2] = points[i].X; a[i * 2 + 1] = points[i].Y; }
        return a;
    }

    /// <summary>
    /// An odd trailing value is dropped, so [1,2,3] gives the single point (1,2).
    /// </summary>
    private static List<SKPoint> UnpackPoints(float[]? a)
    {
        var list = new List<SKPoint>();
        if (a == null) return list;
        for (int i = 0; i + 1 < a.Length; i += 2) list.Add(new SKPoint(a[i], a[i + 1]));
        return list;
    }

    /// <summary>
    /// Reads Left, Top, Right, Bottom, the order ToDto writes them in. A short array gives an empty
    /// rect.
    /// </summary>
    private static SKRect UnpackRect(float[]? b) => b == null || b.Length < 4 ? default : new SKRect(b[0], b[1], b[2], b[3]);
}
