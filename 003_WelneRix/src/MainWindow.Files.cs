using System.IO;
using System.Windows;
using System.Windows.Controls;
using Galrarel.Shared.Services;
using Microsoft.Win32;
using WelneRix.Dialogs;
using WelneRix.Models;
using WelneRix.Services;

namespace WelneRix;

// Files: new canvas, open (with the trial gate), PDF import, recent files, save and save as (with
// the trial gate and the PNG / Galrarel PNG switch).
public partial class MainWindow
{
    private const int NewCanvasWidth = 1280;
    private const int NewCanvasHeight = 720;

    /// <summary>Save As types in filter order; index 1 is plain PNG, index 2 Galrarel PNG.</summary>
    private static readonly (string Key, string Pattern, string Extension)[] SaveTypes =
    {
        ("settings.format.png", "*.png", ".png"),
        ("settings.format.pngObjects", "*.png", ".vpng"),
        ("settings.format.jpeg", "*.jpg;*.jpeg", ".jpg"),
        ("settings.format.webp", "*.webp", ".webp"),
        ("settings.format.avif", "*.avif", ".avif"),
        ("settings.format.bmp", "*.bmp", ".bmp"),
    };

    private bool _syncingFormat;

    /// <summary>New documents keep their objects when the default save format is Galrarel PNG.</summary>
    private static bool DefaultKeepObjects => App.Settings.DefaultSaveExtension == ".vpng";

    private void NewCanvas() => ShowInTab(new EditorDocument
    {
        Image = ImageOps.CreateTransparent(NewCanvasWidth, NewCanvasHeight),
        KeepObjects = DefaultKeepObjects,
    });

    private void New_Click(object sender, RoutedEventArgs e) => NewCanvas();

    private void OpenWithDialog()
    {
        var dlg = new OpenFileDialog
        {
            Filter = Loc.T("msg.imageFilter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico;*.webp;*.avif|"
                + Loc.T("msg.pdf") + "|*.pdf|" + Loc.T("msg.allFiles") + "|*.*",
        };
        if (dlg.ShowDialog(this) == true) OpenPath(dlg.FileName);
    }

    private void Open_Click(object sender, RoutedEventArgs e) => OpenWithDialog();

    /// <summary>
    /// Opens a file in a tab: the trial gate first, PDFs through the import, a Galrarel PNG with its
    /// objects, anything else as a flat image. A capture opens untitled and changed, and stays off
    /// the recent list. Every failure ends in msg.openFail.
    /// </summary>
    public void OpenPath(string path, bool asCapture = false)
    {
        // A relative command-line path is made full, so the tab and the recent list find it from any folder.
        path = Path.GetFullPath(path);
        if (FeatureTrial.IsLimited && FeatureTrial.IsPaidOpenPath(path))
        {
            FeatureTrial.Explain(this);
            return;
        }
        if (ImageIO.IsPdfPath(path))
        {
            ImportPdf(path);
            return;
        }
        EditorDocument? doc = null;
        // LoadFile throws for a missing or unreadable file.
        try { doc = LoadDocument(path); }
        catch { }
        if (doc == null)
        {
            AppMessage.Warning(this, Loc.T("msg.openFail"), "Galrarel");
            return;
        }
        if (asCapture)
        {
            // A handed-over capture was never saved, so it opens as changed and the close prompts cover it.
            doc.Path = null;
            doc.Dirty = true;
        }
        else Remember(path);
        ShowInTab(doc);
    }

    private static EditorDocument? LoadDocument(string path)
    {
        if (ProjectPng.TryRead(path, out var loaded) && loaded != null)
        {
            var project = new EditorDocument { Image = loaded.Image, Path = path, KeepObjects = true, NextNumber = loaded.NextNumber };
            project.Objects.AddRange(loaded.Objects);
            return project;
        }
        var bmp = ImageIO.LoadFile(path);
        return bmp == null ? null : new EditorDocument { Image = bmp, Path = path, KeepObjects = DefaultKeepObjects };
    }

    /// <summary>
    /// A PDF page becomes an untitled image: the host process opens the file (asking for the
    /// password until it fits or the user cancels), the user picks a page, the host renders it.
    /// </summary>
    private void ImportPdf(string path)
    {
        using var client = PdfClient.Start();
        if (client == null)
        {
            AppMessage.Warning(this, Loc.T("msg.openFail"), "Galrarel");
            return;
        }
        string? password = null;
        string prompt = "pdf.password";
        PdfClient.OpenKind kind;
        while ((kind = client.Open(path, password)) == PdfClient.OpenKind.Password)
        {
            password = InputDialog.Show(this, Loc.T("pdf.title"), Loc.T(prompt), "", secret: true);
            if (password == null) return;
            prompt = "pdf.passwordWrong";
        }
        if (kind != PdfClient.OpenKind.Ok)
        {
            AppMessage.Warning(this, Loc.T("msg.openFail"), "Galrarel");
            return;
        }
        if (PdfPagesDialog.Show(this, client.PageCount, i => client.RenderThumb(i)) is not int page) return;
        var bmp = client.RenderPage(page);
        if (bmp == null)
        {
            AppMessage.Warning(this, Loc.T("msg.openFail"), "Galrarel");
            return;
        }
        Remember(path);
        ShowInTab(new EditorDocument { Image = bmp, KeepObjects = DefaultKeepObjects });
    }

    /// <summary>Puts the path at the top of the recent files and stores the settings.</summary>
    private void Remember(string path)
    {
        App.Settings.AddRecent(path);
        // A settings file that cannot be written only costs the recent list.
        try { App.Settings.Save(); } catch { }
        RefreshRecent();
    }

    /// <summary>Fills the File › Recent submenu and the toolbar's drop-down from the settings.</summary>
    private void RefreshRecent()
    {
        foreach (ItemsControl list in new ItemsControl[] { MenuRecent, RecentMenu })
        {
            list.Items.Clear();
            foreach (string path in App.Settings.RecentFiles)
            {
                // Doubled underscores, or the menu would read them as access keys.
                var item = new MenuItem { Header = path.Replace("_", "__") };
                item.Click += (_, _) => OpenPath(path);
                list.Items.Add(item);
            }
            if (list.Items.Count == 0)
                list.Items.Add(new MenuItem { Header = Loc.T("menu.recentEmpty"), IsEnabled = false });
        }
    }

    private void OpenRecent_Click(object sender, RoutedEventArgs e)
    {
        RecentMenu.PlacementTarget = BtnOpenRecent;
        RecentMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        RecentMenu.IsOpen = true;
    }

    private void FormatBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_syncingFormat && _current is { } tab) tab.Doc.KeepObjects = FormatBox.SelectedIndex == 1;
    }

    /// <summary>Writes to the document's own file; untitled documents and files that cannot be
    /// written back (ICO, GIF, PDF, animated WebP or AVIF) go to Save As. False when nothing was
    /// saved.</summary>
    private bool Save(DocTab tab)
    {
        var path = tab.Doc.Path;
        if (path == null || ImageIO.IsReadOnlyContainerPath(path)) return SaveAs(tab);
        return Write(tab, path, tab.Doc.KeepObjects);
    }

    private bool SaveAs(DocTab tab)
    {
        var doc = tab.Doc;
        // The default type comes from the settings; for PNG the switch picks plain or Galrarel PNG.
        string ext = App.Settings.DefaultSaveExtension;
        int index = ext is ".png" or ".vpng" ? (doc.KeepObjects ? 2 : 1)
            : Math.Max(1, Array.FindIndex(SaveTypes, t => t.Extension == ext) + 1);
        var dlg = new SaveFileDialog
        {
            Filter = string.Join("|", SaveTypes.Select(t => Loc.T(t.Key) + "|" + t.Pattern)),
            FilterIndex = index,
            AddExtension = true,
            DefaultExt = index == 2 ? ".png" : SaveTypes[index - 1].Extension,
            FileName = doc.Path != null ? Path.GetFileNameWithoutExtension(doc.Path) : Loc.T("status.untitled"),
            InitialDirectory = Path.GetDirectoryName(doc.Path) ?? "",
        };
        if (dlg.ShowDialog(this) != true) return false;
        // The typed extension chooses the format; the Galrarel PNG type keeps the objects in a .png.
        return Write(tab, dlg.FileName, dlg.FilterIndex == 2);
    }

    /// <summary>Writes the document: a .png that keeps its objects as a Galrarel PNG, anything
    /// else flattened in the format of its extension. Paid formats stop at the trial gate.</summary>
    private bool Write(DocTab tab, string path, bool keepObjects)
    {
        var doc = tab.Doc;
        string ext = Path.GetExtension(path);
        if (FeatureTrial.IsLimited && FeatureTrial.IsPaidSaveExtension(ext))
        {
            FeatureTrial.ExplainSavePng(this);
            return false;
        }
        bool project = keepObjects && ext.Equals(".png", StringComparison.OrdinalIgnoreCase);
        try
        {
            if (project) ProjectPng.Write(path, doc);
            else
            {
                using var flat = ImageIO.Flatten(doc);
                var s = App.Settings;
                ImageIO.SaveFile(path, flat, s.JpegQuality, s.WebpQuality, s.AvifQuality);
            }
        }
        catch (Exception ex)
        {
            // The io.* texts arrive as InvalidOperationException messages; a disk error shows its own.
            AppMessage.Warning(this, ex.Message, "Galrarel");
            return false;
        }
        doc.Path = path;
        doc.Dirty = false;
        if (ext.Equals(".png", StringComparison.OrdinalIgnoreCase)) doc.KeepObjects = project;
        Remember(path);
        RefreshTab(tab);
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_current is { } tab) Save(tab);
    }

    private void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        if (_current is { } tab) SaveAs(tab);
    }
}
