using System.IO;
using System.Windows;
using System.Windows.Controls;
using Galrarel.Shared.Services;
using SkiaSharp;
using WelneRix.Models;
using WelneRix.Services;

namespace WelneRix;

// Tabs: one document each, with how it is viewed; headers, closing one or all.
public partial class MainWindow
{
    /// <summary>One tab: its document and its own view of it.</summary>
    private sealed partial class DocTab : IDisposable
    {
        public DocTab(EditorDocument doc) => Doc = doc;

        public EditorDocument Doc { get; private set; }
        public ListBoxItem Header { get; } = new();
        /// <summary>Device pixels per image pixel.</summary>
        public float Zoom { get; set; } = 1f;
        /// <summary>Fit the view once the canvas has a size (a newly shown image).</summary>
        public bool FitPending { get; set; } = true;
        public double ScrollX { get; set; }
        public double ScrollY { get; set; }
        /// <summary>Index of the selected object, or -1.</summary>
        public int Selected { get; set; } = -1;
        /// <summary>The image over the checkerboard, and its display pyramid (level 0 is
        /// <see cref="Composed"/>, not owned by the pyramid).</summary>
        public SKBitmap? Composed { get; private set; }
        public DisplayMips? Mips { get; private set; }

        /// <summary>Rebuilds the displayed pixels after Doc.Image was replaced or changed.</summary>
        public void ImageChanged()
        {
            Mips?.Dispose();
            Composed?.Dispose();
            Composed = Doc.Image is { } img ? AnnotationRenderer.ComposeWithCheckerboard(img) : null;
            Mips = DisplayMips.FromFull(Composed);
        }

        /// <summary>Shows another document in this tab; the old one is released.</summary>
        public void Replace(EditorDocument doc)
        {
            ForgetSteps();
            Doc.Clear();
            Doc = doc;
            Selected = -1;
            FitPending = true;
            ImageChanged();
        }

        public void Dispose()
        {
            Mips?.Dispose();
            Composed?.Dispose();
            Mips = null;
            Composed = null;
            ForgetSteps();
            Doc.Clear();
        }
    }

    private readonly List<DocTab> _tabs = [];
    private DocTab? _current;

    private DocTab AddTab(EditorDocument doc)
    {
        var tab = new DocTab(doc);
        tab.ImageChanged();
        _tabs.Add(tab);
        TabStrip.Items.Add(tab.Header);
        RefreshTab(tab);
        // Selecting raises TabStrip_SelectionChanged, which makes it the current tab.
        TabStrip.SelectedItem = tab.Header;
        return tab;
    }

    /// <summary>Open, New and PDF import land here: an empty current tab takes the document,
    /// otherwise it gets a new tab.</summary>
    private void ShowInTab(EditorDocument doc)
    {
        if (_current is { Doc.IsEmpty: true } empty)
        {
            empty.Replace(doc);
            SelectTab(empty);
        }
        else AddTab(doc);
    }

    private void TabStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_tabs.Find(t => t.Header == TabStrip.SelectedItem) is { } tab) SelectTab(tab);
    }

    private void SelectTab(DocTab tab)
    {
        _current = tab;
        if (TabStrip.SelectedItem != tab.Header) TabStrip.SelectedItem = tab.Header;
        RefreshTab(tab);
        UpdateExtent();
        // Applied at the next layout, after the extent took this tab's size.
        CanvasScroll.ScrollToHorizontalOffset(tab.ScrollX);
        CanvasScroll.ScrollToVerticalOffset(tab.ScrollY);
        Repaint();
    }

    private string TabName(DocTab tab)
        => tab.Doc.Path is { } path ? Path.GetFileName(path) : Loc.T("status.untitled");

    /// <summary>Header (with * while changed), window title, status bar and format switch after the
    /// document's name, size, objects, format or changed state moved.</summary>
    private void RefreshTab(DocTab tab)
    {
        tab.Header.Content = TabName(tab) + (tab.Doc.Dirty ? " *" : "");
        tab.Header.ToolTip = tab.Doc.Path;
        if (tab != _current) return;
        Title = TabName(tab) + " - Galrarel";
        var img = tab.Doc.Image;
        StatusInfo.Text = img == null ? "" : Loc.Tf("status.info", img.Width, img.Height, tab.Doc.Objects.Count);
        StatusFile.Text = TabName(tab);
        _syncingFormat = true;
        FormatBox.SelectedIndex = tab.Doc.KeepObjects ? 1 : 0;
        _syncingFormat = false;
        ShowToolState();
    }

    /// <summary>Asks to save a changed tab. False means keep it: Cancel, or the save did not
    /// happen.</summary>
    private bool ConfirmClose(DocTab tab)
    {
        // A caption still typed in place (closed from the title bar or the toolbar, which take no
        // focus) joins its document first, so the question covers it.
        CommitInline();
        if (!tab.Doc.Dirty) return true;
        SelectTab(tab);
        return AppMessage.YesNoCancel(this, Loc.T("msg.saveChanges"), TabName(tab)) switch
        {
            MessageBoxResult.Yes => Save(tab),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    /// <summary>Closes one tab; closing the last one leaves an empty tab.</summary>
    private void CloseTab(DocTab tab)
    {
        if (!ConfirmClose(tab)) return;
        int index = _tabs.IndexOf(tab);
        _tabs.RemoveAt(index);
        TabStrip.Items.Remove(tab.Header);
        tab.Dispose();
        if (_current == tab) _current = null;
        if (_tabs.Count == 0) AddTab(new EditorDocument());
        else SelectTab(_tabs[Math.Min(index, _tabs.Count - 1)]);
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        if (_current is { } tab) CloseTab(tab);
    }

    /// <summary>Close all without saving: asks once, naming how many tabs hold changes, then
    /// closes the editor with every change dropped.</summary>
    private void DiscardAll_Click(object sender, RoutedEventArgs e)
    {
        int dirty = _tabs.Count(t => t.Doc.Dirty);
        string text = dirty > 0 ? Loc.Tf("msg.discardAll", dirty) : Loc.T("msg.discardAllClean");
        if (AppMessage.YesNo(this, text, "Galrarel") != MessageBoxResult.Yes) return;
        foreach (var tab in _tabs) tab.Doc.Dirty = false;
        Close();
    }
}
