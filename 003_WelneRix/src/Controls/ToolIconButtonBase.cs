using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>
/// A flat 36×36 rail button whose icon is drawn by the subclass into <see cref="Bd"/>. The
/// chrome follows ToolIconHoverBg and ToolIconSelectedBg, the icon follows ToolIconFg.
/// </summary>
public abstract class ToolIconButtonBase : Button
{
    /// <summary>Lights the button as the current tool.</summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(ToolIconButtonBase),
            new PropertyMetadata(false, (d, _) => ((ToolIconButtonBase)d).UpdateChrome()));

    // Holds ToolIconFg as a resource reference, so App.ApplyTheme's new brush reaches the icon.
    private static readonly DependencyProperty IconFgProperty =
        DependencyProperty.Register("IconFg", typeof(Brush), typeof(ToolIconButtonBase),
            new PropertyMetadata(null, (d, _) => ((ToolIconButtonBase)d).ApplyIconBrush()));

    private static readonly ControlTemplate Flat = CreateFlatTemplate();

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    protected Border Bd { get; }

    protected ToolIconButtonBase()
    {
        Template = Flat;
        Width = 36;
        Height = 36;
        Margin = new Thickness(2);
        // The canvas keeps the keyboard (Del, Ctrl+Z, …) while tools are picked.
        Focusable = false;
        Bd = new Border { CornerRadius = new CornerRadius(5), Background = Brushes.Transparent };
        Content = Bd;
        MouseEnter += (_, _) => UpdateChrome();
        MouseLeave += (_, _) => UpdateChrome();
        IsEnabledChanged += (_, _) => Bd.Opacity = IsEnabled ? 1 : 0.4;
        // The derived constructor draws the icon first; only then may a theme change redraw it.
        Loaded += (_, _) => SetResourceReference(IconFgProperty, "ToolIconFg");
    }

    /// <summary>The current icon colour.</summary>
    protected Brush IconBrush()
        => GetValue(IconFgProperty) as Brush ?? TryFindResource("ToolIconFg") as Brush ?? Brushes.Black;

    /// <summary>Recolours the icon with <see cref="IconBrush"/>. Derived constructors call it at
    /// their end, after their fields are set.</summary>
    protected abstract void ApplyIconBrush();

    /// <summary>An icon stroke in the 18×18 icon box.</summary>
    protected static Path IconPath(string data, double thickness = 1.75) => new()
    {
        Data = Geometry.Parse(data),
        StrokeThickness = thickness,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        SnapsToDevicePixels = true,
    };

    private void UpdateChrome()
    {
        string? key = IsActive ? "ToolIconSelectedBg" : IsMouseOver ? "ToolIconHoverBg" : null;
        if (key == null) Bd.Background = Brushes.Transparent;
        else Bd.SetResourceReference(Border.BackgroundProperty, key);
    }

    // Only the content: the Border in Bd is the whole chrome.
    private static ControlTemplate CreateFlatTemplate()
    {
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        var template = new ControlTemplate(typeof(Button)) { VisualTree = content };
        template.Seal();
        return template;
    }
}
