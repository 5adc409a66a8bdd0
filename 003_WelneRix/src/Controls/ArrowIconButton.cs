using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WelneRix.Models;

namespace WelneRix.Controls;

/// <summary>An arrow in one of the two head styles: a tapered filled arrow, or a uniform stroke
/// with an open head.</summary>
public sealed class ArrowIconButton : ToolIconButtonBase
{
    /// <summary>Which arrow the icon shows; each change redraws it.</summary>
    public static readonly DependencyProperty VariantProperty =
        DependencyProperty.Register(nameof(Variant), typeof(ArrowStyle), typeof(ArrowIconButton),
            new PropertyMetadata(ArrowStyle.Tapered, (d, _) => ((ArrowIconButton)d).Rebuild()));

    public ArrowStyle Variant
    {
        get => (ArrowStyle)GetValue(VariantProperty);
        set => SetValue(VariantProperty, value);
    }

    private readonly Path _tapered;
    private readonly Path _uniform;

    public ArrowIconButton()
    {
        // The tapered shaft widens from the tail at (3,15) to the head base; the head tip is at (15,3).
        _tapered = IconPath("M3,15 L9.15,7.15 L7.5,5.5 L15,3 L12.5,10.5 L10.85,8.85 Z", 0);
        _uniform = IconPath("M3,15 L14,4 M8,3.5 H14.5 V10", 1.75);
        var host = new Canvas { Width = 18, Height = 18 };
        host.Children.Add(_tapered);
        host.Children.Add(_uniform);
        Bd.Child = FreehandIconButton.IconHost(host);
        Rebuild();
    }

    protected override void ApplyIconBrush()
    {
        Brush brush = IconBrush();
        _tapered.Fill = brush;
        _uniform.Stroke = brush;
    }

    /// <summary>Exactly one of the two arrows is visible.</summary>
    private void Rebuild()
    {
        bool tapered = Variant == ArrowStyle.Tapered;
        _tapered.Visibility = tapered ? Visibility.Visible : Visibility.Collapsed;
        _uniform.Visibility = tapered ? Visibility.Collapsed : Visibility.Visible;
        ApplyIconBrush();
    }
}
