/*
 * Runs the annotation model and services through xUnit checks. The areas covered are Annotation
 * hit boxes under offset and point mapping, NumberStamp parsing, sizing and colours, BraceShape
 * geometry, NumberAlign snapping and gap hints, pixel comparisons of AnnotationRenderer and
 * DisplayMips output, and the independence of EditorDocument.Clone copies. Theories draw their
 * rows from AnnoKind itself, so each enum value is exercised. Rendering tests compare against the
 * Checker bitmap, and each test that builds an EditorDocument ends with Clear to release its
 * bitmaps.
 */
using SkiaSharp;
using WelneRix.Models;
using WelneRix.Services;
using Xunit;

namespace Galrarel.Tests;

// The editor's annotation tools below the window: objects, number stamps, braces, alignment,
// drawing and the copies the undo steps rest on.
public class ToolTests
{
    /// <summary>
    /// Compares each coordinate within an inclusive band, so float geometry such as a brace tip can
    /// differ slightly from the exact value.
    /// </summary>
    private static void AssertNear(SKPoint want, SKPoint got, float tolerance = 0.01f)
    {
        Assert.InRange(got.X, want.X - tolerance, want.X + tolerance);
        Assert.InRange(got.Y, want.Y - tolerance, want.Y + tolerance);
    }

    /// <summary>
    /// One row per AnnoKind value, so a kind added to the enum joins the theory automatically.
    /// </summary>
    public static IEnumerable<object[]> Kinds => Enum.GetValues<AnnoKind>().Select(k => new object[] { k });

    [Theory]
    [MemberData(nameof(Kinds))]
    public void HitBoundsFollowOffsetAndMapPointsForEveryKind(AnnoKind kind)
    {
        // Every field is set for every kind, even ones a kind may ignore; only Freehand gets
        // points, so other kinds see an empty list.
        var o = new Annotation
        {
            Kind = kind,
            A = new SKPoint(40, 30),
            B = new SKPoint(10, 70),
            CalloutTip = new SKPoint(60, 50),
            Points = kind == AnnoKind.Freehand ? [new(5, 5), new(25, 45), new(15, 20)] : [],
            Bounds = new SKRect(12, 14, 52, 44),
        };
        // Line box from A(40,30) and B(10,70) is left 10, top 30, right 40, bottom 70; the brace
        // box reaches to the tip's x of 60; Freehand takes the extremes of its three points.
        var want = kind switch
        {
            // Endpoints in either order give a box with positive sides.
            AnnoKind.Line or AnnoKind.Arrow => new SKRect(10, 30, 40, 70),
            AnnoKind.Brace => new SKRect(10, 30, 60, 70),
            AnnoKind.Freehand => new SKRect(5, 5, 25, 45),
            _ => new SKRect(12, 14, 52, 44),
        };
        Assert.Equal(want, o.HitBounds());

        // Ten left and five down: the Line box (10,30,40,70) becomes (0,35,30,75).
        o.Offset(-10, 5);
        Assert.Equal(new SKRect(want.Left - 10, want.Top + 5, want.Right - 10, want.Bottom + 5), o.HitBounds());

        // A quarter turn clockwise of a 100 px high image, as the image commands map objects.
        var before = o.HitBounds();
        // Maps (x, y) to (100 - y, x); the Line box (0,35,30,75) becomes (25,0,65,30), which holds
        // only if every stored point moves, Bounds corners and callout tip included.
        o.MapPoints(p => new SKPoint(100 - p.Y, p.X));
        Assert.Equal(new SKRect(100 - before.Bottom, before.Left, 100 - before.Top, before.Right), o.HitBounds());

        // Freehand without points falls back to Bounds.
        if (kind == AnnoKind.Freehand)
            Assert.Equal(new SKRect(1, 2, 3, 4), new Annotation { Kind = kind, Bounds = new SKRect(1, 2, 3, 4) }.HitBounds());
    }

    [Theory]
    [InlineData(" 42 ", 42)]
    [InlineData("99", 99)]
    [InlineData("0", null)]
    [InlineData("007", null)]
    [InlineData("٣", null)]
    [InlineData("  ", null)]
    [InlineData(null, null)]
    public void NextNumberParsesOneToNinetyNineOnly(string? text, int? want)
    {
        // Whether parsing succeeds must match whether a value is expected; the value is compared
        // only on success.
        bool ok = NumberStamp.TryParse(text, out int value);
        Assert.Equal(want != null, ok);
        if (ok) Assert.Equal(want, value);
    }

    [Fact]
    public void NumberStampSizesStayInsideTheStampAtAnyDiameter()
    {
        // Starts at zero so the first size passes the ordering check.
        float previous = 0;
        // Under a diameter of 10 (a shrunken image) the font size used to throw.
        foreach (float d in new[] { 4f, 9f, NumberStamp.DiameterMin, NumberStamp.DefaultDiameter, NumberStamp.DiameterMax })
        {
            float size = NumberStamp.FontSizeFor(d);
            // The floor is 8 even for tiny stamps: at d = 9, 9 × 0.8 = 7.2, so the band collapses
            // to exactly 8.
            Assert.InRange(size, 8f, Math.Max(8f, d * 0.8f));
            // Sizes must not shrink from one entry of the list to the next, in the order given.
            Assert.True(size >= previous);
            previous = size;
        }
        // The ink is opaque; near-white ink gets the dark plate.
        var ink = NumberStamp.Ink(new SKColor(250, 250, 250, 128));
        // A half-transparent near-white colour comes back fully opaque, and that light ink is
        // paired with DarkDisk while a saturated red keeps Disk.
        Assert.Equal(255, ink.Alpha);
        Assert.Equal(NumberStamp.DarkDisk, NumberStamp.Plate(ink));
        Assert.Equal(NumberStamp.Disk, NumberStamp.Plate(NumberStamp.Ink(new SKColor(232, 17, 35))));
    }

    [Fact]
    public void BraceTipBoundsAndDistanceFollowItsDirection()
    {
        // Stacked ends at x = 20; only the tip's x counts, its stem reaches mid-span.
        SKPoint a = new(20, 10), b = new(20, 110), tip = new(50, 0);
        // Both ends share x = 20, so the pair counts as stacked and the span is 110 - 10 = 100.
        Assert.True(BraceShape.IsVertical(a, b));
        Assert.Equal(100f, BraceShape.Span(a, b));
        // The tip keeps its own x of 50 and takes the mid-span y (10 + 110) / 2 = 60.
        AssertNear(new SKPoint(50, 60), BraceShape.Tip(a, b, tip));
        Assert.Equal(new SKRect(20, 10, 50, 110), BraceShape.Bounds(a, b, tip));
        // Distance is near zero at an end and at the tip; a point 30 px right of the tip lies over
        // 25 away.
        Assert.True(BraceShape.Distance(a, a, b, tip) < 0.5f);
        Assert.True(BraceShape.Distance(new SKPoint(50, 60), a, b, tip) < 0.5f);
        Assert.True(BraceShape.Distance(new SKPoint(80, 60), a, b, tip) > 25f);

        // Side by side the roles swap; a tip on the ends' line gives the default stem, a third of
        // the span (capped at 80), downwards.
        SKPoint c = new(0, 40), d = new(200, 40);
        Assert.False(BraceShape.IsVertical(c, d));
        // For ends at y 40 spanning x 0 to 200, the tip sits at mid-span x 100 and below the ends'
        // line.
        AssertNear(new SKPoint(100, 108), BraceShape.Tip(c, d, c));
        // A diagonal tie counts as stacked.
        Assert.True(BraceShape.IsVertical(new SKPoint(0, 0), new SKPoint(5, 5)));
    }

    [Fact]
    public void SnapLinesUpNearbyCentresAndEdgesWithinTheThreshold()
    {
        // The target's edges are at x 100 and 140 with centre 120, and its vertical centre is 150.
        var targets = new[] { new SKRect(100, 100, 140, 200) };
        // Left edge, centre and right edge are all 5 off: the centre wins the tie.
        var moved = NumberAlign.Snap(new SKRect(105, 400, 145, 420), targets, 8, 8, out bool hasX, out float gx, out bool hasY, out _);
        // The moved rectangle's vertical centre 410 is far from anything at 100–200, so only x
        // snaps, shifting 5 left.
        Assert.True(hasX);
        Assert.False(hasY);
        Assert.Equal(120f, gx);
        Assert.Equal(new SKRect(100, 400, 140, 420), moved);

        // Past the threshold, or with the axis switched off, nothing moves.
        var far = new SKRect(160, 400, 200, 420);
        // The left edge at 160 is 20 past the target's right edge and the centre is 60 off, both
        // beyond 8.
        Assert.Equal(far, NumberAlign.Snap(far, targets, 8, 8, out hasX, out _, out _, out _));
        Assert.False(hasX);
        // An x threshold of 0 switches the axis off even at the 5 px offset that snapped above.
        Assert.Equal(new SKRect(105, 400, 145, 420), NumberAlign.Snap(new SKRect(105, 400, 145, 420), targets, 0, 8, out hasX, out _, out _, out _));
        Assert.False(hasX);

        // A vertical centre 10 off a number circle counts as 7.5, inside 8; off a text it does not.
        var beside = new SKRect(400, 150, 410, 170);
        // Centre y 160 is 10 from the target centre 150, beyond the threshold of 8.
        NumberAlign.Snap(beside, targets, 8, 8, out _, out _, out hasY, out _);
        Assert.False(hasY);
        // The trailing array marks the target as a number circle; the move of 10 up puts the
        // centre on 150, giving (400,140,410,160).
        moved = NumberAlign.Snap(beside, targets, 8, 8, out _, out _, out hasY, out float gy, [true]);
        Assert.True(hasY);
        Assert.Equal(150f, gy);
        Assert.Equal(new SKRect(400, 140, 410, 160), moved);
    }

    [Fact]
    public void GapHintsRepeatOrHalveTheSpacingOfTwoOthers()
    {
        // Centres at (100, 50) and (160, 50): 220 repeats their gap.
        var row = new[] { new SKRect(90, 40, 110, 60), new SKRect(150, 40, 170, 60) };
        // Centres 100 and 160 are 60 apart, so repeating the gap gives 220; the probe at 218 is 2
        // away, within 24. Both centres share y = 50, so no y hint appears.
        NumberAlign.NearestGap(row, new SKPoint(218, 300), 24, out bool hasX, out float x, out float distX,
            out bool hasY, out _, out _, out bool hasDiag, out _, out _);
        Assert.True(hasX);
        Assert.Equal((220f, 2f), (x, distX));
        Assert.False(hasY || hasDiag);

        // A diagonal pair offers diagonal points; one target alone offers nothing.
        var slope = new[] { new SKRect(-10, -10, 10, 10), new SKRect(90, 90, 110, 110) };
        // Centres (0,0) and (100,100) repeat to (200,200), about 7 px from the probe.
        NumberAlign.NearestGap(slope, new SKPoint(195, 205), 24, out _, out _, out _, out _, out _, out _, out hasDiag, out var diag, out _);
        Assert.True(hasDiag);
        AssertNear(new SKPoint(200, 200), diag);
        // A single target forms no pair, so no hint of any kind appears.
        NumberAlign.NearestGap(row[..1], new SKPoint(100, 50), 24, out hasX, out _, out _, out hasY, out _, out _, out hasDiag, out _, out _);
        Assert.False(hasX || hasY || hasDiag);
    }

    // Two grey tones in 2 px cells, opaque, so a mosaic visibly averages them.
    private static SKBitmap Checker()
    {
        // Unpremultiplied storage keeps SetPixel colours as given.
        var bmp = new SKBitmap(new SKImageInfo(200, 200, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        for (int y = 0; y < 200; y++)
            for (int x = 0; x < 200; x++)
                bmp.SetPixel(x, y, ((x / 2 + y / 2) & 1) == 0 ? new SKColor(100, 100, 100) : new SKColor(160, 160, 160));
        return bmp;
    }

    /// <summary>
    /// Text is left out, and Pixelate gets a second row with blackout on.
    /// </summary>
    public static IEnumerable<object[]> DrawnKinds =>
        Enum.GetValues<AnnoKind>().Where(k => k != AnnoKind.Text).Select(k => new object[] { k, false })
            .Append([AnnoKind.Pixelate, true]);

    [Theory]
    [MemberData(nameof(DrawnKinds))]
    public void RendererChangesPixelsWhereTheObjectLiesAndNowhereElse(AnnoKind kind, bool blackout)
    {
        // Supplies the picture for the Image kind; other kinds ignore it.
        var red = new SKBitmap(10, 10);
        red.Erase(SKColors.Red);
        var doc = new EditorDocument { Image = Checker() };
        doc.Objects.Add(new Annotation
        {
            Kind = kind,
            Blackout = blackout,
            StrokeWidth = 6,
            Stroke = new SKColor(232, 17, 35),
            A = new SKPoint(80, 70),
            B = new SKPoint(kind == AnnoKind.Brace ? 80 : 130, 130),
            CalloutTip = new SKPoint(110, 100),
            Points = [new(70, 70), new(130, 90), new(80, 130)],
            Bounds = new SKRect(70, 70, 130, 130),
            Text = "7",
            TextColor = NumberStamp.Ink(SKColors.Blue),
            Stamp = true,
            EmbeddedBitmap = red,
        });
        // The checker is opaque, so premultiplied output can be compared pixel for pixel with it.
        using var drawn = new SKBitmap(new SKImageInfo(200, 200, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Index -1, unlike the 0 used in the next test to select the first object.
        using (var canvas = new SKCanvas(drawn)) AnnotationRenderer.Draw(canvas, doc, -1, null);

        // Room for strokes and the soft shadows of lines, arrows and braces.
        var near = new SKRectI(40, 40, 160, 160);
        int inside = 0;
        for (int y = 0; y < 200; y++)
            for (int x = 0; x < 200; x++)
            {
                // Unchanged pixels are skipped; any changed pixel must lie inside the margin box.
                if (drawn.GetPixel(x, y) == doc.Image.GetPixel(x, y)) continue;
                Assert.True(near.Contains(x, y), $"{kind} changed ({x}, {y})");
                inside++;
            }
        // Over 100 changed pixels shows the object was actually drawn.
        Assert.True(inside > 100, $"{kind} changed {inside} pixels");
        doc.Clear();
    }

    [Fact]
    public void SelectedLineShowsItsWidthGrip()
    {
        var doc = new EditorDocument { Image = Checker() };
        doc.Objects.Add(new Annotation { Kind = AnnoKind.Line, A = new SKPoint(40, 100), B = new SKPoint(160, 100), StrokeWidth = 4 });
        // The grip position is computed from the line's ends and width, and the selected render
        // must paint it pure white.
        var grip = AnnotationRenderer.ArrowWidthHandle(doc.Objects[0].A, doc.Objects[0].B, 4, 1f, 1f);
        using var drawn = new SKBitmap(new SKImageInfo(200, 200, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(drawn)) AnnotationRenderer.Draw(canvas, doc, 0, null);
        Assert.Equal(SKColors.White, drawn.GetPixel((int)grip.X, (int)grip.Y));
        doc.Clear();
    }

    [Fact]
    public void ZoomedOutViewKeepsTheColoursOfAnRgbaPicture()
    {
        // The source uses RGBA order while the output is BGRA; swapped channels would turn red
        // into blue.
        using var full = new SKBitmap(new SKImageInfo(64, 64, SKColorType.Rgba8888, SKAlphaType.Premul));
        full.Erase(SKColors.Red);
        using var mips = DisplayMips.FromFull(full)!;
        using var drawn = new SKBitmap(new SKImageInfo(32, 32, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Drawing into 32 px halves the 64 px picture, so the zoomed-out path is taken.
        using (var canvas = new SKCanvas(drawn)) mips.Draw(canvas, SKRect.Create(0, 0, 32, 32), 32);
        Assert.Equal(SKColors.Red, drawn.GetPixel(16, 16));
    }

    [Fact]
    public void CloneLeavesTheEarlierStateUntouched()
    {
        var image = new SKBitmap(4, 4);
        image.Erase(SKColors.White);
        var picture = new SKBitmap(2, 2);
        picture.Erase(SKColors.Red);
        // Path, counter and flag are set so the copy's scalar fields can be checked too.
        var doc = new EditorDocument { Image = image, NextNumber = 3, Path = "/a.png", KeepObjects = true };
        doc.Objects.Add(new Annotation { Kind = AnnoKind.Freehand, Points = [new(1, 1), new(2, 2)] });
        doc.Objects.Add(new Annotation { Kind = AnnoKind.Image, EmbeddedBitmap = picture, Bounds = new SKRect(0, 0, 2, 2) });

        // The copy is then changed in its image, points, position, embedded picture and counter.
        var copy = doc.Clone();
        Assert.Equal(("/a.png", 3, true, 2), (copy.Path, copy.NextNumber, copy.KeepObjects, copy.Objects.Count));
        copy.Image!.SetPixel(0, 0, SKColors.Black);
        copy.Objects[0].Points.Add(new SKPoint(9, 9));
        copy.Objects[0].Offset(5, 5);
        copy.Objects[1].EmbeddedBitmap!.SetPixel(0, 0, SKColors.Blue);
        copy.NextNumber = 9;
        // Releasing the copy's bitmaps leaves the original's alive.
        copy.Clear();

        // Each assertion checks that one change to the copy did not reach the original.
        Assert.Equal(SKColors.White, doc.Image!.GetPixel(0, 0));
        Assert.Equal([new SKPoint(1, 1), new SKPoint(2, 2)], doc.Objects[0].Points);
        Assert.Equal(SKColors.Red, doc.Objects[1].EmbeddedBitmap!.GetPixel(0, 0));
        Assert.Equal((3, 2), (doc.NextNumber, doc.Objects.Count));
        // Releases the original's bitmaps, which the copy's Clear left alive.
        doc.Clear();
    }
}
