/*
 * Stands in for the system message box with a modal, localized dialog. Show creates the window,
 * sets its text and caption, builds the buttons for the requested set, blocks on ShowDialog and
 * returns the Result that the clicked button stored. Each button uses DlgPrimaryButton or
 * DlgSecondaryButton when a resource lookup finds it. Otherwise it gets hard-coded colours and a
 * flat template built in code.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galrarel.Shared.Services;

namespace Galrarel.Shared.Dialogs;

public partial class MessageWindow : Window
{
    /// <summary>
    /// Keeps the exact button choice, which DialogResult cannot express because it maps both No and
    /// Cancel to false. Closing the window without clicking a button leaves None.
    /// </summary>
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

    public MessageWindow()
    {
        InitializeComponent();
    }

    public static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton buttons)
    {
        // An owner centres the dialog over that window. Without one, it is centred on the screen.
        var win = new MessageWindow
        {
            Title = caption,
            Owner = owner,
            WindowStartupLocation = owner != null
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen
        };
        win.MessageText.Text = text;
        win.BuildButtons(buttons);
        if (owner == null) win.ShowInTaskbar = true;
        win.ShowDialog();
        return win.Result;
    }

    private void BuildButtons(MessageBoxButton buttons)
    {
        // Clearing first keeps the row to only the buttons of the requested set.
        ButtonRow.Children.Clear();
        switch (buttons)
        {
            // Any value other than YesNo or YesNoCancel ends here, including OKCancel. It gets a
            // single OK button that is both default and cancel, so Enter and Escape both choose
            // OK.
            default:
                AddButton(Loc.T("msg.btn.ok"), MessageBoxResult.OK, true, isDefault: true, isCancel: true);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton(Loc.T("msg.btn.yes"), MessageBoxResult.Yes, true, isDefault: true);
                AddButton(Loc.T("msg.btn.no"), MessageBoxResult.No, false);
                AddButton(Loc.T("msg.btn.cancel"), MessageBoxResult.Cancel, false, isCancel: true);
                break;
            case MessageBoxButton.YesNo:
                AddButton(Loc.T("msg.btn.yes"), MessageBoxResult.Yes, true, isDefault: true);
                AddButton(Loc.T("msg.btn.no"), MessageBoxResult.No, false, isCancel: true);
                break;
        }
    }

    private void AddButton(string label, MessageBoxResult result, bool primary,
        bool isDefault = false, bool isCancel = false)
    {
        var btn = new Button
        {
            Content = label,
            MinWidth = 88,
            Height = 32,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(14, 0, 14, 0),
            FontSize = 13,
            Cursor = System.Windows.Input.Cursors.Hand,
            IsDefault = isDefault,
            IsCancel = isCancel
        };

        // Try to use theme styles if available
        var style = TryFindResource(primary ? "DlgPrimaryButton" : "DlgSecondaryButton") as Style;
        // FindResource searches the element tree and then the application resources. A null result
        // means the host defines neither key, so the colours are set locally instead.
        if (style != null)
        {
            btn.Style = style;
        }
        else
        {
            // Fallback: apply colours manually (works without theme styles)
            ApplyFallbackStyle(btn, primary);
        }

        if (isDefault)
        {
            // The button is not in a loaded visual tree yet, so focusing it is deferred to the
            // window's Loaded event. Only the default button subscribes.
            Loaded += (_, _) => btn.Focus();
        }

        btn.Click += (_, _) =>
        {
            Result = result;
            // Setting DialogResult closes the window and returns control from ShowDialog in Show.
            // OK and Yes give true, while No and Cancel give false.
            DialogResult = result != MessageBoxResult.Cancel && result != MessageBoxResult.No;
        };

        ButtonRow.Children.Add(btn);
    }

    /// <summary>
    /// Applies button styling directly without relying on theme resource keys.
    /// Used when the host app doesn't provide DlgPrimaryButton / DlgSecondaryButton.
    /// </summary>
    private static void ApplyFallbackStyle(Button btn, bool primary)
    {
        // The dashed focus rectangle is removed because the template trigger draws its own
        // keyboard-focus border.
        btn.FocusVisualStyle = null;
        btn.BorderThickness = new Thickness(0);
        btn.Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(
            primary ? "#2563EB" : "#EEEEF1"));
        btn.Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(
            primary ? "#FFFFFF" : "#1E1E22"));

        btn.Template = CreateFlatTemplate();
    }

    // Build a minimal flat template so background/foreground actually show
    private static ControlTemplate CreateFlatTemplate()
    {
        var factory = new FrameworkElementFactory(typeof(Border));
        // The Border is named Bd so the trigger setters can target it by name.
        factory.Name = "Bd";
        factory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        factory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        factory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
        // The corner radius is fixed at 6 and is not bound to any button property.
        factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        factory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty,
            System.Windows.HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty,
            System.Windows.VerticalAlignment.Center);
        factory.AppendChild(content);

        var template = new ControlTemplate(typeof(Button));
        template.VisualTree = factory;

        // Focus indicator: keyboard-focused = thin border in the chrome foreground colour
        var trigger = new Trigger { Property = Button.IsKeyboardFocusedProperty, Value = true };
        trigger.Setters.Add(new Setter(Border.BorderBrushProperty,
            new DynamicResourceExtension("ChromeFg"), "Bd"));
        trigger.Setters.Add(new Setter(Border.BorderThicknessProperty,
            new Thickness(1), "Bd"));
        template.Triggers.Add(trigger);

        return template;
    }
}
