using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Galrarel.Shared.Services;
using WelneRix.Models;
using WelneRix.Services;

namespace WelneRix;

/// <summary>
/// The editor window: menu bar, toolbar, tool rail, tabs (one <see cref="EditorDocument"/> each),
/// canvas and status bar. The partial files split it by concern: Tabs, Files, Canvas, Commands,
/// Undo, Tools (the rail), Input (the canvas mouse) and Text.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        // The rail's named elements exist once InitializeComponent has built it.
        InitializeComponent();
        WireTools();
        ApplyLocalText();
        RefreshRecent();
        // An empty tab until a file opens.
        AddTab(new EditorDocument());
        DpiChanged += (_, _) => { UpdateExtent(); Repaint(); };
    }

    /// <summary>
    /// Warm start: the capture program handed over a file (a temporary capture when
    /// <paramref name="asCapture"/>). Shows and raises the window, then opens it. Never throws: an
    /// exception here would end the waiting process.
    /// </summary>
    public void AcceptLaunch(string path, bool asCapture)
    {
        try
        {
            // App made the window without a taskbar button while it waited unseen.
            ShowInTaskbar = true;
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            NativeFlash.BringToFront(new WindowInteropHelper(this).Handle);
            OpenPath(path, asCapture);
        }
        catch
        {
            try { AppMessage.Warning(this, Loc.T("msg.openFail"), "Galrarel"); } catch { }
        }
    }

    /// <summary>Sets every text of the window in the current language.</summary>
    private void ApplyLocalText()
    {
        MenuFile.Header = Loc.T("menu.file");
        MenuNew.Header = Loc.T("menu.new");
        MenuOpen.Header = Loc.T("menu.open");
        MenuRecent.Header = Loc.T("menu.recent");
        MenuSave.Header = Loc.T("menu.save");
        MenuSaveAs.Header = Loc.T("menu.saveAs");
        MenuClose.Header = Loc.T("menu.close");
        MenuDiscardAll.Header = Loc.T("menu.discardAll");
        MenuExit.Header = Loc.T("menu.exit");
        MenuEdit.Header = Loc.T("menu.edit");
        MenuUndo.Header = Loc.T("menu.undo");
        MenuRedo.Header = Loc.T("menu.redo");
        MenuView.Header = Loc.T("menu.view");
        MenuFit.Header = Loc.T("menu.fit");
        MenuZoom100.Header = Loc.T("menu.zoom100");
        MenuImage.Header = Loc.T("menu.image");
        MenuHelp.Header = Loc.T("menu.help");

        BtnNew.ToolTip = Loc.T("tt.new");
        BtnOpen.ToolTip = Loc.T("tt.open");
        BtnOpenRecent.ToolTip = Loc.T("tt.openRecent");
        BtnSave.ToolTip = Loc.T("tt.save");
        BtnSaveAs.ToolTip = Loc.T("tt.saveAs");
        BtnUndo.ToolTip = Loc.T("tt.undo");
        BtnRedo.ToolTip = Loc.T("tt.redo");
        BtnFit.ToolTip = Loc.T("tt.fit");
        BtnZoomOut.ToolTip = Loc.T("tt.zoomOut");
        BtnZoomIn.ToolTip = Loc.T("tt.zoomIn");
        BtnZoom100.ToolTip = Loc.T("tt.zoom100");
        FormatPng.Content = Loc.T("save.png");
        FormatPngObjects.Content = Loc.T("save.pngObjects");
        // A combo box keeps showing the old text of its selected item; RefreshTab below selects it again.
        _syncingFormat = true;
        FormatBox.SelectedIndex = -1;
        _syncingFormat = false;

        CtxCopyPath.Header = Loc.T("status.copyPath");
        CtxCopyName.Header = Loc.T("status.copyName");
        CtxImageInfo.Header = Loc.T("status.imageInfo");
        ApplyCommandText();
        Rail.ToolRailScroll.ApplyLocalText();
        ApplyRailText();

        // Tab names and the status bar carry status.untitled and status.info.
        foreach (var tab in _tabs) RefreshTab(tab);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // While a caption is typed in place, its keys stay with it (Ctrl+Shift+C would close the tab).
        if (e.Handled || _inlineBox != null || _current is not { } tab) return;
        var mods = Keyboard.Modifiers;
        switch (e.Key)
        {
            case Key.N when mods == ModifierKeys.Control: NewCanvas(); break;
            case Key.O when mods == ModifierKeys.Control: OpenWithDialog(); break;
            case Key.S when mods == ModifierKeys.Control: Save(tab); break;
            case Key.S when mods == (ModifierKeys.Control | ModifierKeys.Shift): SaveAs(tab); break;
            case Key.Z when mods == ModifierKeys.Control: Undo(); break;
            case Key.Y when mods == ModifierKeys.Control: Redo(); break;
            case Key.D when mods == ModifierKeys.Control: DuplicateSelected(); break;
            case Key.Delete when mods == ModifierKeys.None: DeleteSelected(); break;
            case Key.C when mods == ModifierKeys.Control: CopyImage(); break;
            case Key.C when mods == (ModifierKeys.Control | ModifierKeys.Shift): CopyAndClose(); break;
            case Key.V when mods == ModifierKeys.Control: Paste(); break;
            // Alt combinations arrive as the System key.
            case Key.System when e.SystemKey == Key.S && mods == ModifierKeys.Alt: OpenSettings(); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>Exit: each changed tab asks to be saved; Cancel, or a save that fails, keeps the
    /// window open.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        foreach (var tab in _tabs.ToList())
        {
            if (!ConfirmClose(tab))
            {
                e.Cancel = true;
                return;
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        foreach (var tab in _tabs) tab.Dispose();
        _tabs.Clear();
        _current = null;
        base.OnClosed(e);
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
}
