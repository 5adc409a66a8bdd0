using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galrarel.Shared.Services;
using SkiaSharp;
using WelneRix.Controls;
using WelneRix.Models;
using WelneRix.Services;

namespace WelneRix;

// Canvas input: what a click or a drag does with each tool, hit-testing and the selection's
// handles, snapping with its guides, the crop and clear-area rectangles with their ✓ / ×, and the
// commands on the selected object.
public partial class MainWindow
{
    /// <summary>What the pressed mouse is doing.</summary>
    private enum Gesture { None, Create, Object, Region }

    private Gesture _gesture;
    /// <summary>The object being drawn; the renderer shows it as its extra object.</summary>
    private Annotation? _draft;
    private SKPoint _dragStart;
    private HandleKind _handle;
    /// <summary>The dragged object's geometry when the drag began, with its width and the press's
    /// distance from its line.</summary>
    private (SKRect Bounds, SKPoint A, SKPoint B, SKPoint Tip, float Width, float Off) _orig;
    /// <summary>How far a move has shifted the object so far.</summary>
    private SKPoint _moved;
    /// <summary>The drag has changed the document, so its undo step is open.</summary>
    private bool _stepOpen;
    // Snapping engaged on an axis, so the wider exit band holds it.
    private bool _snapX, _snapY, _gapOn;
    private float? _guideX, _guideY;
    private SKPoint? _guideDot;
    /// <summary>The crop or clear-area rectangle in whole image pixels; after the drag it waits for
    /// ✓ or ×.</summary>
    private SKRect? _region;
    /// <summary>The tab that a pending text or area belongs to.</summary>
    private DocTab? _toolTab;
    private Button? _applyButton;
    private Button? _cancelButton;

    private SKRect? CropShown => _tool == ToolKind.Crop ? _region : null;

    private void WireCanvas()
    {
        CanvasScroll.MouseLeftButtonDown += Canvas_MouseDown;
        CanvasScroll.MouseMove += Canvas_MouseMove;
        CanvasScroll.MouseLeftButtonUp += (_, _) =>
        {
            EndGesture();
            // A stamp click without a pick opens the list here: a light-dismiss flyout opened while
            // the button is down closes again on its release.
            if (_tool == ToolKind.Stamp && _stampGlyph == null && _current is { Doc.Image: not null })
                OpenPopup(Rail.EmojiPopup);
        };
        // Losing the mouse mid-drag (another window, a dialog) ends the gesture where it stands.
        CanvasScroll.LostMouseCapture += (_, _) => EndGesture();
        // The toolbar takes no focus, so a click on it finishes a caption typed in place as a click
        // elsewhere does; an undo or a rotation would otherwise act on the document without it.
        ToolBarPanel.PreviewMouseLeftButtonDown += (_, _) => CommitInline();
        _applyButton = OverlayButton("\uE73E", ApplyRegion);
        _cancelButton = OverlayButton("\uE711", () =>
        {
            CancelRegion();
            ShowToolState();
            Repaint();
        });
    }

    private Button OverlayButton(string glyph, Action click)
    {
        var button = new Button { Style = (Style)FindResource("BarButton"), Content = glyph, Visibility = Visibility.Collapsed };
        button.SetResourceReference(BackgroundProperty, "ChromeBg");
        button.Click += (_, _) => click();
        Overlay.Children.Add(button);
        return button;
    }

    // ---- coordinates ----

    /// <summary>The canvas's top-left image corner in the frame, as PaintNow draws it.</summary>
    private Point ImageOrigin(float dip)
    {
        Point origin = CanvasExtent.TranslatePoint(new Point(0, 0), CanvasImage);
        return new Point(Math.Round(origin.X * dip), Math.Round(origin.Y * dip));
    }

    /// <summary>The mouse in image pixels.</summary>
    private SKPoint ToDoc(MouseEventArgs e)
    {
        float dip = DipScale, zoom = _current!.Zoom;
        Point origin = ImageOrigin(dip), m = e.GetPosition(CanvasImage);
        return new SKPoint((float)((m.X * dip - origin.X) / zoom), (float)((m.Y * dip - origin.Y) / zoom));
    }

    /// <summary>An image point over the canvas, in DIPs.</summary>
    private Point ToView(SKPoint p)
    {
        float dip = DipScale, zoom = _current!.Zoom;
        Point origin = ImageOrigin(dip);
        return new Point((origin.X + p.X * zoom) / dip, (origin.Y + p.Y * zoom) / dip);
    }

    /// <summary>A size of constant screen size in image pixels, as the renderer sizes its chrome.</summary>
    private float ChromeSize(float dipSize) => dipSize * Math.Max(DipScale, 0.5f) / Math.Max(_current?.Zoom ?? 1f, 0.05f);

    private Annotation? SelectedObject()
        => _current is { } tab && tab.Selected >= 0 && tab.Selected < tab.Doc.Objects.Count ? tab.Doc.Objects[tab.Selected] : null;

    private void SelectObject(int index)
    {
        if (_current is not { } tab) return;
        tab.Selected = index;
        _sliderStep = false;
        ShowToolState();
        Repaint();
    }

    // ---- mouse ----

    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_current is not { Doc.Image: { } image } tab) return;
        e.Handled = true;
        // Typing ends with a click elsewhere; that click does nothing more.
        if (_inlineBox != null)
        {
            CommitInline();
            return;
        }
        var p = ToDoc(e);
        _dragStart = p;
        switch (_tool)
        {
            case ToolKind.Select: SelectDown(tab, p, e.ClickCount); break;
            case ToolKind.Text: TextDown(tab, p); break;
            case ToolKind.Number: PlaceNumber(tab, p); break;
            case ToolKind.Stamp: PlaceStamp(tab, p); break;
            case ToolKind.MakeTransparent: FillAt(tab, image, p); break;
            case ToolKind.Crop:
            case ToolKind.ClearRegion:
                CancelRegion();
                _gesture = Gesture.Region;
                ShowToolState();
                break;
            default:
                _draft = NewDraft(p);
                _gesture = Gesture.Create;
                break;
        }
        if (_gesture != Gesture.None) CanvasScroll.CaptureMouse();
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_gesture == Gesture.None || _current is not { Doc.Image: { } image } tab) return;
        var p = ToDoc(e);
        bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        switch (_gesture)
        {
            case Gesture.Create: ShapeDraft(_draft!, p, shift); break;
            case Gesture.Object: DragObject(tab, p, shift); break;
            case Gesture.Region:
                // Whole pixels inside the image.
                float l = Math.Clamp(MathF.Round(Math.Min(_dragStart.X, p.X)), 0, image.Width);
                float t = Math.Clamp(MathF.Round(Math.Min(_dragStart.Y, p.Y)), 0, image.Height);
                float r = Math.Clamp(MathF.Round(Math.Max(_dragStart.X, p.X)), 0, image.Width);
                float b = Math.Clamp(MathF.Round(Math.Max(_dragStart.Y, p.Y)), 0, image.Height);
                _region = new SKRect(l, t, r, b);
                break;
        }
        Repaint();
    }

    /// <summary>The release: a drawn object joins the document (one undo step), a move or resize
    /// closes its step, an area waits for ✓ or ×.</summary>
    private void EndGesture()
    {
        var gesture = _gesture;
        if (gesture == Gesture.None) return;
        _gesture = Gesture.None;
        CanvasScroll.ReleaseMouseCapture();
        switch (gesture)
        {
            case Gesture.Create when _draft is { } draft && _current is { } tab:
                _draft = null;
                if (!BigEnough(draft)) break;
                BeginEdit();
                tab.Doc.Objects.Add(draft);
                EndEdit();
                break;
            case Gesture.Object when _stepOpen:
                _stepOpen = false;
                _guideX = _guideY = null;
                _guideDot = null;
                EndEdit();
                break;
            case Gesture.Region:
                if (_region is not { Width: >= 2, Height: >= 2 }) _region = null;
                ShowToolState();
                break;
        }
        _draft = null;
        Repaint();
    }

    // ---- drawing new objects ----

    private Annotation NewDraft(SKPoint p) => _tool switch
    {
        ToolKind.Line or ToolKind.Arrow => new Annotation
        {
            Kind = _tool == ToolKind.Line ? AnnoKind.Line : AnnoKind.Arrow,
            ArrowStyle = _arrowStyle, Stroke = _color, StrokeWidth = _strokeWidth, A = p, B = p,
        },
        ToolKind.Brace => new Annotation { Kind = AnnoKind.Brace, Stroke = _color, StrokeWidth = _strokeWidth, A = p, B = p, CalloutTip = p },
        ToolKind.Freehand => new Annotation { Kind = AnnoKind.Freehand, Stroke = _color, StrokeWidth = _strokeWidth, Points = [p] },
        ToolKind.Highlight => new Annotation { Kind = AnnoKind.Highlight, Fill = _color.WithAlpha(_highlightAlpha), Bounds = new SKRect(p.X, p.Y, p.X, p.Y) },
        ToolKind.Pixelate => new Annotation { Kind = AnnoKind.Pixelate, Blackout = _blackout, StrokeWidth = _mosaicGrain, Bounds = new SKRect(p.X, p.Y, p.X, p.Y) },
        _ => new Annotation
        {
            Kind = _tool == ToolKind.Ellipse ? AnnoKind.Ellipse : AnnoKind.Rect,
            Stroke = _color, StrokeWidth = _strokeWidth, Bounds = new SKRect(p.X, p.Y, p.X, p.Y),
        },
    };

    private void ShapeDraft(Annotation d, SKPoint p, bool shift)
    {
        switch (d.Kind)
        {
            case AnnoKind.Line:
            case AnnoKind.Arrow:
                d.B = p;
                break;
            case AnnoKind.Freehand:
                if (SKPoint.Distance(d.Points[^1], p) >= ChromeSize(1.5f)) d.Points.Add(p);
                break;
            case AnnoKind.Brace:
                ShapeBrace(d, _dragStart, p, shift);
                break;
            default:
                d.Bounds = new SKRect(Math.Min(_dragStart.X, p.X), Math.Min(_dragStart.Y, p.Y), Math.Max(_dragStart.X, p.X), Math.Max(_dragStart.Y, p.Y));
                break;
        }
    }

    /// <summary>The drag from <paramref name="start"/> spans the brace; how far the mouse is off
    /// that line sets the stem's side and length. With Shift the stem takes its standard length
    /// for the span (a third of it, 10..80), on the mouse's side.</summary>
    private static void ShapeBrace(Annotation d, SKPoint start, SKPoint p, bool evenStem)
    {
        bool vertical = BraceShape.IsVertical(start, p);
        d.A = start;
        // The second end lies on the first end's line, where the brace draws it.
        d.B = vertical ? new SKPoint(start.X, p.Y) : new SKPoint(p.X, start.Y);
        if (evenStem)
        {
            float len = Math.Clamp(BraceShape.Span(d.A, d.B) * 0.34f, 10f, 80f);
            p = vertical
                ? new SKPoint(start.X + (p.X >= start.X ? len : -len), p.Y)
                : new SKPoint(p.X, start.Y + (p.Y >= start.Y ? len : -len));
        }
        d.CalloutTip = p;
    }

    /// <summary>A click without a real drag draws nothing.</summary>
    private bool BigEnough(Annotation d)
    {
        float min = ChromeSize(3f);
        return d.Kind switch
        {
            AnnoKind.Line or AnnoKind.Arrow or AnnoKind.Brace => SKPoint.Distance(d.A, d.B) >= min,
            AnnoKind.Freehand => d.Points.Count >= 2,
            _ => d.Bounds.Width >= min && d.Bounds.Height >= min,
        };
    }

    // ---- placing by click ----

    /// <summary>The next number, centred on the click; after 99 the status says so instead.</summary>
    private void PlaceNumber(DocTab tab, SKPoint p)
    {
        if (tab.Doc.NextNumber > NumberStamp.Max) return;
        var ink = NumberStamp.Ink(_color);
        float r = _numberDiameter / 2;
        var stamp = new Annotation
        {
            Kind = AnnoKind.Number,
            Text = tab.Doc.NextNumber.ToString(CultureInfo.InvariantCulture),
            TextColor = ink,
            BoxFill = NumberStamp.Plate(ink),
            Bounds = new SKRect(p.X - r, p.Y - r, p.X + r, p.Y + r),
        };
        BeginEdit();
        tab.Doc.Objects.Add(stamp);
        tab.Doc.NextNumber++;
        EndEdit();
    }

    /// <summary>The picked emoji as a picture centred on the click; without a pick the list opens
    /// at the release.</summary>
    private void PlaceStamp(DocTab tab, SKPoint p)
    {
        if (_stampGlyph is not { } emoji) return;
        var glyph = RenderGlyph(emoji);
        float scale = StampSize / Math.Max(glyph.Width, glyph.Height);
        float w = glyph.Width * scale, h = glyph.Height * scale;
        BeginEdit();
        tab.Doc.Objects.Add(new Annotation
        {
            Kind = AnnoKind.Image,
            Stamp = true,
            EmbeddedBitmap = glyph,
            Bounds = new SKRect(p.X - w / 2, p.Y - h / 2, p.X + w / 2, p.Y + h / 2),
        });
        EndEdit();
        RememberEmoji(emoji);
    }

    /// <summary>Make transparent or Fill from the clicked pixel, into a new image.</summary>
    private void FillAt(DocTab tab, SKBitmap image, SKPoint p)
    {
        int x = (int)MathF.Floor(p.X), y = (int)MathF.Floor(p.Y);
        if (x < 0 || y < 0 || x >= image.Width || y >= image.Height) return;
        var result = _fillMode
            ? ImageOps.FloodFill(image, x, y, _color, _colorKey)
            : ImageOps.MakeColorTransparent(image, x, y, _colorKey);
        BeginEdit();
        tab.Doc.Image = result;
        EndEdit(imageChanged: true);
    }

    // ---- crop and clear area ----

    /// <summary>✓: crop to the rectangle (every object moves with the image), or clear it to
    /// transparent on a copy of the image.</summary>
    private void ApplyRegion()
    {
        if (_current is not { Doc.Image: { } image } tab || _region is not { } region) return;
        var r = new SKRectI((int)region.Left, (int)region.Top, (int)region.Right, (int)region.Bottom);
        bool crop = _tool == ToolKind.Crop;
        CancelRegion();
        BeginEdit();
        if (crop)
        {
            // The subset shares the old pixels; its copy owns new ones.
            using var view = new SKBitmap();
            image.ExtractSubset(view, r);
            tab.Doc.Image = view.Copy();
            foreach (var o in tab.Doc.Objects) o.Offset(-r.Left, -r.Top);
        }
        else
        {
            var copy = image.Copy();
            ImageOps.ClearRectangle(copy, r.Left, r.Top, r.Width, r.Height);
            tab.Doc.Image = copy;
        }
        EndEdit(imageChanged: true);
    }

    private void CancelRegion()
    {
        _region = null;
        if (_gesture == Gesture.Region) _gesture = Gesture.None;
    }

    private void Crop_Click(object sender, RoutedEventArgs e) => SetTool(ToolKind.Crop);

    // ---- select, hit-test, handles ----

    private void SelectDown(DocTab tab, SKPoint p, int clicks)
    {
        var objects = tab.Doc.Objects;
        var handle = SelectedObject() is { } selected ? HandleAt(selected, p) : HandleKind.None;
        if (handle == HandleKind.None)
        {
            SelectObject(HitTest(objects, p));
            handle = HandleKind.Move;
        }
        if (SelectedObject() is not { } o) return;
        if (clicks == 2 && o.Kind == AnnoKind.Text)
        {
            // After the click's own events, so the dialog does not open under a pressed button.
            int index = tab.Selected;
            Dispatcher.BeginInvoke(() => EditTextWithDialog(tab, index));
            return;
        }
        _gesture = Gesture.Object;
        _handle = handle;
        _orig = (o.Bounds, o.A, o.B, o.CalloutTip, o.StrokeWidth, LineDistance(o, p));
        _moved = SKPoint.Empty;
        _stepOpen = _snapX = _snapY = _gapOn = false;
    }

    /// <summary>The topmost object under the point, or -1.</summary>
    private int HitTest(List<Annotation> objects, SKPoint p)
    {
        for (int i = objects.Count - 1; i >= 0; i--)
            if (Hits(objects[i], p)) return i;
        return -1;
    }

    private bool Hits(Annotation o, SKPoint p)
    {
        float slop = ChromeSize(6f);
        switch (o.Kind)
        {
            case AnnoKind.Line:
            case AnnoKind.Arrow:
                return SegmentDistance(p, o.A, o.B) <= Math.Max(o.StrokeWidth, slop);
            case AnnoKind.Brace:
                return BraceShape.Distance(p, o.A, o.B, o.CalloutTip) <= Math.Max(o.StrokeWidth / 2, slop);
            default:
                var r = o.HitBounds();
                r.Inflate(slop, slop);
                return r.Contains(p);
        }
    }

    private static float SegmentDistance(SKPoint p, SKPoint a, SKPoint b)
    {
        var ab = b - a;
        float len2 = ab.X * ab.X + ab.Y * ab.Y;
        float t = len2 < 1e-4f ? 0f : Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2, 0f, 1f);
        return SKPoint.Distance(p, new SKPoint(a.X + ab.X * t, a.Y + ab.Y * t));
    }

    /// <summary>The handle of the selected object under the point, as the renderer draws them;
    /// elsewhere on the object, Move.</summary>
    private HandleKind HandleAt(Annotation o, SKPoint p)
    {
        float grip = ChromeSize(8f);
        bool Near(SKPoint h) => SKPoint.Distance(h, p) <= grip;
        switch (o.Kind)
        {
            case AnnoKind.Line:
            case AnnoKind.Arrow:
                if (Near(o.A)) return HandleKind.A;
                if (Near(o.B)) return HandleKind.B;
                if (Near(AnnotationRenderer.ArrowWidthHandle(o.A, o.B, o.StrokeWidth, _current!.Zoom, DipScale))) return HandleKind.Width;
                break;
            case AnnoKind.Brace:
                if (Near(o.A)) return HandleKind.A;
                if (Near(o.B)) return HandleKind.B;
                if (Near(BraceShape.Tip(o.A, o.B, o.CalloutTip))) return HandleKind.Tip;
                break;
            case AnnoKind.Rect:
            case AnnoKind.Ellipse:
            case AnnoKind.Highlight:
            case AnnoKind.Pixelate:
            case AnnoKind.Text:
                if (o.Kind == AnnoKind.Text && o.TextShape == TextShape.Callout && Near(o.CalloutTip)) return HandleKind.Tip;
                var hb = o.HitBounds();
                hb.Inflate(grip, grip);
                (SKPoint At, HandleKind Kind)[] box =
                {
                    (new(hb.Left, hb.Top), HandleKind.NW), (new(hb.MidX, hb.Top), HandleKind.N), (new(hb.Right, hb.Top), HandleKind.NE),
                    (new(hb.Right, hb.MidY), HandleKind.E), (new(hb.Right, hb.Bottom), HandleKind.SE), (new(hb.MidX, hb.Bottom), HandleKind.S),
                    (new(hb.Left, hb.Bottom), HandleKind.SW), (new(hb.Left, hb.MidY), HandleKind.W),
                };
                foreach (var (at, kind) in box)
                    if (Math.Abs(at.X - p.X) <= grip && Math.Abs(at.Y - p.Y) <= grip) return kind;
                break;
        }
        return Hits(o, p) ? HandleKind.Move : HandleKind.None;
    }

    /// <summary>Moves or reshapes the selected object from where the drag began; the first real
    /// movement opens the drag's one undo step.</summary>
    private void DragObject(DocTab tab, SKPoint p, bool shift)
    {
        if (SelectedObject() is not { } o) return;
        if (!_stepOpen)
        {
            if (SKPoint.Distance(p, _dragStart) < ChromeSize(2f)) return;
            BeginEdit();
            _stepOpen = true;
        }
        float dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;
        var b = _orig.Bounds;
        switch (_handle)
        {
            case HandleKind.Move:
                var to = o.Kind is AnnoKind.Text or AnnoKind.Number ? Snapped(tab, o, new SKPoint(dx, dy), shift) : new SKPoint(dx, dy);
                o.Offset(to.X - _moved.X, to.Y - _moved.Y);
                _moved = to;
                break;
            case HandleKind.A when o.Kind == AnnoKind.Brace:
                // A brace keeps its direction; its second end stays on the first end's line.
                o.A = p;
                o.B = BraceShape.IsVertical(_orig.A, _orig.B) ? new SKPoint(p.X, _orig.B.Y) : new SKPoint(_orig.B.X, p.Y);
                break;
            case HandleKind.B when o.Kind == AnnoKind.Brace:
                o.B = BraceShape.IsVertical(_orig.A, _orig.B) ? new SKPoint(_orig.A.X, p.Y) : new SKPoint(p.X, _orig.A.Y);
                break;
            case HandleKind.A: o.A = p; break;
            case HandleKind.B: o.B = p; break;
            case HandleKind.Tip: o.CalloutTip = p; break;
            case HandleKind.Width:
                // The grip moves 0.55 × the width change off the line (ArrowWidthHandle), counted
                // from where it was pressed.
                float change = (LineDistance(o, p) - _orig.Off) / 0.55f;
                o.StrokeWidth = MathF.Round(Math.Clamp(_orig.Width + change, StrokeMin, StrokeMax));
                break;
            default:
                float l = b.Left, t = b.Top, r = b.Right, bt = b.Bottom;
                if (_handle is HandleKind.W or HandleKind.NW or HandleKind.SW) l += dx;
                if (_handle is HandleKind.E or HandleKind.NE or HandleKind.SE) r += dx;
                if (_handle is HandleKind.N or HandleKind.NE or HandleKind.NW) t += dy;
                if (_handle is HandleKind.S or HandleKind.SE or HandleKind.SW) bt += dy;
                var nb = new SKRect(Math.Min(l, r), Math.Min(t, bt), Math.Max(l, r), Math.Max(t, bt));
                if (o.Kind == AnnoKind.Text)
                {
                    // A text frame takes the new width; its height follows the wrapped text.
                    float w = Math.Max(nb.Width, 40f);
                    nb = SKRect.Create(nb.Left, b.Top, w, TextLayout.MeasureHeight(o, w));
                }
                o.Bounds = nb;
                break;
        }
        ShowSlider();
    }

    /// <summary>The point's distance from the object's line through A and B.</summary>
    private static float LineDistance(Annotation o, SKPoint p)
        => Math.Abs((o.B.X - o.A.X) * (p.Y - o.A.Y) - (o.B.Y - o.A.Y) * (p.X - o.A.X)) / Math.Max(SKPoint.Distance(o.A, o.B), 1e-3f);

    /// <summary>A text or number move lines up with the other texts and numbers (NumberAlign.Snap);
    /// with Shift it takes the gap hints (NearestGap) instead. Both leave guides to draw.</summary>
    private SKPoint Snapped(DocTab tab, Annotation o, SKPoint delta, bool shift)
    {
        var others = tab.Doc.Objects.Where(x => x != o && x.Kind is AnnoKind.Text or AnnoKind.Number).ToList();
        var targets = others.Select(x => x.Bounds).ToList();
        var moving = _orig.Bounds.OffsetCopy(delta.X, delta.Y);
        _guideX = _guideY = null;
        _guideDot = null;
        if (!shift)
        {
            var snapped = NumberAlign.Snap(moving, targets,
                ChromeSize(_snapX ? NumberAlign.ExitDip : NumberAlign.EnterDip),
                ChromeSize(_snapY ? NumberAlign.ExitDip : NumberAlign.EnterDip),
                out _snapX, out float gx, out _snapY, out float gy, others.Select(x => x.Kind == AnnoKind.Number).ToList());
            if (_snapX) _guideX = gx;
            if (_snapY) _guideY = gy;
            return new SKPoint(snapped.Left - _orig.Bounds.Left, snapped.Top - _orig.Bounds.Top);
        }
        var centre = new SKPoint(moving.MidX, moving.MidY);
        NumberAlign.NearestGap(targets, centre, ChromeSize(_gapOn ? NumberAlign.GapHintExitDip : NumberAlign.GapHintDip),
            out bool hasX, out float x, out _, out bool hasY, out float y, out _, out bool hasDiag, out var diag, out _);
        _gapOn = hasX || hasY || hasDiag;
        if (hasX) _guideX = centre.X = x;
        if (hasY) _guideY = centre.Y = y;
        if (hasDiag && !hasX && !hasY)
        {
            centre = diag;
            _guideDot = diag;
        }
        return new SKPoint(delta.X + centre.X - moving.MidX, delta.Y + centre.Y - moving.MidY);
    }

    // ---- what the renderer does not draw ----

    /// <summary>Over the rendered document: the clear-area rectangle and the snap guides; then the
    /// overlay's WPF parts follow the view.</summary>
    private void DrawToolOverlay(SKCanvas canvas, DocTab tab)
    {
        using var pen = new SKPaint { Color = new SKColor(0, 0x78, 0xD4), Style = SKPaintStyle.Stroke, StrokeWidth = ChromeSize(1.5f), IsAntialias = true };
        if (_tool == ToolKind.ClearRegion && _region is { } clear)
        {
            using var veil = new SKPaint { Color = new SKColor(255, 255, 255, 140) };
            canvas.DrawRect(clear, veil);
            canvas.DrawRect(clear, pen);
        }
        if (tab.Doc.Image is { } img && (_guideX != null || _guideY != null || _guideDot != null))
        {
            pen.Color = new SKColor(232, 17, 135);
            pen.StrokeWidth = ChromeSize(1f);
            if (_guideX is { } gx) canvas.DrawLine(gx, 0, gx, img.Height, pen);
            if (_guideY is { } gy) canvas.DrawLine(0, gy, img.Width, gy, pen);
            if (_guideDot is { } dot) canvas.DrawCircle(dot, ChromeSize(4f), pen);
        }
        PlaceOverlay();
    }

    /// <summary>✓ and × under the waiting rectangle's corner, and the inline text box over its text.</summary>
    private void PlaceOverlay()
    {
        bool waiting = _region != null && _gesture != Gesture.Region;
        foreach (var button in new[] { _applyButton!, _cancelButton! })
            button.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        if (waiting)
        {
            var corner = ToView(new SKPoint(_region!.Value.Right, _region.Value.Bottom));
            double x = Math.Clamp(corner.X - 72, 0, Math.Max(0, CanvasScroll.ViewportWidth - 72));
            double y = Math.Clamp(corner.Y + 4, 0, Math.Max(0, CanvasScroll.ViewportHeight - 34));
            string tip = Loc.T(_tool == ToolKind.Crop ? "tt.crop" : "tt.clearRegion");
            Canvas.SetLeft(_applyButton!, x);
            Canvas.SetLeft(_cancelButton!, x + 36);
            foreach (var button in new[] { _applyButton!, _cancelButton! })
            {
                Canvas.SetTop(button, y);
                button.ToolTip = tip;
            }
        }
        PlaceInline();
    }

    // ---- commands on the selected object ----

    private void DuplicateSelected()
    {
        if (_inlineBox != null || _current is not { } tab || SelectedObject() is not { } o) return;
        var copy = o.Clone();
        float step = ChromeSize(16f);
        copy.Offset(step, step);
        BeginEdit();
        tab.Doc.Objects.Add(copy);
        tab.Selected = tab.Doc.Objects.Count - 1;
        EndEdit();
    }

    private void MoveSelected(bool toFront)
    {
        if (_current is not { } tab || SelectedObject() is not { } o) return;
        var objects = tab.Doc.Objects;
        int to = toFront ? objects.Count - 1 : 0;
        if (tab.Selected == to) return;
        BeginEdit();
        objects.RemoveAt(tab.Selected);
        objects.Insert(to, o);
        tab.Selected = to;
        EndEdit();
    }

    private void DeleteSelected()
    {
        if (_inlineBox != null || _current is not { } tab || SelectedObject() is not { } o) return;
        BeginEdit();
        tab.Doc.Objects.RemoveAt(tab.Selected);
        tab.Selected = -1;
        // The undo step holds its own copy.
        o.DisposeEmbedded();
        EndEdit();
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e) => DuplicateSelected();
    private void BringToFront_Click(object sender, RoutedEventArgs e) => MoveSelected(toFront: true);
    private void SendToBack_Click(object sender, RoutedEventArgs e) => MoveSelected(toFront: false);
    private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();
}
