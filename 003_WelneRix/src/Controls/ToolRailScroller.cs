using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Galrarel.Shared.Services;

namespace WelneRix.Controls;

/// <summary>
/// Scrolls the tool stack when the window is too short for it: the wheel scrolls, and an arrow
/// above or below shows only while tools are hidden on that side.
/// </summary>
public sealed class ToolRailScroller : ScrollViewer
{
    private RepeatButton? _up;
    private RepeatButton? _down;

    public ToolRailScroller()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Hidden, not Disabled: the content may still scroll, only no bar is drawn.
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        Focusable = false;
        Template = CreateTemplate();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _up = GetTemplateChild("PART_Up") as RepeatButton;
        _down = GetTemplateChild("PART_Down") as RepeatButton;
        ApplyLocalText();
        UpdateArrows();
    }

    /// <summary>Sets the arrows' tooltips in the current language.</summary>
    public void ApplyLocalText()
    {
        if (_up != null) _up.ToolTip = Loc.T("tt.railUp");
        if (_down != null) _down.ToolTip = Loc.T("tt.railDown");
    }

    protected override void OnScrollChanged(ScrollChangedEventArgs e)
    {
        base.OnScrollChanged(e);
        UpdateArrows();
    }

    private void UpdateArrows()
    {
        // Half a pixel of slack keeps rounding from showing an arrow with nothing behind it.
        if (_up != null) _up.Visibility = VerticalOffset > 0.5 ? Visibility.Visible : Visibility.Collapsed;
        if (_down != null) _down.Visibility = VerticalOffset < ScrollableHeight - 0.5 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Up arrow, content, down arrow, top to bottom. The arrows send the ScrollBar line commands,
    // which every ScrollViewer handles.
    private static ControlTemplate CreateTemplate()
    {
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        dock.SetValue(DockPanel.LastChildFillProperty, true);
        dock.AppendChild(Arrow("PART_Up", "\uE70E", Dock.Top, ScrollBar.LineUpCommand));
        dock.AppendChild(Arrow("PART_Down", "\uE70D", Dock.Bottom, ScrollBar.LineDownCommand));
        var presenter = new FrameworkElementFactory(typeof(ScrollContentPresenter), "PART_ScrollContentPresenter");
        presenter.SetValue(ScrollContentPresenter.CanContentScrollProperty, new TemplateBindingExtension(CanContentScrollProperty));
        dock.AppendChild(presenter);
        var template = new ControlTemplate(typeof(ScrollViewer)) { VisualTree = dock };
        template.Seal();
        return template;
    }

    private static FrameworkElementFactory Arrow(string name, string glyph, Dock dock, RoutedCommand command)
    {
        var button = new FrameworkElementFactory(typeof(RepeatButton), name);
        button.SetValue(DockPanel.DockProperty, dock);
        button.SetValue(VisibilityProperty, Visibility.Collapsed);
        button.SetValue(FocusableProperty, false);
        button.SetValue(HeightProperty, 18.0);
        button.SetValue(ButtonBase.CommandProperty, command);
        button.SetBinding(ButtonBase.CommandTargetProperty, new Binding { RelativeSource = RelativeSource.TemplatedParent });
        button.SetValue(TemplateProperty, ArrowTemplate(glyph));
        return button;
    }

    // A bare glyph on a hover background.
    private static ControlTemplate ArrowTemplate(string glyph)
    {
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(TextBlock.TextProperty, glyph);
        text.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"));
        text.SetValue(TextBlock.FontSizeProperty, 10.0);
        text.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetResourceReference(TextBlock.ForegroundProperty, "ToolIconFg");
        border.AppendChild(text);
        var template = new ControlTemplate(typeof(RepeatButton)) { VisualTree = border };
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ToolIconHoverBg"), "Bd"));
        template.Triggers.Add(hover);
        template.Seal();
        return template;
    }
}
