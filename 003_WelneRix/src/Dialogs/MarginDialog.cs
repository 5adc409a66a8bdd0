using System;
using System.Windows;
using WelneRix.Services;
using Galrarel.Shared.Services;
using SkiaSharp;

namespace WelneRix.Dialogs;

/// <summary>
/// Add a padding strip around the whole image: a pixel size and a fill colour.
/// Partial: its InitializeComponent is emitted by the XAML compile.
/// </summary>
public partial class MarginDialog : Window
{
    /// <summary>The chosen strip size and fill colour, valid when the dialog closed with OK.</summary>
    public MarginResult? Result { get; private set; }

    public MarginDialog(int initialPx, SKColor initialFill)
    {
        InitializeComponent();

        Title = Loc.T("margin.title");
        HeadingText.Text = Loc.T("margin.title");
        PixelsLabel.Text = Loc.T("margin.pixels");
        FillLabel.Text   = Loc.T("margin.fill");
        OkButton.Content = Loc.T("dlg.ok");
        CancelButton.Content = Loc.T("dlg.cancel");

        // Written in the current culture; Ok_Click parses with the same culture, so the value
        // round-trips.
        ValueBox.Text = initialPx.ToString();

        // One entry per palette colour, plus a "last colour" entry when the previously used
        // colour isn't in the palette.
        FillBox.Items.Clear();
        int selectIndex = 0;
        for (int i = 0; i < AppPalette.Entries.Length; i++)
        {
            var (key, color, _) = AppPalette.Entries[i];
            FillBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T(key), Tag = color });
            // Matching is on RGB only and a transparent colour never selects a palette entry; the
            // last matching entry wins.
            if (AppPalette.SameRgb(color, initialFill) && initialFill.Alpha > 0) selectIndex = i;
        }

        // A transparent strip is its own entry.
        FillBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("margin.transparent"), Tag = SKColors.Transparent });
        // Transparent goes first so a colour with alpha 0 never gets the "last colour" entry,
        // whatever its RGB.
        if (initialFill.Alpha == 0) selectIndex = FillBox.Items.Count - 1;
        else if (!Array.Exists(AppPalette.Entries, e => AppPalette.SameRgb(e.Color, initialFill)) && initialFill.Alpha > 0)
        {
            // Keeps a custom colour that is not in the palette selectable, with its alpha, and
            // preselected.
            FillBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("margin.lastColor"), Tag = initialFill });
            selectIndex = FillBox.Items.Count - 1;
        }

        FillBox.SelectedIndex = selectIndex;

        // Selected and focused so typing replaces the old width at once.
        ValueBox.SelectAll();
        ValueBox.Focus();
    }

    public static MarginResult? Show(Window owner, int initialPx, SKColor initialFill)
    {
        var dlg = new MarginDialog(initialPx, initialFill) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Result : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Zero, negative or non-numeric widths keep the dialog open; Result stays unset until a
        // valid value is given.
        if (!int.TryParse(ValueBox.Text, out int px) || px <= 0)
        {
            AppMessage.Info(this, Loc.T("margin.invalid"), Loc.T("margin.title"));
            return;
        }

        // White is used only when no item with a colour tag is selected.
        SKColor fill = SKColors.White;
        if (FillBox.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: SKColor c }) fill = c;

        Result = new MarginResult(px, fill);
        // Setting DialogResult closes the dialog; Result is assigned first so Show can read it.
        DialogResult = true;
    }
}
