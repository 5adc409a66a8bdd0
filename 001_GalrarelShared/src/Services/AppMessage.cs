using System.Windows;
using Galrarel.Shared.Dialogs;

namespace Galrarel.Shared.Services;

/// <summary>
/// Message boxes of both programs, shown through <see cref="MessageWindow"/> so their buttons
/// follow the UI language. The owner may be null (the capture program lives in the tray).
/// </summary>
public static class AppMessage
{
    public static MessageBoxResult Info(Window? owner, string text, string caption)
        => MessageWindow.Show(owner, text, caption, MessageBoxButton.OK);

    public static MessageBoxResult Warning(Window? owner, string text, string caption)
        => MessageWindow.Show(owner, text, caption, MessageBoxButton.OK);

    public static MessageBoxResult YesNo(Window? owner, string text, string caption)
        => MessageWindow.Show(owner, text, caption, MessageBoxButton.YesNo);

    public static MessageBoxResult YesNoCancel(Window? owner, string text, string caption)
        => MessageWindow.Show(owner, text, caption, MessageBoxButton.YesNoCancel);
}
