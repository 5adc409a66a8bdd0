using System;
using System.Windows;
using System.Windows.Controls;
using Galrarel.Shared.Services;

namespace WelneRix.Dialogs;

/// <summary>
/// Width / height prompt with an optional "keep aspect ratio" lock. Returns the
/// chosen size through <see cref="ResultWidth"/> / <see cref="ResultHeight"/>.
/// </summary>
public partial class SizeDialog : Window
{
    /// <summary>
    /// Fixed at construction from the starting size, so repeated edits never drift: 1920x1080 gives
    /// 1.777…, and width 1000 always yields height 563.
    /// </summary>
    private readonly double _aspect;     // width / height of the source
    /// <summary>
    /// Guards against re-entry: setting the other box's Text raises TextChanged on it, which would
    /// otherwise sync back and overwrite the user's value.
    /// </summary>
    private bool _syncing;

    public int ResultWidth { get; private set; }
    public int ResultHeight { get; private set; }

    public SizeDialog(int width, int height)
    {
        InitializeComponent();
        Title = Loc.T("size.title");
        HeadingText.Text = Loc.T("size.heading");
        WidthLabel.Text = Loc.T("size.width");
        HeightLabel.Text = Loc.T("size.height");
        KeepAspectBox.Content = Loc.T("size.keepAspect");
        OkButton.Content = Loc.T("dlg.ok");
        CancelButton.Content = Loc.T("dlg.cancel");

        // A zero or negative height would divide by zero; falling back to 1.0 links the two boxes
        // one to one.
        _aspect = height <= 0 ? 1.0 : width / (double)height;
        // Seeding the boxes must not trigger a sync, or rounding could alter the caller's starting
        // size.
        _syncing = true;
        WidthBox.Text = width.ToString(System.Globalization.CultureInfo.InvariantCulture);
        HeightBox.Text = height.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _syncing = false;
        WidthBox.SelectAll();
        WidthBox.Focus();
    }

    /// <summary>Shows the dialog; returns the chosen size or null when cancelled.</summary>
    public static (int Width, int Height)? Show(Window owner, int width, int height)
    {
        var dlg = new SizeDialog(width, height) { Owner = owner };
        return dlg.ShowDialog() == true ? (dlg.ResultWidth, dlg.ResultHeight) : null;
    }

    // Adjust the other field to hold the aspect ratio while the lock is on.
    private void Size_Changed(object sender, TextChangedEventArgs e)
    {
        if (_syncing || KeepAspectBox.IsChecked != true)
        {
            return;
        }
        _syncing = true;
        // Partial or invalid input leaves the other box untouched; Ok_Click rejects it later.
        if (sender == WidthBox && int.TryParse(WidthBox.Text, out var w) && w > 0)
        {
            // Math.Max keeps very wide ratios from rounding the height down to 0, which Ok_Click
            // would refuse.
            HeightBox.Text = Math.Max(1, (int)Math.Round(w / _aspect))
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        else if (sender == HeightBox && int.TryParse(HeightBox.Text, out var h) && h > 0)
        {
            WidthBox.Text = Math.Max(1, (int)Math.Round(h * _aspect))
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        _syncing = false;
    }

    private void Aspect_Changed(object sender, RoutedEventArgs e)
    {
        // Nothing to do: toggling the lock just changes how the next edit syncs.
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(WidthBox.Text, out var w) || w <= 0 ||
            !int.TryParse(HeightBox.Text, out var h) || h <= 0)
        {
            AppMessage.Info(this, Loc.T("size.invalid"), Loc.T("size.title"));
            return;
        }
        ResultWidth = w;
        ResultHeight = h;
        // Setting DialogResult closes the dialog, and Show then reads ResultWidth and
        // ResultHeight.
        DialogResult = true;
    }
}
