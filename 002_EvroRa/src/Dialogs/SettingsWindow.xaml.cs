/*
 * Loads the values in App.Settings into the window's controls when it opens, and writes them back
 * only when OK is pressed. The constructor builds the language, theme, fullscreen-target and
 * monitor lists in code, each item tagged with the value that gets stored. Ok_Click reads those
 * tags, saves, syncs startup and reapplies the theme. The OCR engine choice depends on a Tesseract
 * probe run once as the window opens, and Ok_Click checks that result again before storing
 * Tesseract.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvroRa.Controls;
using EvroRa.Services;
using Galrarel.Shared.Services;

namespace EvroRa.Dialogs;

/// <summary>The settings window.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        // Manual placement lets MonitorLayout.CenterOnce set the position itself, and the window
        // starts fully transparent while that happens.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Opacity = 0;
        WindowCaption.Apply(this, App.Settings.IsDark());
        MonitorLayout.CenterOnce(this);

        ApplyLoc();

        var s = App.Settings;
        BarHotkeyBox.Gesture = s.CaptureBarHotkey;
        RegionHotkeyBox.Gesture = s.RegionHotkey;
        FreeformHotkeyBox.Gesture = s.FreeformHotkey;
        WindowHotkeyBox.Gesture = s.WindowHotkey;
        FullscreenHotkeyBox.Gesture = s.FullscreenHotkey;
        OcrHotkeyBox.Gesture = s.OcrHotkey;
        ClipboardCheck.IsChecked = s.OutputClipboard;
        FileCheck.IsChecked = s.OutputFile;
        EditorCheck.IsChecked = s.OutputEditor;
        CursorCheck.IsChecked = s.IncludeCursor;
        OcrAutoCopyCheck.IsChecked = s.OcrAutoCopy;
        OcrStripBreaksCheck.IsChecked = s.OcrRemoveLineBreaks;
        ApplyOcrEngine(s.OcrEngine);
        // A blank saved folder shows the resolved default path, so pressing OK stores that
        // resolved path in place of the blank.
        FolderBox.Text = string.IsNullOrWhiteSpace(s.SaveFolder) ? s.ResolveSaveFolder() : s.SaveFolder;
        StartupCheck.IsChecked = s.StayResident;

        // --- Language ---
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("settings.language.system"), Tag = "" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.en"), Tag = "en" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.ja"), Tag = "ja" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.ko"), Tag = "ko" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.zh"), Tag = "zh" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.zhtw"), Tag = "zh-TW" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.fr"), Tag = "fr" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.de"), Tag = "de" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.it"), Tag = "it" });
        LanguageBox.Items.Add(new ComboBoxItem { Content = Loc.T("lang.es"), Tag = "es" });
        // An unknown or null language falls back to the first item, whose tag is empty.
        SelectByTag(LanguageBox, s.Language);

        // --- Theme ---
        ThemeBox.Items.Add(new ComboBoxItem { Content = Loc.T("settings.theme.system"), Tag = (int)CaptureTheme.System });
        ThemeBox.Items.Add(new ComboBoxItem { Content = Loc.T("settings.theme.light"), Tag = (int)CaptureTheme.Light });
        ThemeBox.Items.Add(new ComboBoxItem { Content = Loc.T("settings.theme.dark"), Tag = (int)CaptureTheme.Dark });
        // The raw enum value is used as an index, so this holds only while the CaptureTheme values
        // equal the positions of the three items added above.
        ThemeBox.SelectedIndex = (int)s.Theme;

        // --- Fullscreen target ---
        FullscreenTargetBox.Items.Add(new ComboBoxItem { Content = Loc.T("settings.fullscreen.cursor"), Tag = (int)FullscreenTarget.CursorMonitor });
        FullscreenTargetBox.Items.Add(new ComboBoxItem { Content = Loc.T("settings.fullscreen.all"), Tag = (int)FullscreenTarget.AllMonitors });
        FullscreenTargetBox.Items.Add(new ComboBoxItem { Content = Loc.T("settings.fullscreen.specific"), Tag = (int)FullscreenTarget.SpecificMonitor });
        // Like the theme box, this relies on the FullscreenTarget values matching the order in
        // which the items were added.
        FullscreenTargetBox.SelectedIndex = (int)s.FullscreenTarget;
        // The handler is attached after the initial selection, so setting SelectedIndex does not
        // trigger it; the explicit call below covers the starting state.
        FullscreenTargetBox.SelectionChanged += (_, _) => UpdateMonitorBoxEnabled();

        // --- Per-monitor options ---
        var monitors = System.Windows.Forms.Screen.AllScreens;
        for (int mi = 0; mi < monitors.Length; mi++)
        {
            var b = monitors[mi].Bounds;
            FullscreenMonitorBox.Items.Add(new ComboBoxItem
            {
                Content = Loc.Tf("settings.fullscreen.monitorItem", mi + 1, b.Width, b.Height),
                Tag = mi,
            });
        }
        // Math.Clamp throws when its max is below its min, so an empty list (max -1) would fail on
        // the next line; the placeholder keeps at least one item.
        if (FullscreenMonitorBox.Items.Count == 0)
        {
            FullscreenMonitorBox.Items.Add(new ComboBoxItem { Content = "1", Tag = 0 });
        }
        // For example, a saved index of 3 with two monitors clamps to 1, and a negative index
        // clamps to 0.
        FullscreenMonitorBox.SelectedIndex = Math.Clamp(s.FullscreenMonitorIndex, 0, FullscreenMonitorBox.Items.Count - 1);
        UpdateMonitorBoxEnabled();

        // --- Format / quality ---
        foreach (ComboBoxItem it in FormatBox.Items)
        {
            // The format items come from the markup with string tags; the saved extension is
            // matched against them, and index 0 is used when nothing matches.
            if (it.Tag as string == s.SaveExtension) { FormatBox.SelectedItem = it; break; }
        }
        if (FormatBox.SelectedItem == null) FormatBox.SelectedIndex = 0;

        // Stored qualities outside the slider ranges are clamped, so a saved JPEG quality of 20
        // shows as 40 and is saved as 40 on OK.
        JpegSlider.Value = Math.Clamp(s.JpegQuality, 40, 100);
        WebpSlider.Value = Math.Clamp(s.WebpQuality, 40, 100);
        AvifSlider.Value = Math.Clamp(s.AvifQuality, 0, 100);
        // The labels are also set here because ValueChanged does not fire when the clamped value
        // equals the slider's current value.
        JpegValueLabel.Text = ((int)JpegSlider.Value).ToString();
        WebpValueLabel.Text = ((int)WebpSlider.Value).ToString();
        AvifValueLabel.Text = ((int)AvifSlider.Value).ToString();

        // Focus is set only after the first render, when the controls can take keyboard focus.
        ContentRendered += (_, _) =>
        {
            FocusInitialField();
        };
    }

    private void FocusInitialField()
    {
        // Posting at Input priority defers the focus change until earlier queued work has run. The
        // two calls set logical focus and keyboard focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            LanguageBox.Focus();
            Keyboard.Focus(LanguageBox);
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void JpegSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can be raised while InitializeComponent is still assigning slider values,
        // before the label fields are connected.
        if (JpegValueLabel != null)
            JpegValueLabel.Text = ((int)e.NewValue).ToString();
    }

    private void WebpSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (WebpValueLabel != null)
            WebpValueLabel.Text = ((int)e.NewValue).ToString();
    }

    private void AvifSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (AvifValueLabel != null)
            AvifValueLabel.Text = ((int)e.NewValue).ToString();
    }

    void UpdateMonitorBoxEnabled()
    {
        // The monitor list is enabled only when the selected target's tag is SpecificMonitor;
        // otherwise it is dimmed to 0.45 opacity.
        bool specific = FullscreenTargetBox.SelectedItem is ComboBoxItem sel
            && sel.Tag is int v && v == (int)FullscreenTarget.SpecificMonitor;
        FullscreenMonitorBox.IsEnabled = specific;
        FullscreenMonitorBox.Opacity = specific ? 1 : 0.45;
    }

    /// <summary>Sets the UI text to the current language.</summary>
    void ApplyLoc()
    {
        Title = Loc.T("settings.title");
        LanguageLabel.Text = Loc.T("settings.language");
        ThemeLabel.Text = Loc.T("settings.theme");
        HotkeysLabel.Text = Loc.T("settings.hotkeys");
        HotkeyHintText.Text = Loc.T("settings.hotkey.hint");
        BarHotkeyLabel.Text = Loc.T("settings.hotkey.bar");
        RegionHotkeyLabel.Text = Loc.T("settings.hotkey.region");
        FreeformHotkeyLabel.Text = Loc.T("settings.hotkey.freeform");
        WindowHotkeyLabel.Text = Loc.T("settings.hotkey.window");
        FullscreenHotkeyLabel.Text = Loc.T("settings.hotkey.fullscreen");
        OcrHotkeyLabel.Text = Loc.T("settings.hotkey.ocr");
        AfterLabel.Text = Loc.T("settings.after");
        ClipboardCheck.Content = Loc.T("settings.clipboard");
        FileCheck.Content = Loc.T("settings.file");
        EditorCheck.Content = Loc.T("settings.editor");
        CursorCheck.Content = Loc.T("settings.includeCursor");
        CaptureOptsLabel.Text = Loc.T("settings.captureOpts");
        OcrOptsLabel.Text = Loc.T("tray.ocr");
        OcrEngineLabel.Text = Loc.T("settings.ocr.engine");
        OcrEngineNote.Text = Loc.T("settings.ocr.tesseract.note");
        OcrAutoCopyCheck.Content = Loc.T("ocr.autoCopy");
        OcrStripBreaksCheck.Content = Loc.T("ocr.stripBreaks");
        FullscreenTargetLabel.Text = Loc.T("settings.fullscreen");
        FolderLabel.Text = Loc.T("settings.folder");
        FormatLabel.Text = Loc.T("settings.format");
        JpegLabelTitle.Text = Loc.T("settings.jpeg");
        WebpLabelTitle.Text = Loc.T("settings.webp");
        AvifLabelTitle.Text = Loc.T("settings.avif");
        StartupCheck.Content = Loc.T("settings.startup");
        OkButton.Content = Loc.T("settings.ok");
        CancelButton.Content = Loc.T("settings.cancel");
    }

    /// <summary>Builds the OCR engine choices from whether Tesseract is installed.</summary>
    void ApplyOcrEngine(OcrEngineChoice saved)
    {
        // The probe runs each time the window opens, so installing Tesseract is picked up the next
        // time the settings are shown.
        var install = TesseractInstall.Probe();

        // The Windows engine can always be chosen.
        OcrEngineWindows.Content = EngineLabel(Loc.T("settings.ocr.windows"));

        // Tesseract can be used only with both the install and the language pack.
        OcrEngineTesseract.IsEnabled = install.Ready;
        // The label states why Tesseract is unavailable (no install, or no language pack) or just
        // names the engine when it is ready.
        OcrEngineTesseract.Content = EngineLabel(install.Availability switch
        {
            TesseractAvailability.NotInstalled => Loc.T("settings.ocr.tesseract.needInstall"),
            TesseractAvailability.MissingLanguage => Loc.T("settings.ocr.tesseract.needLang"),
            _ => Loc.T("settings.ocr.tesseract"),
        });

        // A saved Tesseract choice falls back to Windows when the probe says it is not ready; for
        // example, a saved Tesseract choice with the language pack missing selects the Windows
        // radio button.
        bool useTesseract = saved == OcrEngineChoice.Tesseract && install.Ready;
        OcrEngineTesseract.IsChecked = useTesseract;
        OcrEngineWindows.IsChecked = !useTesseract;

        // The install hint shows only when Tesseract cannot be used.
        OcrEngineNote.Visibility = install.Ready ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Wrapping lets the longer unavailability messages fit inside the radio button instead of
    /// widening the window.
    /// </summary>
    static TextBlock EngineLabel(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>Selects the item whose tag matches (the first item when none does).</summary>
    static void SelectByTag(ComboBox box, string tag)
    {
        // Null is treated as empty so it matches the system-language item.
        tag ??= "";
        foreach (ComboBoxItem it in box.Items)
        {
            if (it.Tag as string == tag)
            {
                box.SelectedItem = it;
                return;
            }
        }
        box.SelectedIndex = 0;
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.T("settings.folder"),
            InitialDirectory = FolderBox.Text,
        };
        // If the folder dialog is cancelled, the text box keeps its previous value.
        if (dialog.ShowDialog() == true)
        {
            FolderBox.Text = dialog.FolderName;
        }
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        var s = App.Settings;

        // --- Hotkeys ---
        s.CaptureBarHotkey = BarHotkeyBox.Gesture.Trim();
        s.RegionHotkey = RegionHotkeyBox.Gesture.Trim();
        s.FreeformHotkey = FreeformHotkeyBox.Gesture.Trim();
        s.WindowHotkey = WindowHotkeyBox.Gesture.Trim();
        s.FullscreenHotkey = FullscreenHotkeyBox.Gesture.Trim();
        s.OcrHotkey = OcrHotkeyBox.Gesture.Trim();
        s.OutputClipboard = ClipboardCheck.IsChecked == true;
        s.OutputFile = FileCheck.IsChecked == true;
        s.OutputEditor = EditorCheck.IsChecked == true;
        s.IncludeCursor = CursorCheck.IsChecked == true;

        // --- OCR ---
        s.OcrEngine = OcrEngineTesseract.IsChecked == true && OcrEngineTesseract.IsEnabled
            ? OcrEngineChoice.Tesseract
            : OcrEngineChoice.Windows;
        s.OcrAutoCopy = OcrAutoCopyCheck.IsChecked == true;
        s.OcrRemoveLineBreaks = OcrStripBreaksCheck.IsChecked == true;

        // --- Save ---
        s.SaveFolder = FolderBox.Text.Trim();
        s.StayResident = StartupCheck.IsChecked == true;
        // Each combo-box value is written only when the selection and its tag have the expected
        // types; otherwise the previous setting stays.
        if (FormatBox.SelectedItem is ComboBoxItem fmtItem
            && fmtItem.Tag is string ext) s.SaveExtension = ext;
        s.JpegQuality = (int)JpegSlider.Value;
        s.WebpQuality = (int)WebpSlider.Value;
        s.AvifQuality = (int)AvifSlider.Value;

        // --- Language / theme ---
        if (LanguageBox.SelectedItem is ComboBoxItem langItem
            && langItem.Tag is string lang) s.Language = lang;
        if (ThemeBox.SelectedItem is ComboBoxItem themeItem
            && themeItem.Tag is int theme) s.Theme = (CaptureTheme)theme;

        // --- Fullscreen ---
        if (FullscreenTargetBox.SelectedItem is ComboBoxItem targetItem
            && targetItem.Tag is int tgt) s.FullscreenTarget = (FullscreenTarget)tgt;
        if (FullscreenMonitorBox.SelectedItem is ComboBoxItem monItem
            && monItem.Tag is int mon) s.FullscreenMonitorIndex = mon;

        // With every output off, the clipboard (the default) is turned back on.
        if (!s.OutputClipboard && !s.OutputFile && !s.OutputEditor) s.OutputClipboard = true;

        // The settings are saved before the startup entry is synced and the theme is reapplied
        // from the newly stored Theme value.
        s.Save();
        s.SyncStartup();
        App.ApplyTheme(s.IsDark());

        // Setting DialogResult requires that the window was opened with ShowDialog; it returns
        // true to the caller.
        DialogResult = true;
        Close();
    }
}
