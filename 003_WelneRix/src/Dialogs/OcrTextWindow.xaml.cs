/*
 * Shows recognised text in a window, keeping at most one such window per owner through the static
 * OpenByOwner map. Show either creates the window or hands new text to the one already open. The
 * raw text is kept so the strip-breaks checkbox can reformat it at any time through
 * OcrText.FormatForClipboard. Cut, paste, delete and undo are blocked both as commands and in the
 * context menu, while copying stays possible. Window settings are applied from App.Settings on
 * creation and captured and saved when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galrarel.Shared.Ocr;
using Galrarel.Shared.Services;

namespace WelneRix.Dialogs;

public partial class OcrTextWindow : Window
{
    /// <summary>
    /// An entry is removed when its window closes, so a closed window is never reused and the owner
    /// gets a fresh one next time.
    /// </summary>
    private static readonly Dictionary<Window, OcrTextWindow> OpenByOwner = [];

    /// <summary>
    /// Unformatted recognised text. Body only ever shows a formatted copy, so unticking the
    /// checkbox restores the original line breaks.
    /// </summary>
    private string _raw;
    /// <summary>
    /// Strip_Changed returns early until this is set, so a checkbox change raised while the
    /// constructor sets IsChecked neither formats text nor calls the callback.
    /// </summary>
    private bool _ready;
    private readonly Action<bool>? _onStripBreaks;

    private OcrTextWindow(string raw, bool stripBreaks, OcrEngineChoice engine, Action<bool>? onStripBreaks)
    {
        InitializeComponent();
        _raw = raw;
        _onStripBreaks = onStripBreaks;

        Title = Loc.Tf("ocr.title", EngineCaption(engine));
        CopyButton.Content = Loc.T("ocr.copyAll");
        CloseButton.Content = Loc.T("ocr.close");
        StripBreaksBox.Content = Loc.T("ocr.stripBreaks");
        StripBreaksBox.IsChecked = stripBreaks;

        _ready = true;
        // The text is formatted once here, after the checkbox holds its initial value.
        ApplyText();

        DenyEdit(ApplicationCommands.Cut);
        DenyEdit(ApplicationCommands.Paste);
        DenyEdit(ApplicationCommands.Delete);
        DenyEdit(ApplicationCommands.Undo);
        Body.ContextMenuOpening += (_, _) => DisableEditItems(Body.ContextMenu);
        // Handling Escape in the preview phase closes the window before Body can act on the key.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };

        App.Settings.ApplyOcrTextWindow(this);
        Closing += (_, _) =>
        {
            // Failures while storing settings are swallowed so they cannot stop the window from
            // closing.
            try { App.Settings.CaptureOcrTextWindow(this); App.Settings.Save(); } catch { }
        };
    }

    public bool StripBreaks => StripBreaksBox.IsChecked == true;

    public static void Show(Window owner, string rawText, bool stripBreaks, OcrEngineChoice engine, Action<bool>? onStripBreaks)
    {
        // A window already open for this owner is reused: its text and title change, but its
        // checkbox state and callback stay as they were.
        if (OpenByOwner.TryGetValue(owner, out var existing))
        {
            existing.Replace(rawText, engine);
            if (!existing.IsVisible) existing.Show();
            existing.Activate();
            return;
        }

        var w = new OcrTextWindow(rawText, stripBreaks, engine, onStripBreaks) { Owner = owner };
        w.Closed += (_, _) => OpenByOwner.Remove(owner);
        OpenByOwner[owner] = w;
        w.Show();
    }

    private void Replace(string raw, OcrEngineChoice engine)
    {
        _raw = raw;
        Title = Loc.Tf("ocr.title", EngineCaption(engine));
        ApplyText();
    }

    private void DenyEdit(RoutedUICommand command)
    {
        // The binding reports the command as not executable and marks the query handled, so the
        // command stays disabled for Body.
        Body.CommandBindings.Add(new CommandBinding(
            command,
            (_, _) => { },
            (_, e) =>
            {
                e.CanExecute = false;
                e.Handled = true;
            }));
    }

    private static void DisableEditItems(ContextMenu? menu)
    {
        // Body may have no context menu, in which case there is nothing to disable.
        if (menu == null) return;
        foreach (var obj in menu.Items)
        {
            if (obj is not MenuItem mi) continue;
            if (mi.Command == ApplicationCommands.Cut
                || mi.Command == ApplicationCommands.Paste
                || mi.Command == ApplicationCommands.Delete
                || mi.Command == ApplicationCommands.Undo)
                mi.IsEnabled = false;
        }
    }

    /// <summary>
    /// Only PpOcrV6 gets its own caption; any other engine value is labelled as the Windows engine.
    /// </summary>
    private static string EngineCaption(OcrEngineChoice engine) => engine == OcrEngineChoice.PpOcrV6
        ? Loc.T("ocr.engine.ppocr")
        : Loc.T("ocr.engine.windows");

    private void Strip_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        ApplyText();
        // The callback receives the new state after the text has been reformatted.
        _onStripBreaks?.Invoke(StripBreaks);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ApplyText() => Body.Text = OcrText.FormatForClipboard(_raw, StripBreaks);

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // This copies the displayed, already formatted text; if the clipboard call throws, a
        // warning is shown instead.
        try { Clipboard.SetText(Body.Text); }
        catch { AppMessage.Warning(this, Loc.T("ocr.copyFail"), "Galrarel"); }
    }
}
