/*
 * Runs the tool rail. Tool buttons and flyout entries set _tool through SetTool, which ends any
 * pending text or area first; ShowRailState then mirrors the tool, each group's last choice and
 * the cursor onto the rail. ShowToolState runs on every refresh: it sets the status hint and calls
 * ShowSlider, which picks what the single slider edits, the selected object first, else the tool's
 * next-drawn value. Slider_ValueChanged and PickColor write into the selected object inside
 * BeginEdit/EndEdit, or only into the defaults when nothing is selected. The emoji flyout sets
 * _stampGlyph; RememberEmoji keeps the settings' "often used" list, and RenderGlyph turns a glyph
 * into a bitmap.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galrarel.Shared.Services;
using SkiaSharp;
using WelneRix.Models;
using WelneRix.Services;

namespace WelneRix;

// Tools: the rail (tool buttons, flyouts, palette and the one slider), the current tool with its
// status hint, and the emoji lists with their "often used" row.
public partial class MainWindow
{
    /// <summary>What the rail's slider sets, after the selected object or else the tool.</summary>
    private enum SliderUse { Stroke, NumberSize, HighlightStrength, ImageOpacity, MosaicGrain, MosaicIdle, ColorKey, Idle }

    /// <summary>
    /// The stroke slider's range in image pixels; the mosaic grain slider shares the same minimum
    /// and stops at GrainMax.
    /// </summary>
    private const float StrokeMin = 1f;
    private const float StrokeMax = 40f;
    private const float GrainMax = 26f;
    /// <summary>
    /// The cap on the "often used" row that RememberEmoji trims to.
    /// </summary>
    private const int FrequentEmojiCount = 20;
    /// <summary>Longer side of a placed emoji, in image pixels.</summary>
    private const float StampSize = 64f;
    /// <summary>
    /// ShowRailState swaps the Make transparent button between GlyphTransparent and GlyphFill,
    /// following _fillMode.
    /// </summary>
    private const string GlyphSelect = "\uE8B0";
    private const string GlyphHighlight = "\uE7E6";
    private const string GlyphTransparent = "\uE75C";
    private const string GlyphFill = "\uE790";

    /// <summary>One plain list per emoji.cat.* key.</summary>
    private static readonly (string Key, string Emoji)[] EmojiLists =
    {
        ("emoji.cat.face", "😀 😂 😊 😍 😎 🤔 😮 😢 😡 😱"),
        ("emoji.cat.hand", "👍 👎 👌 ✌ 👏 🙏 👉 👈 👆 👇"),
        ("emoji.cat.mark", "✅ ❌ ⭕ ❗ ❓ ⚠ 🚫 💯 🆗 🆕"),
        ("emoji.cat.symbol", "❤ ⭐ ✨ 💡 🔥 💬 🎉 ♻ 🔔 💤"),
        ("emoji.cat.arrow", "⬆ ⬇ ⬅ ➡ ↗ ↘ ↙ ↖ 🔄 ↩"),
        ("emoji.cat.object", "📌 📎 🔍 🔒 🔑 📷 💻 📱 📝 📅"),
        ("emoji.cat.nature", "🌸 🍀 🌞 🌙 🌈 ☁ ❄ 🌊 🐱 🐶"),
    };

    /// <summary>
    /// Select is current at start, so no object is deselected before the first tool change.
    /// </summary>
    private ToolKind _tool = ToolKind.Select;
    // What each flyout group last chose; its rail button shows it.
    private ToolKind _shapeTool = ToolKind.Rect;
    /// <summary>
    /// Arrow with the tapered style is the stroke group's first choice; FlyArrowTaper and
    /// FlyArrowUniform both set _strokeTool to Arrow and differ only in _arrowStyle.
    /// </summary>
    private ToolKind _strokeTool = ToolKind.Arrow;
    private ArrowStyle _arrowStyle = ArrowStyle.Tapered;
    /// <summary>
    /// Pixelate's second variant; with it on, ShowSlider shows the grain slider disabled
    /// (MosaicIdle).
    /// </summary>
    private bool _blackout;
    /// <summary>Make transparent's second mode: fill with the current colour.</summary>
    private bool _fillMode;
    // Annotation's default stroke, the palette's pink.
    private SKColor _color = AppPalette.Entries[1].Color;
    /// <summary>
    /// These hold what the slider set while nothing was selected; the next drawn object takes them.
    /// </summary>
    private float _strokeWidth = 8f;
    private float _numberDiameter = NumberStamp.DefaultDiameter;
    private byte _highlightAlpha = Annotation.HighlightAlpha;
    private float _mosaicGrain = 10f;
    private int _colorKey = ImageOps.ColorKeyTolerance;
    /// <summary>
    /// Null until an emoji is picked; ToolHintKey then asks the user to pick one before placing.
    /// </summary>
    private string? _stampGlyph;
    /// <summary>
    /// Written by ShowSlider and read by Slider_ValueChanged, so the slider's meaning always
    /// matches what it last showed.
    /// </summary>
    private SliderUse _sliderUse;
    /// <summary>
    /// True while ShowSlider sets the slider's range and value, so those changes are not taken as
    /// user edits.
    /// </summary>
    private bool _syncingSlider;
    /// <summary>A slider gesture on the selection has opened its one undo step.</summary>
    private bool _sliderStep;
    /// <summary>
    /// Key and colour stay with each swatch: the key re-texts its tooltip on a language change, and
    /// the colour is compared to _color for the frame.
    /// </summary>
    private readonly List<(Border Swatch, string Key, SKColor Color)> _swatches = [];
    private readonly List<(TextBlock Label, string Key)> _emojiHeaders = [];
    // A click on a group button closes its open flyout first; it must not open it again.
    private Popup? _closedPopup;
    /// <summary>
    /// Milliseconds from Environment.TickCount64, compared in OpenPopup.
    /// </summary>
    private long _closedAt;

    /// <summary>Hooks up the rail, the canvas and the overlay buttons; the constructor calls it
    /// once, before any text is set.</summary>
    private void WireTools()
    {
        // Glyphs and variants are set before any ShowRailState call reads or changes them.
        var r = Rail;
        r.BtnSelect.Glyph = GlyphSelect;
        r.BtnHighlight.Glyph = GlyphHighlight;
        r.FlyTransparent.Glyph = GlyphTransparent;
        r.FlyFlood.Glyph = GlyphFill;
        r.FlyArrowTaper.Variant = ArrowStyle.Tapered;
        r.FlyArrowUniform.Variant = ArrowStyle.Uniform;
        r.FlyBlackout.Solid = true;

        // Tools without a flyout switch at once.
        r.BtnSelect.Click += (_, _) => SetTool(ToolKind.Select);
        r.BtnText.Click += (_, _) => SetTool(ToolKind.Text);
        r.BtnFreehand.Click += (_, _) => SetTool(ToolKind.Freehand);
        r.BtnHighlight.Click += (_, _) => SetTool(ToolKind.Highlight);
        r.BtnClearRegion.Click += (_, _) => SetTool(ToolKind.ClearRegion);
        // Number is a group of one: a second click on it opens the next-number flyout.
        r.BtnNumber.Click += (_, _) => GroupClick(ToolKind.Number, r.NumberPopup);
        // The emoji button always opens its list, even when Stamp is already current.
        r.BtnEmoji.Click += (_, _) =>
        {
            SetTool(ToolKind.Stamp);
            OpenPopup(r.EmojiPopup);
        };
        // Only one of Rect and Ellipse is visible at a time, so both buttons act on the remembered
        // _shapeTool; the same holds for Line, Arrow and Brace.
        r.BtnRect.Click += (_, _) => GroupClick(_shapeTool, r.ShapePopup);
        r.BtnEllipse.Click += (_, _) => GroupClick(_shapeTool, r.ShapePopup);
        r.BtnLine.Click += (_, _) => GroupClick(_strokeTool, r.StrokePopup);
        r.BtnArrow.Click += (_, _) => GroupClick(_strokeTool, r.StrokePopup);
        r.BtnBrace.Click += (_, _) => GroupClick(_strokeTool, r.StrokePopup);
        r.BtnPixelate.Click += (_, _) => GroupClick(ToolKind.Pixelate, r.PixelPopup);
        r.BtnMakeTransparent.Click += (_, _) => GroupClick(ToolKind.MakeTransparent, r.FloodPopup);

        // Each entry stores its choice in the group's field, then Choose makes the group's tool
        // current.
        r.FlyRect.Click += (_, _) => Choose(r.ShapePopup, () => _shapeTool = ToolKind.Rect);
        r.FlyEllipse.Click += (_, _) => Choose(r.ShapePopup, () => _shapeTool = ToolKind.Ellipse);
        r.FlyLine.Click += (_, _) => Choose(r.StrokePopup, () => _strokeTool = ToolKind.Line);
        r.FlyArrowTaper.Click += (_, _) => Choose(r.StrokePopup, () => (_strokeTool, _arrowStyle) = (ToolKind.Arrow, ArrowStyle.Tapered));
        r.FlyArrowUniform.Click += (_, _) => Choose(r.StrokePopup, () => (_strokeTool, _arrowStyle) = (ToolKind.Arrow, ArrowStyle.Uniform));
        r.FlyBrace.Click += (_, _) => Choose(r.StrokePopup, () => _strokeTool = ToolKind.Brace);
        r.FlyMosaic.Click += (_, _) => Choose(r.PixelPopup, () => _blackout = false);
        r.FlyBlackout.Click += (_, _) => Choose(r.PixelPopup, () => _blackout = true);
        r.FlyTransparent.Click += (_, _) => Choose(r.FloodPopup, () => _fillMode = false);
        r.FlyFlood.Click += (_, _) => Choose(r.FloodPopup, () => _fillMode = true);

        // The six flyouts get the same behaviour and theme-linked chrome.
        foreach (var (popup, border) in new[] { (r.NumberPopup, r.NumberPopupBorder), (r.ShapePopup, r.ShapePopupBorder),
            (r.StrokePopup, r.StrokePopupBorder), (r.PixelPopup, r.PixelPopupBorder), (r.FloodPopup, r.FloodPopupBorder),
            (r.EmojiPopup, r.EmojiPopupBorder) })
        {
            // A click outside closes the flyout; that click may be on the flyout's own group
            // button, which the Closed timestamp below handles.
            popup.StaysOpen = false;
            popup.AllowsTransparency = true;
            popup.Placement = PlacementMode.Right;
            // Remembers which flyout closed and when, for OpenPopup's 300 ms check.
            popup.Closed += (_, _) => (_closedPopup, _closedAt) = (popup, Environment.TickCount64);
            border.SetResourceReference(Border.BackgroundProperty, "ChromeBg");
            border.SetResourceReference(Border.BorderBrushProperty, "ChromeBorder");
            border.SetResourceReference(Border.CornerRadiusProperty, "MenuPopupCornerRadius");
            border.SetResourceReference(TextElement.ForegroundProperty, "ChromeFg");
            border.BorderThickness = new Thickness(1);
            border.Padding = new Thickness(4);
        }

        // The next number: Enter or closing the flyout takes it.
        r.NumberNextBox.Width = 48;
        // Opening loads the tab's next number (NumberStamp.Min with no tab) and selects it for
        // overtyping.
        r.NumberPopup.Opened += (_, _) =>
        {
            r.NumberNextBox.Text = (_current?.Doc.NextNumber ?? NumberStamp.Min).ToString(CultureInfo.InvariantCulture);
            r.NumberNextBox.Focus();
            r.NumberNextBox.SelectAll();
        };
        // Enter only closes; the Closed handler below takes the text, so closing by a click
        // outside takes it as well.
        r.NumberNextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) r.NumberPopup.IsOpen = false;
        };
        // SetNextNumber drops text it cannot parse as a valid number, so closing with junk keeps
        // the old number.
        r.NumberPopup.Closed += (_, _) => SetNextNumber(r.NumberNextBox.Text);

        // Built before any text is set; ApplyRailText later fills the category labels from
        // _emojiHeaders.
        BuildEmojiLists();
        BuildPalette();

        // One vertical slider serves every SliderUse; ShowSlider resets its range and value on
        // each change of selection or tool.
        var slider = r.StrokeSlider;
        slider.Orientation = Orientation.Vertical;
        slider.Height = 96;
        slider.Margin = new Thickness(0, 6, 0, 6);
        slider.HorizontalAlignment = HorizontalAlignment.Center;
        slider.Focusable = false;
        slider.IsMoveToPointEnabled = true;
        // Snapping to ticks one apart gives whole values; Slider_ValueChanged rounds them as well.
        slider.IsSnapToTickEnabled = true;
        slider.TickFrequency = 1;
        // Keeps the tooltip visible while the slider is disabled, as with the idle mosaic grain.
        ToolTipService.SetShowOnDisabled(slider, true);
        slider.ValueChanged += Slider_ValueChanged;
        // The end of a drag or click on the slider ends its undo step.
        slider.AddHandler(PreviewMouseUpEvent, new MouseButtonEventHandler((_, _) => _sliderStep = false), true);

        // The canvas is wired before ShowRailState sets its cursor.
        WireCanvas();
        ShowRailState();
    }

    /// <summary>Sets the texts of the rail, the crop menu item and the object buttons.</summary>
    private void ApplyRailText()
    {
        // Rail and object-button texts come from Loc keys, so calling this again after a language
        // change re-texts them.
        MenuCrop.Header = Loc.T("menu.crop");
        BtnDuplicate.ToolTip = Loc.T("tt.duplicate");
        BtnBringToFront.ToolTip = Loc.T("tt.bringToFront");
        BtnSendToBack.ToolTip = Loc.T("tt.sendToBack");
        BtnDelete.ToolTip = Loc.T("tt.delete");
        BtnCrop.ToolTip = Loc.T("tt.crop");

        var r = Rail;
        r.BtnSelect.ToolTip = Loc.T("tt.select");
        r.BtnText.ToolTip = Loc.T("tt.text");
        r.BtnNumber.ToolTip = Loc.T("tt.number");
        r.BtnEmoji.ToolTip = Loc.T("tt.emoji");
        // A group button and its flyout entry share one tooltip text.
        r.BtnRect.ToolTip = r.FlyRect.ToolTip = Loc.T("tt.rect");
        r.BtnEllipse.ToolTip = r.FlyEllipse.ToolTip = Loc.T("tt.ellipse");
        r.BtnLine.ToolTip = r.FlyLine.ToolTip = Loc.T("tt.line");
        r.BtnArrow.ToolTip = Loc.T("tt.arrow");
        r.FlyArrowTaper.ToolTip = Loc.T("tt.arrow.tapered");
        r.FlyArrowUniform.ToolTip = Loc.T("tt.arrow.uniform");
        r.BtnBrace.ToolTip = r.FlyBrace.ToolTip = Loc.T("tt.brace");
        r.BtnFreehand.ToolTip = Loc.T("tt.freehand");
        r.BtnHighlight.ToolTip = Loc.T("tt.highlight");
        r.BtnPixelate.ToolTip = Loc.T("tt.pixelate");
        r.FlyMosaic.ToolTip = Loc.T("tt.pixelate.mosaic");
        r.FlyBlackout.ToolTip = Loc.T("tt.pixelate.black");
        r.BtnClearRegion.ToolTip = Loc.T("tt.clearRegion");
        r.FlyTransparent.ToolTip = Loc.T("tt.makeTransparent");
        r.FlyFlood.ToolTip = Loc.T("tt.floodFill");
        r.EmojiFrequentLabel.Text = Loc.T("emoji.frequent");
        // Category headers and swatches keep their keys, so they are re-texted here without being
        // rebuilt.
        foreach (var (label, key) in _emojiHeaders) label.Text = Loc.T(key);
        foreach (var (swatch, key, _) in _swatches) swatch.ToolTip = Loc.T(key);
        // The mode-dependent tooltips; the slider's follows with the status (RefreshTab).
        ShowRailState();
    }

    /// <summary>Makes <paramref name="tool"/> current: a pending text or area ends, the selection
    /// belongs to the Select tool only.</summary>
    private void SetTool(ToolKind tool)
    {
        // A caption still being typed joins its document and a pending area is dropped before the
        // tool changes.
        CommitInline();
        CancelRegion();
        _tool = tool;
        // Only the Select tool keeps a selection; any other tool clears it in the current tab.
        if (tool != ToolKind.Select && _current is { } tab) tab.Selected = -1;
        ShowRailState();
        ShowToolState();
        Repaint();
    }

    /// <summary>A group button: the first click picks its tool, a click on the current tool opens
    /// the flyout.</summary>
    private void GroupClick(ToolKind tool, Popup flyout)
    {
        // The check is against the group's remembered tool: with _shapeTool Ellipse and Ellipse
        // current, a click opens the flyout; with Select current, it makes Ellipse current.
        if (_tool == tool) OpenPopup(flyout);
        else SetTool(tool);
    }

    private void OpenPopup(Popup popup)
    {
        // A click on the button of a flyout that is open first closes it (StaysOpen is false);
        // within 300 ms of that close the same click must not reopen it, so the button toggles.
        if (_closedPopup == popup && Environment.TickCount64 - _closedAt < 300) return;
        popup.IsOpen = true;
    }

    /// <summary>A flyout entry: remembers the choice and makes the group's tool current.</summary>
    private void Choose(Popup flyout, Action choose)
    {
        // The flyout closes before the choice is applied; the popup then names the tool, and any
        // popup other than shape, stroke or pixel maps to MakeTransparent, so NumberPopup and
        // EmojiPopup are never passed here.
        flyout.IsOpen = false;
        choose();
        var r = Rail;
        SetTool(flyout == r.ShapePopup ? _shapeTool
            : flyout == r.StrokePopup ? _strokeTool
            : flyout == r.PixelPopup ? ToolKind.Pixelate
            : ToolKind.MakeTransparent);
    }

    /// <summary>Lights the current tool, shows each group's last choice, and sets the cursor.</summary>
    private void ShowRailState()
    {
        // Buttons outside a group light only when their tool is current.
        var r = Rail;
        r.BtnSelect.IsActive = _tool == ToolKind.Select;
        r.BtnText.IsActive = _tool == ToolKind.Text;
        r.BtnNumber.IsActive = _tool == ToolKind.Number;
        r.BtnEmoji.IsActive = _tool == ToolKind.Stamp;
        r.BtnFreehand.IsActive = _tool == ToolKind.Freehand;
        r.BtnHighlight.IsActive = _tool == ToolKind.Highlight;
        r.BtnClearRegion.IsActive = _tool == ToolKind.ClearRegion;
        r.BtnPixelate.IsActive = _tool == ToolKind.Pixelate;
        r.BtnMakeTransparent.IsActive = _tool == ToolKind.MakeTransparent;

        // Only the remembered shape's button shows, and it lights whenever that shape is the
        // current tool.
        r.BtnRect.Visibility = _shapeTool == ToolKind.Rect ? Visibility.Visible : Visibility.Collapsed;
        r.BtnEllipse.Visibility = _shapeTool == ToolKind.Ellipse ? Visibility.Visible : Visibility.Collapsed;
        r.BtnRect.IsActive = r.BtnEllipse.IsActive = _tool == _shapeTool;
        r.FlyRect.IsActive = _shapeTool == ToolKind.Rect;
        r.FlyEllipse.IsActive = _shapeTool == ToolKind.Ellipse;

        r.BtnLine.Visibility = _strokeTool == ToolKind.Line ? Visibility.Visible : Visibility.Collapsed;
        r.BtnArrow.Visibility = _strokeTool == ToolKind.Arrow ? Visibility.Visible : Visibility.Collapsed;
        r.BtnBrace.Visibility = _strokeTool == ToolKind.Brace ? Visibility.Visible : Visibility.Collapsed;
        // The visible arrow button draws the remembered style.
        r.BtnArrow.Variant = _arrowStyle;
        r.BtnLine.IsActive = r.BtnArrow.IsActive = r.BtnBrace.IsActive = _tool == _strokeTool;
        r.FlyLine.IsActive = _strokeTool == ToolKind.Line;
        r.FlyArrowTaper.IsActive = _strokeTool == ToolKind.Arrow && _arrowStyle == ArrowStyle.Tapered;
        r.FlyArrowUniform.IsActive = _strokeTool == ToolKind.Arrow && _arrowStyle == ArrowStyle.Uniform;
        r.FlyBrace.IsActive = _strokeTool == ToolKind.Brace;

        // The pixel button's solid look shows that blackout is the chosen variant.
        r.BtnPixelate.Solid = _blackout;
        r.FlyMosaic.IsActive = !_blackout;
        r.FlyBlackout.IsActive = _blackout;

        // Glyph and tooltip follow the mode, so both change here and not in ApplyRailText.
        r.BtnMakeTransparent.Glyph = _fillMode ? GlyphFill : GlyphTransparent;
        r.BtnMakeTransparent.ToolTip = Loc.T(_fillMode ? "tt.floodFill" : "tt.makeTransparent");
        r.FlyTransparent.IsActive = !_fillMode;
        r.FlyFlood.IsActive = _fillMode;

        // A null cursor leaves the scroll viewer's own cursor for Select.
        CanvasScroll.Cursor = _tool switch
        {
            ToolKind.Select => null,
            ToolKind.Text => Cursors.IBeam,
            _ => Cursors.Cross,
        };
    }

    /// <summary>The status hint and the slider for the current tab; RefreshTab calls it, so every
    /// edit, undo and tab change passes here.</summary>
    private void ShowToolState()
    {
        // A text being typed or an area waiting for ✓ belongs to the tab it began in.
        if (_toolTab != _current)
        {
            // _toolTab is updated before the cancels, because CancelInline calls ShowToolState
            // again, which now finds the tabs equal and goes on without repeating this.
            _toolTab = _current;
            CancelInline();
            CancelRegion();
        }
        // The hint is chosen after the cancels, so it no longer mentions a dropped text or area.
        StatusTool.Text = Loc.T(ToolHintKey());
        ShowSlider();
    }

    /// <summary>
    /// Number says "full" once NextNumber passes NumberStamp.Max; with no tab it counts as 1, so it
    /// never shows full there.
    /// </summary>
    private string ToolHintKey() => _tool switch
    {
        ToolKind.Text when _inlineBox != null => "status.inlineText",
        ToolKind.Text => "status.tool.text",
        ToolKind.Number when (_current?.Doc.NextNumber ?? 1) > NumberStamp.Max => "status.tool.numberFull",
        ToolKind.Number => "status.tool.number",
        ToolKind.Stamp => _stampGlyph == null ? "status.tool.stampPick" : "status.tool.stampPlace",
        ToolKind.Rect => "status.tool.rect",
        ToolKind.Ellipse => "status.tool.ellipse",
        ToolKind.Line => "status.tool.line",
        ToolKind.Arrow => _arrowStyle == ArrowStyle.Tapered ? "status.arrow.tapered" : "status.arrow.uniform",
        ToolKind.Brace => "status.brace",
        ToolKind.Freehand => "status.tool.freehand",
        ToolKind.Highlight => "status.tool.highlight",
        ToolKind.Pixelate => _blackout ? "status.pixelate.black" : "status.pixelate.mosaic",
        ToolKind.MakeTransparent => _fillMode ? "status.floodFill" : "status.makeTransparent",
        // The area tools: the hint, the tool's name while dragging, then ✓ / ×.
        ToolKind.Crop => _gesture == Gesture.Region ? "status.tool.crop" : _region != null ? "status.cropping" : "status.cropDrag",
        ToolKind.ClearRegion => _gesture == Gesture.Region ? "status.tool.clearRegion" : _region != null ? "status.clearing" : "status.clearDrag",
        _ => "status.tool.select",
    };

    // ---- the slider ----

    private void ShowSlider()
    {
        // A selected object decides the slider's meaning; only without one does the current tool
        // decide.
        var o = SelectedObject();
        _sliderUse = o != null
            ? o.Kind switch
            {
                AnnoKind.Number => SliderUse.NumberSize,
                AnnoKind.Highlight => SliderUse.HighlightStrength,
                AnnoKind.Image => SliderUse.ImageOpacity,
                AnnoKind.Pixelate => o.Blackout ? SliderUse.MosaicIdle : SliderUse.MosaicGrain,
                AnnoKind.Text => SliderUse.Idle,
                _ => SliderUse.Stroke,
            }
            : _tool switch
            {
                ToolKind.Number => SliderUse.NumberSize,
                ToolKind.Highlight => SliderUse.HighlightStrength,
                ToolKind.Pixelate => _blackout ? SliderUse.MosaicIdle : SliderUse.MosaicGrain,
                ToolKind.MakeTransparent => SliderUse.ColorKey,
                _ => SliderUse.Stroke,
            };
        // A highlight with fill alpha 0 shows the default strength; ImageOpacity comes only from a
        // selected Image object, so o is set there.
        var (key, min, max, value) = _sliderUse switch
        {
            SliderUse.NumberSize => ("tt.numberSize", NumberStamp.DiameterMin, NumberStamp.DiameterMax, o?.Bounds.Width ?? _numberDiameter),
            SliderUse.HighlightStrength => ("tt.highlightStrength", 30f, 255f,
                o == null ? _highlightAlpha : o.Fill.Alpha == 0 ? Annotation.HighlightAlpha : o.Fill.Alpha),
            SliderUse.ImageOpacity => ("tt.imageOpacity", 10f, 255f, o!.ImageOpacity),
            SliderUse.MosaicGrain => ("tt.mosaicGrain", StrokeMin, GrainMax, o?.StrokeWidth ?? _mosaicGrain),
            SliderUse.MosaicIdle => ("tt.mosaicGrainIdle", StrokeMin, GrainMax, o?.StrokeWidth ?? _mosaicGrain),
            SliderUse.ColorKey => ("tt.colorKey", 0f, 128f, _colorKey),
            _ => ("tt.stroke", StrokeMin, StrokeMax, o?.StrokeWidth ?? _strokeWidth),
        };
        var slider = Rail.StrokeSlider;
        _syncingSlider = true;
        slider.Minimum = min;
        slider.Maximum = max;
        // The value shown is clamped, but an object outside the range keeps its own value until
        // the slider moves: a stroke of 50 shows as 40.
        slider.Value = Math.Clamp(value, min, max);
        // Captions and blackout areas have nothing for the slider to set, so it stays visible but
        // disabled.
        slider.IsEnabled = _sliderUse is not (SliderUse.Idle or SliderUse.MosaicIdle);
        slider.ToolTip = Loc.T(key);
        _syncingSlider = false;
    }

    /// <summary>Sets the selected object (one undo step per slider gesture), or else what the
    /// tool draws next.</summary>
    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes made by ShowSlider come back through here and are ignored.
        if (_syncingSlider) return;
        // Rounded to whole values, so byte casts below get 30..255 or 10..255 from the ranges
        // ShowSlider set.
        float v = (float)Math.Round(e.NewValue);
        if (SelectedObject() is { } o)
        {
            // BeginEdit runs only on the gesture's first change; the PreviewMouseUp handler,
            // registered for handled events too, clears _sliderStep so the next drag or click
            // opens a new step.
            if (!_sliderStep)
            {
                BeginEdit();
                _sliderStep = true;
            }
            switch (_sliderUse)
            {
                // The size applies to both sides around the old centre: bounds 100..140 (centre
                // 120) with v 50 become 95..145.
                case SliderUse.NumberSize:
                    // The stamp keeps its centre.
                    o.Bounds = new SKRect(o.Bounds.MidX - v / 2, o.Bounds.MidY - v / 2, o.Bounds.MidX + v / 2, o.Bounds.MidY + v / 2);
                    break;
                // Only the fill's alpha changes; its colour stays.
                case SliderUse.HighlightStrength: o.Fill = o.Fill.WithAlpha((byte)v); break;
                case SliderUse.ImageOpacity: o.ImageOpacity = (byte)v; break;
                // Stroke and MosaicGrain both land here; the idle uses never reach it because the
                // slider is disabled then, and ColorKey needs no selection.
                default: o.StrokeWidth = v; break;
            }
            EndEdit();
            return;
        }
        // With nothing selected, only the tool's next-drawn value changes, with no undo step.
        switch (_sliderUse)
        {
            case SliderUse.NumberSize: _numberDiameter = v; break;
            case SliderUse.HighlightStrength: _highlightAlpha = (byte)v; break;
            case SliderUse.MosaicGrain: _mosaicGrain = v; break;
            case SliderUse.ColorKey: _colorKey = (int)v; break;
            default: _strokeWidth = v; break;
        }
    }

    // ---- the palette ----

    /// <summary>Each palette colour beside its translucent variant (an empty cell where it has
    /// none), then the transparent swatch.</summary>
    private void BuildPalette()
    {
        // Two columns give each row a colour and its translucent variant.
        var panel = Rail.ColorPanel;
        panel.Columns = 2;
        foreach (var (key, color, translucentKey) in AppPalette.Entries)
        {
            panel.Children.Add(Swatch(key, color));
            // An empty Border fills the translucent cell so the next colour stays in the first
            // column.
            panel.Children.Add(translucentKey == null ? new Border() : Swatch(translucentKey, AppPalette.ApplyAlpha(color, true)));
        }
        // Drawn white, as its tooltip says.
        panel.Children.Add(Swatch("color.transparentHint", SKColors.Transparent));
        ShowSwatches();
    }

    private Border Swatch(string key, SKColor color)
    {
        // A fully transparent colour would show nothing, so the swatch paints white.
        var shown = color.Alpha == 0 ? SKColors.White : color;
        var swatch = new Border
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(3),
            Background = new SolidColorBrush(Color.FromArgb(shown.Alpha, shown.Red, shown.Green, shown.Blue)),
            Cursor = Cursors.Hand,
        };
        // The click passes the real colour, so the transparent swatch picks alpha 0, not white.
        swatch.MouseLeftButtonUp += (_, _) => PickColor(color);
        _swatches.Add((swatch, key, color));
        return swatch;
    }

    /// <summary>The current colour's swatch gets the strong frame.</summary>
    private void ShowSwatches()
    {
        foreach (var (swatch, _, color) in _swatches)
        {
            // Exact colour equality: a colour and its translucent variant differ in alpha, so at
            // most one of the two frames.
            bool current = color == _color;
            swatch.BorderThickness = new Thickness(current ? 2 : 1);
            swatch.SetResourceReference(Border.BorderBrushProperty, current ? "ChromeFg" : "ChromeBorder");
        }
    }

    /// <summary>The colour of what is drawn next, and of the selected object.</summary>
    private void PickColor(SKColor color)
    {
        _color = color;
        ShowSwatches();
        // Pixelate and image objects keep their own look; _color still changes for the next
        // drawing.
        if (SelectedObject() is not { } o || o.Kind is AnnoKind.Pixelate or AnnoKind.Image) return;
        BeginEdit();
        switch (o.Kind)
        {
            case AnnoKind.Highlight:
                // A highlight keeps its strength: alpha 80 stays 80 with the new RGB, and alpha 0
                // becomes the default strength.
                o.Fill = color.WithAlpha(o.Fill.Alpha == 0 ? Annotation.HighlightAlpha : o.Fill.Alpha);
                break;
            case AnnoKind.Number:
                // The plate is derived from the ink, so the ink must be set first.
                o.TextColor = NumberStamp.Ink(color);
                o.BoxFill = NumberStamp.Plate(o.TextColor);
                break;
            case AnnoKind.Text:
                // A caption's colour is its outline; outlines are always opaque.
                o.TextOutlineColor = color.WithAlpha(255);
                break;
            default:
                o.Stroke = color;
                break;
        }
        EndEdit();
    }

    // ---- numbers and emoji ----

    /// <summary>The next number from the flyout; anything but 1..99, or an empty tab, keeps the old one.</summary>
    private void SetNextNumber(string text)
    {
        // Nothing happens for a tab without an image, text that does not parse, or an unchanged
        // number, so closing the flyout never adds an empty undo step.
        if (_current is not { Doc.Image: not null } tab || !NumberStamp.TryParse(text, out int next) || next == tab.Doc.NextNumber) return;
        BeginEdit();
        tab.Doc.NextNumber = next;
        EndEdit();
    }

    /// <summary>The category lists, once; the "often used" row follows the settings.</summary>
    private void BuildEmojiLists()
    {
        var r = Rail;
        // Ten columns match the ten emoji in each list in EmojiLists.
        r.EmojiFrequent.Columns = 10;
        foreach (var (key, list) in EmojiLists)
        {
            var label = new TextBlock { Margin = new Thickness(2, 6, 2, 2), Opacity = 0.75 };
            _emojiHeaders.Add((label, key));
            var grid = new UniformGrid { Columns = 10 };
            // Each list is split on single spaces, one button per emoji.
            foreach (var emoji in list.Split(' ')) grid.Children.Add(EmojiButton(emoji));
            r.EmojiCategories.Children.Add(label);
            r.EmojiCategories.Children.Add(grid);
        }
        BuildFrequentEmoji();
    }

    private void BuildFrequentEmoji()
    {
        var r = Rail;
        // Cleared first, since RememberEmoji calls this after every placement.
        r.EmojiFrequent.Children.Clear();
        foreach (var emoji in App.Settings.FrequentEmoji) r.EmojiFrequent.Children.Add(EmojiButton(emoji));
        // An empty list hides both the row and its label.
        var shown = App.Settings.FrequentEmoji.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        r.EmojiFrequentLabel.Visibility = r.EmojiFrequent.Visibility = shown;
    }

    private Button EmojiButton(string emoji)
    {
        var button = new Button
        {
            Style = (Style)FindResource("BarButton"),
            Width = 30,
            Height = 30,
            Margin = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI Emoji"),
            FontSize = 18,
            Content = emoji,
        };
        // Picking closes the list, remembers the glyph, and makes Stamp current, which also
        // updates the hint from "pick" to "place".
        button.Click += (_, _) =>
        {
            Rail.EmojiPopup.IsOpen = false;
            _stampGlyph = emoji;
            SetTool(ToolKind.Stamp);
        };
        return button;
    }

    /// <summary>The emoji moves to the front of "often used", which the settings keep.</summary>
    private void RememberEmoji(string emoji)
    {
        // Removing before inserting keeps each emoji once: reusing one moves it to the front.
        var list = App.Settings.FrequentEmoji;
        list.Remove(emoji);
        list.Insert(0, emoji);
        // A 21st entry pushes the oldest, at the end, out of the list.
        if (list.Count > FrequentEmojiCount) list.RemoveRange(FrequentEmojiCount, list.Count - FrequentEmojiCount);
        // A settings file that cannot be written keeps the row for this session only.
        try { App.Settings.Save(); }
        catch { }
        BuildFrequentEmoji();
    }

    /// <summary>The glyph drawn by WPF's text rendering (which draws emoji in one colour: the
    /// current one) into a bitmap just large enough for it.</summary>
    private SKBitmap RenderGlyph(string emoji)
    {
        // The glyph is drawn opaque in the current colour's RGB, whatever its alpha.
        var ink = _color.WithAlpha(255);
        var brush = new SolidColorBrush(Color.FromRgb(ink.Red, ink.Green, ink.Blue));
        // Drawn at size 128 with one pixel per DIP.
        var text = new FormattedText(emoji, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Emoji"), 128, brush, 1.0);
        // Width and height round up and are at least 1, so RenderTargetBitmap never gets a zero
        // size.
        int w = Math.Max(1, (int)Math.Ceiling(text.WidthIncludingTrailingWhitespace));
        int h = Math.Max(1, (int)Math.Ceiling(text.Height));
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) dc.DrawText(text, new Point(0, 0));
        // At 96 DPI one DIP is one pixel, so the bitmap is exactly w by h pixels.
        var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        // The WPF bitmap becomes the SKBitmap the caller uses.
        return ImageIO.FromBitmapSource(target);
    }
}
