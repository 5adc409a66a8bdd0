using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Galrarel.Shared.Dialogs;
using Galrarel.Shared.Services;
using SkiaSharp;
using WelneRix.Dialogs;
using WelneRix.Models;
using WelneRix.Services;

namespace WelneRix;

// Commands: copy, copy and close, paste, share and drag out; manual, settings and about; the
// status bar's copy path / copy name and image properties. The image commands are in
// MainWindow.Image.cs.
public partial class MainWindow
{
    /// <summary>The texts of the Edit, Image and Help commands, their toolbar buttons and Share.</summary>
    private void ApplyCommandText()
    {
        MenuShare.Header = Loc.T("menu.share");
        MenuCopy.Header = Loc.T("menu.copy");
        MenuCopyClose.Header = Loc.T("menu.copyClose");
        MenuPaste.Header = Loc.T("menu.paste");
        MenuResize.Header = Loc.T("menu.resize");
        MenuRotateCw.Header = Loc.T("menu.rotateCw");
        MenuRotateCcw.Header = Loc.T("menu.rotateCcw");
        MenuFlipH.Header = Loc.T("menu.flipH");
        MenuFlipV.Header = Loc.T("menu.flipV");
        MenuFlattenAnnotations.Header = Loc.T("menu.flattenAnnotations");
        MenuMargin.Header = Loc.T("menu.margin");
        MenuManual.Header = Loc.T("menu.manual");
        MenuSettings.Header = Loc.T("menu.settings");
        MenuAbout.Header = Loc.T("menu.about");

        BtnCopy.ToolTip = Loc.T("tt.copy");
        BtnCopyClose.ToolTip = Loc.T("tt.copyClose");
        BtnPaste.ToolTip = Loc.T("tt.paste");
        BtnRotateCw.ToolTip = Loc.T("tt.rotateCw");
        BtnRotateCcw.ToolTip = Loc.T("tt.rotateCcw");
        BtnFlipH.ToolTip = Loc.T("tt.flipH");
        BtnFlipV.ToolTip = Loc.T("tt.flipV");
        BtnResize.ToolTip = Loc.T("tt.resize");
        BtnFlattenAnnotations.ToolTip = Loc.T("tt.flattenAnnotations");
        BtnShare.ToolTip = Loc.T("tt.share");
        BtnDragOut.ToolTip = Loc.T("tt.dragOut");
        BtnMore.ToolTip = Loc.T("tt.more");
    }

    /// <summary>Copy: the image with its objects drawn in goes to the clipboard. False when there
    /// is no image or the clipboard refused it.</summary>
    private bool CopyImage()
    {
        if (_current is not { Doc.Image: not null } tab) return false;
        try
        {
            using var flat = ImageIO.Flatten(tab.Doc);
            ImageIO.CopyToClipboard(flat);
            return true;
        }
        // Another program may hold the clipboard open.
        catch { return false; }
    }

    /// <summary>Copy and close: copies, then closes the tab (asking first when it has changes).</summary>
    private void CopyAndClose()
    {
        if (_current is { } tab && CopyImage()) CloseTab(tab);
    }

    /// <summary>
    /// Paste: a PDF file on the clipboard goes through Open (the trial gate, then the import); a
    /// copied icon meets the same gate. A picture becomes the image of an empty tab, or else a
    /// picture object in the middle of the current image, selected, as one undo step.
    /// </summary>
    private void Paste()
    {
        if (_current is not { } tab) return;
        if (ImageIO.ClipboardPdfPath() is { } pdf)
        {
            OpenPath(pdf);
            return;
        }
        // A copied file that only the full version opens (an icon) meets Open's trial gate too.
        if (FeatureTrial.IsLimited && ImageIO.ClipboardFileList() is { } files
            && files.Any(f => File.Exists(f) && FeatureTrial.IsPaidOpenPath(f)))
        {
            FeatureTrial.Explain(this);
            return;
        }
        SKBitmap? bmp;
        // Another program may hold the clipboard open.
        try { bmp = ImageIO.FromClipboard(); }
        catch { return; }
        if (bmp == null) return;
        if (tab.Doc.IsEmpty)
        {
            ShowInTab(new EditorDocument { Image = bmp, KeepObjects = DefaultKeepObjects });
            return;
        }
        var img = tab.Doc.Image!;
        BeginEdit();
        tab.Doc.Objects.Add(new Annotation
        {
            Kind = AnnoKind.Image,
            EmbeddedBitmap = bmp,
            Bounds = SKRect.Create((img.Width - bmp.Width) / 2f, (img.Height - bmp.Height) / 2f, bmp.Width, bmp.Height),
        });
        tab.Selected = tab.Doc.Objects.Count - 1;
        EndEdit();
    }

    /// <summary>Share: a saved file without changes is shared as it is, anything else as a
    /// flattened PNG.</summary>
    private void Share()
    {
        if (_current is not { Doc.Image: not null } tab)
        {
            AppMessage.Info(this, Loc.T("msg.shareEmpty"), "Galrarel");
            return;
        }
        var doc = tab.Doc;
        bool shown = doc.Path != null && !doc.Dirty
            ? ShareUI.ShareFile(this, doc.Path)
            : ShareUI.ShareDocument(this, doc, TabName(tab));
        if (!shown) AppMessage.Warning(this, Loc.T("msg.shareFail"), "Galrarel");
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => CopyImage();

    private void CopyClose_Click(object sender, RoutedEventArgs e) => CopyAndClose();

    private void Paste_Click(object sender, RoutedEventArgs e) => Paste();

    private void Share_Click(object sender, RoutedEventArgs e) => Share();

    private Point _dragOutStart;

    private void DragOut_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => _dragOutStart = e.GetPosition(this);

    /// <summary>Drag out: once the pointer has moved a drag's distance with the button down, the
    /// flattened image is written as a temporary PNG and dragged as a file.</summary>
    private void DragOut_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // The button holds the mouse from a press on it until the release.
        if (!BtnDragOut.IsMouseCaptured || _current is not { Doc.Image: not null } tab) return;
        var moved = e.GetPosition(this) - _dragOutStart;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        string path;
        try { path = ShareUI.WriteTempPng(tab.Doc, TabName(tab)); }
        catch { return; }
        // The button gives up the mouse, so it does not stay pressed after the drop.
        BtnDragOut.ReleaseMouseCapture();
        DragDrop.DoDragDrop(BtnDragOut, new DataObject(DataFormats.FileDrop, new[] { path }), DragDropEffects.Copy);
    }

    private void Manual_Click(object sender, RoutedEventArgs e)
    {
        if (!BundledReadme.TryOpen()) AppMessage.Info(this, Loc.T("menu.manualMissing"), "Galrarel");
    }

    /// <summary>Settings: on OK the choices are stored, and the language and theme apply at once
    /// to every text and brush of the window.</summary>
    private void OpenSettings()
    {
        if (new SettingsWindow(App.Settings) { Owner = this }.ShowDialog() != true) return;
        // A settings file that cannot be written keeps the choices for this session.
        try { App.Settings.Save(); } catch { }
        Loc.Apply(App.Settings.Language);
        App.ApplyTheme(App.Settings.IsDark());
        ApplyLocalText();
        RefreshRecent();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();

    private void About_Click(object sender, RoutedEventArgs e) => AboutWindow.Show(this);

    private DispatcherTimer? _statusFlash;

    private void StatusBar_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        // Only a saved document has a path or a name to copy.
        bool saved = _current?.Doc.Path != null;
        CtxCopyPath.IsEnabled = saved;
        CtxCopyName.IsEnabled = saved;
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e) => CopyToClipboard(_current?.Doc.Path);

    private void CopyName_Click(object sender, RoutedEventArgs e)
        => CopyToClipboard(_current?.Doc.Path is { } path ? Path.GetFileName(path) : null);

    /// <summary>Copies the text and says so in place of the file name for a moment.</summary>
    private void CopyToClipboard(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Another program may hold the clipboard open.
        try { Clipboard.SetText(text); }
        catch { return; }
        StatusFile.Text = Loc.T("status.pathCopied");
        if (_statusFlash == null)
        {
            _statusFlash = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _statusFlash.Tick += (_, _) =>
            {
                _statusFlash.Stop();
                if (_current is { } tab) RefreshTab(tab);
            };
        }
        // A second copy restarts the moment.
        _statusFlash.Stop();
        _statusFlash.Start();
    }

    private void ImageInfo_Click(object sender, RoutedEventArgs e)
    {
        if (_current is { } tab) ImageInfoDialog.Show(this, tab.Doc);
    }
}
