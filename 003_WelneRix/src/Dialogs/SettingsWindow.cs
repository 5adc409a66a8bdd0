/*
 * Loads an AppSettings object into the controls when the window opens and writes the edited values
 * back only when OK is pressed. The constructor first localizes all text, then picks the theme,
 * default save format, quality sliders and language. The theme and format lists are matched to
 * settings by position, and the language list by the code stored in each row's Tag. Ok_Click
 * reverses each of these mappings, so the order of list items and switch arms must stay the same
 * in both places.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galrarel.Shared.Services;
using WelneRix.Services;

namespace WelneRix.Dialogs;

public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;

    /// <summary>The interface languages, in list order.</summary>
    private static readonly (string Code, string NameKey)[] Languages =
    {
        ("", "settings.language.system"), ("ja", "lang.ja"), ("en", "lang.en"), ("ko", "lang.ko"),
        ("zh", "lang.zh"), ("zh-TW", "lang.zhtw"), ("fr", "lang.fr"), ("de", "lang.de"),
        ("it", "lang.it"), ("es", "lang.es"),
    };

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        // This must run before the selections below because it clears and refills the theme and
        // language lists. On first call no language is highlighted, so the language selection is
        // left to the SelectLanguage call further down.
        ApplyLocalText();
        // The enum's numeric value is used as the list position, so it must follow the order
        // System, Light, Dark that ApplyLocalText adds.
        ThemeBox.SelectedIndex = (int)settings.Theme;
        // Any extension not listed, such as ".png" or an unknown one, falls to row 0 (PNG), which
        // is what Ok_Click turns back into ".png".
        FormatBox.SelectedIndex = settings.DefaultSaveExtension switch
        {
            ".vpng" => 1,
            ".jpg" => 2,
            ".webp" => 3,
            ".avif" => 4,
            ".bmp" => 5,
            _ => 0,
        };
        JpegSlider.Value = settings.JpegQuality;
        WebpSlider.Value = settings.WebpQuality;
        // A stored AVIF quality of 120 is shown as 100, and -5 as 0.
        AvifSlider.Value = Math.Clamp(settings.AvifQuality, 0, 100);
        SelectLanguage(settings.Language);
        ContentRendered += (_, _) => FocusInitialField();
    }

    private void FocusInitialField()
    {
        Dispatcher.BeginInvoke(() =>
        {
            ThemeBox.Focus();
            Keyboard.Focus(ThemeBox);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ApplyLocalText()
    {
        Title = Loc.T("settings.title");
        HeadingText.Text = Loc.T("settings.heading");
        ThemeLabel.Text = Loc.T("settings.theme");
        LanguageLabel.Text = Loc.T("settings.language");
        FormatLabel.Text = Loc.T("settings.format");
        FormatPng.Content = Loc.T("settings.format.png");
        FormatPngObjects.Content = Loc.T("settings.format.pngObjects");
        FormatJpeg.Content = Loc.T("settings.format.jpeg");
        FormatWebp.Content = Loc.T("settings.format.webp");
        FormatAvif.Content = Loc.T("settings.format.avif");
        FormatBmp.Content = Loc.T("settings.format.bmp");
        JpegLabelTitle.Text = Loc.T("settings.jpeg");
        WebpLabelTitle.Text = Loc.T("settings.webp");
        AvifLabelTitle.Text = Loc.T("settings.avif");
        OkButton.Content = Loc.T("settings.ok");
        CancelButton.Content = Loc.T("settings.cancel");
        // The theme choice is remembered across the clear. If nothing was selected (-1), row 0 is
        // chosen, and the index is capped at 2, the last of the three rows.
        int theme = ThemeBox.SelectedIndex;
        ThemeBox.Items.Clear();
        ThemeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("settings.theme.system") });
        ThemeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("settings.theme.light") });
        ThemeBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Loc.T("settings.theme.dark") });
        ThemeBox.SelectedIndex = Math.Clamp(theme < 0 ? 0 : theme, 0, 2);

        // The language list is refilled in the same pass so its names take the
        // current language too, with the highlighted entry preserved.
        string? currentLanguage = (LanguageBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        LanguageBox.Items.Clear();
        foreach ((string code, string nameKey) in Languages)
            LanguageBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = Loc.T(nameKey),
                Tag = code,
            });
        if (currentLanguage is not null)
            SelectLanguage(currentLanguage);
    }

    /// <summary>Highlight the language matching <paramref name="opt"/>, falling
    /// back to "follow the system". Comparing the stored code (never the row's
    /// text) keeps the choice correct across live re-translation.</summary>
    private void SelectLanguage(string opt)
    {
        // A null code becomes "" and spaces are trimmed. Together with the case-insensitive
        // compare, " EN " matches "en", and "" matches the follow-system row.
        opt = (opt ?? "").Trim();
        for (int i = 0; i < LanguageBox.Items.Count; i++)
        {
            if (LanguageBox.Items[i] is System.Windows.Controls.ComboBoxItem item &&
                item.Tag is string code && string.Equals(code, opt, StringComparison.OrdinalIgnoreCase))
            {
                LanguageBox.SelectedIndex = i;
                return;
            }
        }
        // An unknown code, for example "pt", selects row 0, the follow-system entry.
        LanguageBox.SelectedIndex = 0;
    }

    private void JpegSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label can still be null if the slider's value changes while the XAML is loading,
        // before that field is set.
        if (JpegLabel is not null)
            JpegLabel.Text = ((int)e.NewValue).ToString();
    }

    private void WebpSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (WebpLabel is not null)
            WebpLabel.Text = ((int)e.NewValue).ToString();
    }

    private void AvifSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (AvifLabel is not null)
            AvifLabel.Text = ((int)e.NewValue).ToString();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        _settings.Theme = (WelneRix.Services.ThemeMode)ThemeBox.SelectedIndex;
        _settings.DefaultSaveExtension = FormatBox.SelectedIndex switch
        {
            1 => ".vpng",
            2 => ".jpg",
            3 => ".webp",
            4 => ".avif",
            5 => ".bmp",
            _ => ".png",
        };
        // The cast truncates, so a slider value of 85.7 is saved as 85.
        _settings.JpegQuality = (int)JpegSlider.Value;
        _settings.WebpQuality = (int)WebpSlider.Value;
        _settings.AvifQuality = (int)AvifSlider.Value;
        // A row without a string Tag, or no selection at all, is saved as "", the code for
        // following the system language.
        _settings.Language = (LanguageBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "";
        DialogResult = true;
    }
}
