/*
 * Shows a modal prompt and returns the entered text, or null when the dialog is not confirmed. In
 * secret mode, Show collapses the plain panel and shows a password panel with its own localized
 * heading and buttons. Result reads from whichever panel is visible, so Show must pick the mode
 * before the dialog opens.
 */
using System.Windows;
using Galrarel.Shared.Services;

namespace WelneRix.Dialogs;

/// <summary>A single-line text prompt, with an optional password mode.</summary>
public partial class InputDialog : Window
{
    public InputDialog() => InitializeComponent();

    /// <summary>What the user typed / entered.</summary>
    public string Result => SecretPanel.Visibility == Visibility.Visible ? SecretBox.Password : ValueBox.Text;

    public static string? Show(Window? owner, string title, string prompt, string initial)
        => Show(owner, title, prompt, initial, false);

    /// <param name="secret">Render the value as a password (dots) — for credentials.</param>
    public static string? Show(Window? owner, string title, string prompt, string initial, bool secret)
    {
        var w = new InputDialog { Owner = owner, Title = title };
        w.OkButton.Content = Loc.T("dlg.ok");
        w.CancelButton.Content = Loc.T("dlg.cancel");
        w.PromptText.Text = prompt;
        if (secret)
        {
            w.Width = 460;
            w.PlainPanel.Visibility = Visibility.Collapsed;
            w.SecretPanel.Visibility = Visibility.Visible;
            // Removes the default-button role from the plain OK button, which is collapsed in this
            // mode.
            w.OkButton.IsDefault = false;
            w.SecretHeading.Text = Loc.T("pdf.passwordHeading");
            w.SecretBody.Text = prompt;
            w.SecretOk.Content = Loc.T("pdf.open");
            w.SecretCancel.Content = Loc.T("dlg.cancel");
            w.SecretBox.Focus();
        }
        else
        {
            w.ValueBox.Text = initial;
            w.ValueBox.SelectAll();
            w.ValueBox.Focus();
        }
        // ShowDialog returns a nullable bool, so only an explicit true yields Result; an empty
        // entry returns an empty string, not null.
        return w.ShowDialog() == true ? w.Result : null;
    }

    /// <summary>
    /// Setting DialogResult closes the modal window and makes ShowDialog return true.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
