using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvroRa.Services;
using Galrarel.Shared.Services;

namespace EvroRa.Controls;

/// <summary>
/// Captures a key combination when focused: click the box, press a
/// combination — modifiers + key — and it lands in the <see cref="Gesture"/>
/// property. Backspace or Delete on its own clears it (shortcut disabled).
/// Keystrokes never reach any edit control, so nothing is typed into the box.
/// </summary>
public sealed class HotkeyBox : TextBox
{
    /// <summary>
    /// Two-way by default so a plain binding writes the recorded combination back to settings; an
    /// empty string means no shortcut.
    /// </summary>
    public static readonly DependencyProperty GestureProperty =
        DependencyProperty.Register(
            nameof(Gesture), typeof(string), typeof(HotkeyBox),
            new FrameworkPropertyMetadata(
                "",
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnGestureChanged));

    public string Gesture
    {
        get => (string)GetValue(GestureProperty);
        set => SetValue(GestureProperty, value);
    }

    public HotkeyBox()
    {
        // Read-only keeps the edit commands from altering Text; the key handlers below are the
        // only writers.
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        AcceptsReturn = false;
        AcceptsTab = false;
        // Built in code, so it picks up the dialog field brushes explicitly.
        SetResourceReference(BackgroundProperty, "DlgFieldBg");
        SetResourceReference(ForegroundProperty, "DlgFieldFg");
        SetResourceReference(BorderBrushProperty, "DlgFieldBorder");
        SetResourceReference(CaretBrushProperty, "DlgFieldFg");
        BorderThickness = new Thickness(1);
        Cursor = Cursors.Hand;
        VerticalContentAlignment = VerticalAlignment.Center;
        Padding = new Thickness(6, 1, 6, 1);
        Height = 26;
        FontSize = 12;
        ToolTip = Loc.T("settings.hotkey.hint");

        PreviewKeyDown += OnPreviewKeyDown;
        // Text input arrives separately from KeyDown, so it is swallowed here as well.
        PreviewTextInput += (_, e) => e.Handled = true;   // never type into it
        GotFocus += (_, _) =>
        {
            // Global hotkeys are suspended while capturing, so the current
            // combination is not swallowed before it reaches the box.
            (System.Windows.Application.Current as App)?.SuspendHotkeys();

            if (string.IsNullOrWhiteSpace(Gesture))
                Text = Loc.T("settings.hotkey.press");
        };
        LostFocus += (_, _) =>
        {
            RefreshText();
            (System.Windows.Application.Current as App)?.ResumeHotkeys();
        };
        // Gesture may be set before the template exists, so the text is refreshed again once
        // loaded.
        Loaded += (_, _) => RefreshText();
    }

    private static void OnGestureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is HotkeyBox box) box.RefreshText();
    }

    private void RefreshText()
    {
        Text = string.IsNullOrWhiteSpace(Gesture)
            ? (IsFocused ? Loc.T("settings.hotkey.press") : Loc.T("settings.hotkey.none"))
            : Gesture;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled first so even ignored keys such as Tab or Enter never move focus or reach
        // the box.
        e.Handled = true;

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // A lone Backspace or Delete clears the shortcut (it is disabled then).
        if (key is Key.Back or Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
        {
            Gesture = "";
            RefreshText();
            return;
        }

        // Modifier keys alone are not a combination yet — keep waiting.
        if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin
            or Key.Clear or Key.ImeProcessed)
            return;

        // Bits follow the RegisterHotKey flags, e.g. Ctrl+Shift gives 0x2 | 0x4 = 0x6.
        uint modifiers = 0;
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) modifiers |= 0x2; // MOD_CONTROL
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) modifiers |= 0x1;     // MOD_ALT
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) modifiers |= 0x4;   // MOD_SHIFT
        if ((Keyboard.Modifiers & ModifierKeys.Windows) != 0) modifiers |= 0x8; // MOD_WIN

        var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // Zero means no virtual-key mapping; the rest are the generic Shift, Ctrl, Alt and the
        // Windows keys, which cannot be the main key.
        if (vk == 0 || vk is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C) return;

        var gesture = HotkeyParser.Format(modifiers, vk);
        // An empty result from the formatter leaves the previous gesture in place.
        if (string.IsNullOrEmpty(gesture)) return;

        Gesture = gesture;
        RefreshText();
    }
}
