using SkiaSharp;

namespace WelneRix.Models;

/// <summary>A single drawable object stored in document space (image pixels).</summary>
public sealed class Annotation
{
    /// <summary>
    /// Highlighter opacity (about 78%) so the image underneath shows through.
    /// </summary>
    public const byte HighlightAlpha = 200;

    public AnnoKind Kind { get; set; } = AnnoKind.Rect;
    public SKColor Stroke { get; set; } = new(245, 38, 130);
    public SKColor Fill { get; set; } = new(255, 232, 0, 200);
    public float StrokeWidth { get; set; } = 8f;

    /// <summary>Freehand / highlighter / eraser vertices.</summary>
    public List<SKPoint> Points { get; set; } = new();
    /// <summary>Line / arrow endpoints.</summary>
    public SKPoint A { get; set; }
    public SKPoint B { get; set; }
    public SKRect Bounds { get; set; }

    /// <summary>Text content when <see cref="Kind"/> is <see cref="AnnoKind.Text"/>.</summary>
    public string? Text { get; set; } = "";
    public string? FontFamily { get; set; } = "Yu Gothic UI";
    /// <summary>Glyph height in document pixels.</summary>
    public float FontSize { get; set; } = 28f;
    public bool Bold { get; set; } = true;

    /// <summary>Shape behind the caption. <see cref="TextShape.Plain"/> = classic text.</summary>
    public TextShape TextShape { get; set; }

    /// <summary>Arrow head style for <see cref="AnnoKind.Arrow"/>.</summary>
    public ArrowStyle ArrowStyle { get; set; }

    /// <summary>Hide the image inside this text frame.</summary>
    public bool Blackout { get; set; }

    /// <summary>How the imported image shows through behind hide-box label text only.
    /// Default 255 = fully opaque (hides art). Independent of box fill / shape fill.</summary>
    public byte ImageOpacity { get; set; } = 255;

    /// <summary>Balloon tail tip in document space (only for <see cref="TextShape.Callout"/>).</summary>
    public SKPoint CalloutTip { get; set; }

    /// <summary>Thin border inside the text frame (speech-bubble style).</summary>
    public bool ShowBorder { get; set; }

    /// <summary>Caption text colour.</summary>
    public SKColor TextColor { get; set; } = SKColors.White;
    public SKColor BoxFill { get; set; } = new(0, 0, 0, 0);
    public SKColor BorderColor { get; set; } = new(232, 17, 35);
    public float BorderWidth { get; set; } = 3f;
    public float Pad { get; set; } = 10f;
    /// <summary>Per-object multiplier for the text outline width.</summary>
    public float OutlineScale { get; set; } = 1f;
    /// <summary>Colour stroke behind the caption. Independent per object.</summary>
    public bool ShowTextOutline { get; set; } = true;
    public SKColor TextOutlineColor { get; set; } = new(245, 38, 130);
    /// <summary>Soft drop shadow behind the caption. Independent per object.</summary>
    public bool ShowTextShadow { get; set; } = true;
    /// <summary>Marker badge drawn as a stamp.</summary>
    public bool Stamp { get; set; }

    /// <summary>Picture annotation: embedded source bitmap.</summary>
    public SKBitmap? EmbeddedBitmap { get; set; }

    /// <summary>
    /// Deep copy. Points and the embedded bitmap are copied so the clone can be disposed on its
    /// own.
    /// </summary>
    public Annotation Clone() => new()
    {
        Kind = Kind,
        Stroke = Stroke,
        Fill = Fill,
        StrokeWidth = StrokeWidth,
        Points = new List<SKPoint>(Points),
        A = A,
        B = B,
        Bounds = Bounds,
        Text = Text,
        FontFamily = FontFamily,
        FontSize = FontSize,
        Bold = Bold,
        TextShape = TextShape,
        ArrowStyle = ArrowStyle,
        Blackout = Blackout,
        ImageOpacity = ImageOpacity,
        CalloutTip = CalloutTip,
        TextColor = TextColor,
        BoxFill = BoxFill,
        BorderColor = BorderColor,
        BorderWidth = BorderWidth,
        ShowBorder = ShowBorder,
        Pad = Pad,
        OutlineScale = OutlineScale,
        ShowTextOutline = ShowTextOutline,
        TextOutlineColor = TextOutlineColor,
        ShowTextShadow = ShowTextShadow,
        Stamp = Stamp,
        EmbeddedBitmap = EmbeddedBitmap?.Copy()
    };

    public void DisposeEmbedded()
    {
        EmbeddedBitmap?.Dispose();
        EmbeddedBitmap = null;
    }

    /// <summary>
    /// Lines and arrows use the box spanned by A and B. Braces also include CalloutTip. Freehand uses
    /// its points. Everything else, including Freehand with no points, uses Bounds.
    /// </summary>
    public SKRect HitBounds()
    {
        switch (Kind)
        {
            case AnnoKind.Line:
            case AnnoKind.Arrow:
                // Size comes from the absolute difference, so any endpoint order gives a rect with
                // positive width and height.
                return SKRect.Create(
                    MathF.Min(A.X, B.X), MathF.Min(A.Y, B.Y),
                    MathF.Abs(B.X - A.X), MathF.Abs(B.Y - A.Y));
            case AnnoKind.Brace:
            {
                float minX = MathF.Min(A.X, MathF.Min(B.X, CalloutTip.X));
                float minY = MathF.Min(A.Y, MathF.Min(B.Y, CalloutTip.Y));
                float maxX = MathF.Max(A.X, MathF.Max(B.X, CalloutTip.X));
                float maxY = MathF.Max(A.Y, MathF.Max(B.Y, CalloutTip.Y));
                return new SKRect(minX, minY, maxX, maxY);
            }
            case AnnoKind.Freehand when Points.Count > 0:
            {
                float minX = Points[0].X, minY = Points[0].Y, maxX = minX, maxY = minY;
                foreach (var p in Points)
                {
                    minX = MathF.Min(minX, p.X);
                    maxX = MathF.Max(maxX, p.X);
                    minY = MathF.Min(minY, p.Y);
                    maxY = MathF.Max(maxY, p.Y);
                }

                return new SKRect(minX, minY, maxX, maxY);
            }
            default:
                return Bounds;
        }
    }

    /// <summary>
    /// Every positional field moves, whatever the kind, so switching Kind later keeps positions
    /// consistent.
    /// </summary>
    public void Offset(float dx, float dy)
    {
        for (int i = 0; i < Points.Count; i++)
            Points[i] = new SKPoint(Points[i].X + dx, Points[i].Y + dy);
        A = new SKPoint(A.X + dx, A.Y + dy);
        B = new SKPoint(B.X + dx, B.Y + dy);
        CalloutTip = new SKPoint(CalloutTip.X + dx, CalloutTip.Y + dy);
        Bounds = Bounds.OffsetCopy(dx, dy);
    }

    /// <summary>Apply an affine transform to points; Text boxes stay axis-aligned.</summary>
    public void MapPoints(Func<SKPoint, SKPoint> map)
    {
        for (int i = 0; i < Points.Count; i++)
            Points[i] = map(Points[i]);
        A = map(A);
        B = map(B);
        CalloutTip = map(CalloutTip);
        // Only two opposite corners are mapped, so under rotation the box is rebuilt from them and
        // stays axis-aligned.
        var corner = map(new SKPoint(Bounds.Left, Bounds.Top));
        var farCorner = map(new SKPoint(Bounds.Right, Bounds.Bottom));
        Bounds = SKRect.Create(
            MathF.Min(corner.X, farCorner.X), MathF.Min(corner.Y, farCorner.Y),
            MathF.Abs(farCorner.X - corner.X), MathF.Abs(farCorner.Y - corner.Y));
    }
}

internal static class AnnotationExtensions
{
    public static SKRect OffsetCopy(this SKRect r, float dx, float dy) =>
        new(r.Left + dx, r.Top + dy, r.Right + dx, r.Bottom + dy);
}
