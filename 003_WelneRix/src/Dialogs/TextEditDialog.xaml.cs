/*
 * Edits a text annotation in a modal WPF window, writing every change into Result, which starts as
 * source.Clone(). The constructor localizes the labels, loads each control from the source and
 * fills the colour lists from AppPalette. It also hooks handlers that grey out controls with no
 * effect and runs them once for the starting state. Ok_Click checks the font size and, when the
 * border is on, the border width, then copies the controls into Result and sets DialogResult. The
 * font list comes from ListInstalledFonts, and DefaultFontFamily picks from that same list.
 */
using SkiaSharp;
using Galrarel.Shared.Services;
using WelneRix.Models;
using WelneRix.Services;
using System.Windows;
using System.Windows.Input;
using WpfColor = System.Windows.Media.Color;
using WpfFonts = System.Windows.Media.Fonts;

namespace WelneRix.Dialogs;

public partial class TextEditDialog : Window
{
    /// <summary>
    /// These ranges clamp the values shown when the dialog opens, and Ok_Click rejects typed values
    /// outside them.
    /// </summary>
    private const int MinFontSize = 8;
    private const int MaxFontSize = 480;
    private const int MinBorderWidth = 1;
    private const int MaxBorderWidth = 24;

    /// <summary>
    /// Ok_Click writes into this; Show hands it back only when the dialog closes with true.
    /// </summary>
    public Annotation Result { get; }

    public TextEditDialog(Annotation source)
    {
        InitializeComponent();
        Result = source.Clone();

        Title = Loc.T("text.title");
        HeadingText.Text = Loc.T("text.title");
        ContentLabel.Text = Loc.T("text.content");
        AltEnterHint.Text = Loc.T("text.altEnter");
        ShapeLabel.Text = Loc.T("text.shape");
        FontLabel.Text = Loc.T("text.font");
        SizeLabel.Text = Loc.T("text.size");
        BoldBox.Content = Loc.T("text.bold");
        ColorLabel.Text = Loc.T("text.color");
        OutlineBox.Content = Loc.T("text.outline");
        OutlineColorLabel.Text = Loc.T("text.outlineColor");
        ShadowBox.Content = Loc.T("text.shadow");
        FillLabel.Text = Loc.T("text.fill");
        FillTranslucentBox.Content = Loc.T("color.translucent");
        BorderBox.Content = Loc.T("text.border");
        BorderColorLabel.Text = Loc.T("text.borderColor");
        BorderTranslucentBox.Content = Loc.T("color.translucent");
        BorderWidthLabel.Text = Loc.T("text.borderWidth");
        OkButton.Content = Loc.T("dlg.ok");
        CancelButton.Content = Loc.T("dlg.cancel");

        // The item order is plain, box, callout; the index casts here and in Ok_Click and the
        // switch in UpdateShapeHint all depend on it.
        ShapeBox.Items.Clear();
        ShapeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("text.shape.plain") });
        ShapeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("text.shape.box") });
        ShapeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("text.shape.callout") });

        BodyBox.Text = source.Text;
        ShapeBox.SelectedIndex = (int)source.TextShape;

        var fonts = ListInstalledFonts();
        FontBox.ItemsSource = fonts;
        // An empty name, or any name containing "Segoe", is replaced by DefaultFontFamily, and
        // Ok_Click applies the same rule.
        var initial = string.IsNullOrWhiteSpace(source.FontFamily) || source.FontFamily.Contains("Segoe", StringComparison.OrdinalIgnoreCase) ? DefaultFontFamily() : source.FontFamily;
        // The match ignores case but displays the list's own spelling, so a stored "meiryo" shows
        // as "Meiryo". With no match the first listed font is used.
        FontBox.Text = fonts.Contains(initial, StringComparer.OrdinalIgnoreCase) ? fonts.First(f => f.Equals(initial, StringComparison.OrdinalIgnoreCase)) : fonts[0];
        // Clamping and then casting truncates the stored size: 12.9 shows as 12, 1000 as 480 and 3
        // as 8.
        SizeBox.Text = ((int)Math.Clamp(source.FontSize, MinFontSize, MaxFontSize)).ToString();
        BoldBox.IsChecked = source.Bold;

        FillPaletteBox(TextColorBox, source.TextColor, includeNone: false);
        FillPaletteBox(OutlineColorBox, source.TextOutlineColor, includeNone: false);
        FillPaletteBox(BgColorBox, source.BoxFill, includeNone: true);
        FillPaletteBox(BorderColorBox, source.BorderColor, includeNone: false);

        OutlineBox.IsChecked = source.ShowTextOutline;
        ShadowBox.IsChecked = source.ShowTextShadow;
        // The fill counts as translucent only when it is visible (alpha above 0) and AppPalette
        // calls it translucent.
        FillTranslucentBox.IsChecked = source.BoxFill.Alpha > 0 && AppPalette.IsTranslucent(source.BoxFill);
        BorderTranslucentBox.IsChecked = AppPalette.IsTranslucent(source.BorderColor);
        BorderBox.IsChecked = source.ShowBorder;
        // A stored width of 0 or 0.5 is raised to 1 first and then shown as 1; a width of 30 shows
        // as 24.
        BorderWidthBox.Text = ((int)Math.Clamp(Math.Max(1f, source.BorderWidth), MinBorderWidth, MaxBorderWidth)).ToString();
        // The pad is truncated but not clamped; Ok_Click turns a negative or unparsable pad into
        // 8.
        PadBox.Text = ((int)source.Pad).ToString();

        // "No fill" leaves nothing to make translucent, and the outline and
        // border drag their own controls around. Grey them out rather than
        // leaving live controls that do nothing.
        BgColorBox.SelectionChanged += (_, _) => SyncFillTranslucentEnabled();
        OutlineBox.Checked += (_, _) => SyncOutlineOptionsEnabled();
        OutlineBox.Unchecked += (_, _) => SyncOutlineOptionsEnabled();
        BorderBox.Checked += (_, _) => SyncBorderOptionsEnabled();
        BorderBox.Unchecked += (_, _) => SyncBorderOptionsEnabled();
        // These handlers fire only on later changes, so these calls set the enabled state for the
        // values loaded above.
        SyncFillTranslucentEnabled();
        SyncOutlineOptionsEnabled();
        SyncBorderOptionsEnabled();

        UpdateShapeHint();

        BodyBox.SelectAll();
        BodyBox.Focus();
        // Alt+Enter runs the OK path. Handled stops the text box from also acting on the key. If
        // validation fails, the dialog stays open.
        BodyBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && (Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) == System.Windows.Input.ModifierKeys.Alt)
            {
                e.Handled = true;
                Ok_Click(this, e);
            }
        };
    }

    private void ShapeBox_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateShapeHint();

    private void UpdateShapeHint()
    {
        // The method returns quietly if either control is not assigned yet. Any index other than 1
        // or 2, including -1, gets the plain hint.
        if (ShapeHint == null || ShapeBox == null) return;
        ShapeHint.Text = ShapeBox.SelectedIndex switch
        {
            1 => Loc.T("text.hint.box"),
            2 => Loc.T("text.hint.callout"),
            _ => Loc.T("text.hint.plain"),
        };
    }

    private void SyncFillTranslucentEnabled()
    {
        if (FillTranslucentBox == null || BgColorBox == null) return;
        // The "no fill" entry is recognised by its tag having alpha 0.
        var none = BgColorBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
                   && item.Tag is SKColor c && c.Alpha == 0;
        FillTranslucentBox.IsEnabled = !none;
        // Unticking keeps a greyed-out box from showing a stale tick; Ok_Click ignores the flag
        // for a fill with alpha 0 in any case.
        if (none) FillTranslucentBox.IsChecked = false;
    }

    private void SyncOutlineOptionsEnabled()
    {
        // A null checkbox or an unset IsChecked counts as off.
        bool on = OutlineBox?.IsChecked == true;
        if (OutlineColorLabel != null) OutlineColorLabel.IsEnabled = on;
        if (OutlineColorBox != null) OutlineColorBox.IsEnabled = on;
    }

    private void SyncBorderOptionsEnabled()
    {
        bool on = BorderBox?.IsChecked == true;
        if (BorderColorLabel != null) BorderColorLabel.IsEnabled = on;
        if (BorderColorBox != null) BorderColorBox.IsEnabled = on;
        if (BorderTranslucentBox != null) BorderTranslucentBox.IsEnabled = on;
        if (BorderWidthLabel != null) BorderWidthLabel.IsEnabled = on;
        if (BorderWidthBox != null) BorderWidthBox.IsEnabled = on;
    }

    /// <summary>
    /// Fills the box with an optional "none" entry tagged with a colour of alpha 0, then one entry
    /// per palette colour, each tagged with its SKColor. A visible current colour selects the
    /// palette entry with the same RGB, ignoring alpha, and the index shifts by one when "none" is
    /// present. If nothing matches, index 0 is selected, which is "none" when present and the first
    /// palette colour otherwise.
    /// </summary>
    private static void FillPaletteBox(System.Windows.Controls.ComboBox box, SKColor current, bool includeNone)
    {
        box.Items.Clear();
        int selected = 0;
        if (includeNone)
        {
            box.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = Loc.T("color.none"),
                Tag = new SKColor(0, 0, 0, 0),
            });
            if (current.Alpha == 0) selected = 0;
        }
        for (int i = 0; i < AppPalette.Entries.Length; i++)
        {
            var (key, sk, _) = AppPalette.Entries[i];
            box.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = Loc.T(key),
                Tag = sk,
            });
            // A later palette entry with the same RGB overrides an earlier match.
            if (current.Alpha > 0 && AppPalette.SameRgb(sk, current))
                selected = includeNone ? i + 1 : i;
        }
        box.SelectedIndex = selected;
    }

    /// <summary>
    /// Returns the fallback when no item is selected or the selected item carries no SKColor tag.
    /// </summary>
    private static SKColor SelectedSolid(System.Windows.Controls.ComboBox box, SKColor fallback)
        => box.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: SKColor c } ? c : fallback;

    /// <summary>Open the dialog modally with <paramref name="seed"/>'s fields
    /// and return the edited copy, or <c>null</c> if cancelled.</summary>
    public static Annotation? Show(System.Windows.Window owner, Annotation seed)
    {
        var dlg = new TextEditDialog(seed) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Anything that is not a whole number from 8 to 480 is refused; "12.5" and "7" both fail
        // and leave the dialog open with the size box selected.
        if (!int.TryParse(SizeBox.Text.Trim(), out int size)
            || size < MinFontSize || size > MaxFontSize)
        {
            AppMessage.Info(this, Loc.T("text.sizeInvalid"), Loc.T("text.title"));
            SizeBox.Focus();
            SizeBox.SelectAll();
            return;
        }

        // The width is checked only while the border is on; with the border off, an invalid entry
        // is ignored and the old width is kept.
        if (BorderBox.IsChecked == true
            && (!int.TryParse(BorderWidthBox.Text.Trim(), out int borderW)
                || borderW < MinBorderWidth || borderW > MaxBorderWidth))
        {
            AppMessage.Info(this, Loc.T("text.borderWidthInvalid"), Loc.T("text.title"));
            BorderWidthBox.Focus();
            BorderWidthBox.SelectAll();
            return;
        }

        Result.Text = BodyBox.Text;
        // Clamping maps no selection (-1) to the first shape.
        Result.TextShape = (TextShape)Math.Clamp(ShapeBox.SelectedIndex, 0, 2);
        Result.FontFamily = string.IsNullOrWhiteSpace(FontBox.Text) || FontBox.Text.Contains("Segoe", StringComparison.OrdinalIgnoreCase) ? DefaultFontFamily() : FontBox.Text.Trim();
        Result.FontSize = size;
        Result.Bold = BoldBox.IsChecked == true;
        // Text and outline colours are forced fully opaque, whatever alpha the palette tag
        // carries.
        Result.TextColor = SelectedSolid(TextColorBox, Result.TextColor).WithAlpha(255);
        Result.ShowTextOutline = OutlineBox.IsChecked == true;
        Result.TextOutlineColor = SelectedSolid(OutlineColorBox, Result.TextOutlineColor).WithAlpha(255);
        Result.ShowTextShadow = ShadowBox.IsChecked == true;

        // If no item is selected, the current fill is kept. A fill with alpha 0 stays as "no
        // fill"; any other fill gets its alpha from ApplyAlpha and the translucent tick.
        var fill = SelectedSolid(BgColorBox, Result.BoxFill);
        Result.BoxFill = fill.Alpha == 0
            ? fill
            : AppPalette.ApplyAlpha(fill, FillTranslucentBox.IsChecked == true);
        Result.BorderColor = AppPalette.ApplyAlpha(
            SelectedSolid(BorderColorBox, Result.BorderColor),
            BorderTranslucentBox.IsChecked == true);

        Result.ShowBorder = BorderBox.IsChecked == true;
        // The width is parsed again here; validation has already passed when the border is on, and
        // with the border off the width is left unchanged.
        if (Result.ShowBorder && int.TryParse(BorderWidthBox.Text.Trim(), out int borderWidth)) Result.BorderWidth = borderWidth;
        // The pad is parsed with the current culture and no trim; a parse failure or a negative
        // value gives 8.
        if (float.TryParse(PadBox.Text, out float pad) && pad >= 0) Result.Pad = pad; else Result.Pad = 8;

        if (Result.TextShape == TextShape.Callout)
        {
            // A tip at exactly (0,0) is treated as unset. A tip outside Bounds yet within 1 unit
            // of its centre is also replaced. Either way it moves 40 below the bottom centre, so
            // bounds 10,20,110,70 give a tip at 60,110.
            if ((Result.CalloutTip.X == 0 && Result.CalloutTip.Y == 0) || (!Result.Bounds.Contains(Result.CalloutTip) && Dist(Result.CalloutTip, Center(Result.Bounds)) < 1))
                Result.CalloutTip = new SKPoint((Result.Bounds.Left + Result.Bounds.Right) / 2f, Result.Bounds.Bottom + 40);
        }

        // Setting DialogResult closes the window, and ShowDialog then returns true.
        DialogResult = true;
    }

    private static SKPoint Center(SKRect r) => new((r.Left + r.Right) / 2f, (r.Top + r.Bottom) / 2f);

    /// <summary>
    /// Installed fonts from this list head the font list in this order.
    /// </summary>
    private static readonly string[] PreferredFonts =
    {
        "Yu Gothic UI", "Meiryo UI", "MS UI Gothic", "Yu Gothic", "Meiryo", "BIZ UDPGothic", "BIZ UDGothic",
        "UD Digi Kyokasho N-R", "UD Digi Kyokasho NK-R", "UD Digi Kyokasho NP-R", "HG丸ゴシックM-PRO", "HGP創英角ポップ体", "HGS創英角ポップ体", "Consolas", "Arial", "Calibri", "Georgia",
    };

    /// <summary>
    /// Returns the first installed name from a shorter fixed list in the list's own spelling, or
    /// else the first listed font; ListInstalledFonts never returns an empty array.
    /// </summary>
    private static string DefaultFontFamily()
    {
        var installed = ListInstalledFonts();
        string[] defaults = { "Yu Gothic UI", "Meiryo UI", "Yu Gothic", "Meiryo", "MS UI Gothic", "Arial" };
        foreach (var f in defaults)
        {
            var match = installed.FirstOrDefault(n => n.Equals(f, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
        }
        return installed[0];
    }

    /// <summary>
    /// Each family source is cut after its last '#', and names containing "Segoe UI" are skipped. A
    /// family that throws is skipped too. Installed preferred fonts come first, in the preferred
    /// order. Other installed fonts follow in current-culture order, but only if their names
    /// contain one of the listed substrings. "Arial" is added when nothing qualifies.
    /// </summary>
    private static string[] ListInstalledFonts()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var family in WpfFonts.SystemFontFamilies)
        {
            try
            {
                var src = family.Source;
                int sharp = src.LastIndexOf('#');
                var name = sharp >= 0 ? src[(sharp + 1)..] : src;
                if (!string.IsNullOrWhiteSpace(name) && !name.Contains("Segoe UI", StringComparison.OrdinalIgnoreCase)) set.Add(name.Trim());
            }
            catch { }
        }

        var list = new List<string>();
        foreach (var f in PreferredFonts)
            if (set.Contains(f)) list.Add(f);
        foreach (var f in set.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
        {
            // This skips fonts the preferred pass has already added.
            if (list.Contains(f, StringComparer.OrdinalIgnoreCase)) continue;
            if (f.Contains("丸ゴシック", StringComparison.OrdinalIgnoreCase)
                || f.Contains("丸ｺﾞｼｯｸ", StringComparison.OrdinalIgnoreCase)
                || f.Contains("MaruGothic", StringComparison.OrdinalIgnoreCase)
                || f.Contains("Rounded", StringComparison.OrdinalIgnoreCase))
                list.Add(f);
        }
        if (list.Count == 0) list.Add("Arial");
        return list.ToArray();
    }

    /// <summary>
    /// Straight-line distance, used only by the callout tip check.
    /// </summary>
    private static float Dist(SKPoint a, SKPoint b) { float dx = a.X - b.X, dy = a.Y - b.Y; return MathF.Sqrt(dx * dx + dy * dy); }
}
