using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using WelneRix.Models;
using WelneRix.Services;
using Galrarel.Shared.Services;

namespace WelneRix.Dialogs;

/// <summary>
/// Read-only image properties and quick actions: name, location, size, object count, file size,
/// modification time and format. Partial: its InitializeComponent is emitted by the XAML compile.
/// </summary>
public partial class ImageInfoDialog : Window
{
    // Full path of the (possibly untitled) document, kept for the folder/clipboard actions.
    private readonly string? _path;

    public ImageInfoDialog(EditorDocument doc)
    {
        // InitializeComponent must run first; every named label and value below is null until the
        // XAML tree is built.
        InitializeComponent();
        _path = doc.Path;

        Title = Loc.T("imginfo.title");
        HeadingText.Text  = Loc.T("imginfo.title");
        NameLabel.Text    = Loc.T("imginfo.name");
        LocationLabel.Text = Loc.T("imginfo.location");
        SizeLabel.Text    = Loc.T("imginfo.size");
        ObjectsLabel.Text = Loc.T("imginfo.objects");
        FileSizeLabel.Text = Loc.T("imginfo.fileSize");
        ModifiedLabel.Text = Loc.T("imginfo.modified");
        FormatLabel.Text  = Loc.T("imginfo.format");
        OpenFolderButton.Content = Loc.T("imginfo.openFolder");
        CopyPathButton.Content   = Loc.T("imginfo.copy");
        OkButton.Content         = Loc.T("dlg.ok");

        string na       = Loc.T("imginfo.na");
        string untitled = Loc.T("status.untitled");
        // A blank or whitespace path counts as never saved, so name, location, format and both
        // path actions all switch to their untitled forms together.
        bool   saved    = !string.IsNullOrWhiteSpace(_path);

        NameValue.Text     = saved ? Path.GetFileName(_path!) : untitled;
        LocationValue.Text = saved ? _path! : Loc.T("imginfo.unsaved");
        OpenFolderButton.IsEnabled = saved; // the folder/clipboard actions need a real file on disk
        CopyPathButton.IsEnabled   = saved;

        // Size from the in-memory bitmap (what the document actually is right now, even unsaved);
        // "n/a" when no bitmap is loaded.
        var bmp = doc.Image;
        SizeValue.Text = bmp != null
            ? Loc.Tf("imginfo.px", bmp.Width, bmp.Height)
            : na;

        ObjectsValue.Text = doc.Objects.Count.ToString(CultureInfo.CurrentCulture);

        // A saved path can point at a file since deleted or moved; then file size and date fall
        // back to "n/a" while the format is still taken from the path's extension.
        if (saved && File.Exists(_path))
        {
            var fi = new FileInfo(_path!);
            FileSizeValue.Text = FormatBytes(fi.Length);
            ModifiedValue.Text = fi.LastWriteTime.ToString("G", CultureInfo.CurrentCulture);
            // Extension comes without its dot and in upper case, e.g. "photo.png" gives "PNG", so
            // it matches the check in FormatName.
            string ext = fi.Extension.TrimStart('.').ToUpperInvariant();
            FormatValue.Text = FormatName(doc, ext, na);
        }
        else
        {
            FileSizeValue.Text = na;
            ModifiedValue.Text = na;
            if (saved)
            {
                string ext = Path.GetExtension(_path!).TrimStart('.').ToUpperInvariant();
                FormatValue.Text = FormatName(doc, ext, Loc.T("imginfo.unsaved"));
            }
            else FormatValue.Text = Loc.T("imginfo.unsaved");
        }
    }

    // A PNG that keeps its objects gets its own format label instead of the plain extension.
    private static string FormatName(EditorDocument doc, string ext, string fallback)
    {
        // Only PNG gets the objects label; other extensions show as-is even when KeepObjects is
        // set. An empty extension shows the caller's fallback.
        if (doc.KeepObjects && ext.Equals("PNG", StringComparison.OrdinalIgnoreCase))
            return Loc.T("save.pngObjects");
        return string.IsNullOrEmpty(ext) ? fallback : ext;
    }

    public static void Show(Window owner, EditorDocument doc)
    {
        var dlg = new ImageInfoDialog(doc) { Owner = owner };
        dlg.ShowDialog();
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled for unsaved documents, but the guard keeps SetText from getting
        // an empty path.
        if (string.IsNullOrWhiteSpace(_path)) return;
        Clipboard.SetText(_path!);
    }

    // Open the containing folder and highlight the file in Explorer (falls back to just the folder if
    // the file has since been deleted/moved).
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_path)) return;
        try
        {
            if (File.Exists(_path))
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _path + "\"") { UseShellExecute = true });
            else
            {
                string? dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    Process.Start(new ProcessStartInfo(dir!) { UseShellExecute = true });
            }
        }
        catch { /* the folder can't be opened (missing / permissions) — nothing useful to do */ }
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    // Human-readable file size (1 KB = 1024 B).
    private static string FormatBytes(long bytes)
    {
        // Example: 1536 bytes gives "1.5 KB"; 5,242,880 bytes gives "5 MB".
        if (bytes < 1024) return $"{bytes} B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:0.#} KB";
        double mb = kb / 1024.0;
        if (mb < 1024) return $"{mb:0.##} MB";
        return $"{mb / 1024.0:0.##} GB";
    }
}
