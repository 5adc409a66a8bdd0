/*
 * Shows a modal About dialog. Show loads the product texts from AboutContent and builds a window
 * centred on the owner, or on the screen when there is none. It fills the named text elements and
 * the author hyperlink, then blocks in ShowDialog until OK closes it. Clicking the link hands its
 * address to the shell's default handler.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using Galrarel.Shared.About;
using Galrarel.Shared.Services;

namespace Galrarel.Shared.Dialogs;

/// <summary>The About box of both programs: <see cref="AboutContent"/> plus the author link.</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    public static void Show(Window? owner)
    {
        var data = AboutContent.Load();
        var win = new AboutWindow
        {
            Title = data.Product,
            Owner = owner,
            WindowStartupLocation = owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen
        };
        win.ProductText.Text = data.Product;
        win.VersionText.Text = data.Version;
        win.TaglineText.Text = data.Tagline;
        win.CopyrightText.Text = data.Copyright;
        win.NoteText.Text = data.Note;
        win.AuthorRun.Text = AboutContent.AuthorUrl;
        // The Uri constructor throws on a relative or malformed address, before the dialog
        // appears.
        win.AuthorLink.NavigateUri = new Uri(AboutContent.AuthorUrl);
        win.OkButton.Content = Loc.T("msg.btn.ok");
        // Same rule as MessageWindow: an unowned dialog stays findable on the taskbar.
        if (owner == null) win.ShowInTaskbar = true;
        win.ShowDialog();
    }

    private void AuthorLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
        // Set whether or not the launch worked, since the empty catch above swallows any failure.
        e.Handled = true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => Close();
}
