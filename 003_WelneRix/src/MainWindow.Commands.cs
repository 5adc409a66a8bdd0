using System.IO;
using System.Windows;
using System.Windows.Threading;
using Galrarel.Shared.Services;
using WelneRix.Dialogs;

namespace WelneRix;

// Commands: the status bar's copy path / copy name and image properties.
public partial class MainWindow
{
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
