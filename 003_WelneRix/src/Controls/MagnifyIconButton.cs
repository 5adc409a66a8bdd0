/*
 * Draws an 18×18 icon of a small source shape at the lower left, joined by a short line to a
 * larger lens shape at the upper right. The constructor builds all five outlines once on one
 * canvas. Circle only chooses whether the oval pair or the rounded-box pair is visible. Every
 * outline is stroked with the brush that IconBrush returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelneRix.Controls;

/// <summary>Adjacent source window and linked enlarged window.</summary>
public sealed class MagnifyIconButton : ToolIconButtonBase
{
    /// <summary>
    /// Any change of Circle re-runs Rebuild, which swaps the visible shape pair.
    /// </summary>
    public static readonly DependencyProperty CircleProperty =
        DependencyProperty.Register(nameof(Circle), typeof(bool), typeof(MagnifyIconButton),
            new PropertyMetadata(false, (d, _) => ((MagnifyIconButton)d).Rebuild()));

    public bool Circle
    {
        get => (bool)GetValue(CircleProperty);
        set => SetValue(CircleProperty, value);
    }

    private readonly Ellipse _sourceOval;
    private readonly Ellipse _lensOval;
    private readonly Rectangle _sourceBox;
    private readonly Rectangle _lensBox;
    private readonly Line _link;

    public MagnifyIconButton()
    {
        _sourceOval = new Ellipse
        {
            Width = 5.2,
            Height = 5.2,
            StrokeThickness = 1.45,
            Fill = Brushes.Transparent,
            SnapsToDevicePixels = true,
        };
        _lensOval = new Ellipse
        {
            Width = 9.6,
            Height = 9.6,
            StrokeThickness = 1.65,
            Fill = Brushes.Transparent,
            SnapsToDevicePixels = true,
        };
        _sourceBox = new Rectangle
        {
            Width = 5.2,
            Height = 5.2,
            RadiusX = 1.35,
            RadiusY = 1.35,
            StrokeThickness = 1.45,
            Fill = Brushes.Transparent,
            SnapsToDevicePixels = true,
        };
        _lensBox = new Rectangle
        {
            Width = 9.6,
            Height = 9.6,
            RadiusX = 2.1,
            RadiusY = 2.1,
            StrokeThickness = 1.65,
            Fill = Brushes.Transparent,
            SnapsToDevicePixels = true,
        };
        _link = new Line { StrokeThickness = 1.35, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, SnapsToDevicePixels = true };

        // The source shape spans about x 1.4–6.6 and y 11.4–16.6, and the lens spans x 7.2–16.8
        // and y 1.2–10.8, so both fit the 18-unit canvas with a gap between them for the link.
        Canvas.SetLeft(_sourceOval, 1.4); Canvas.SetTop(_sourceOval, 11.4);
        Canvas.SetLeft(_lensOval, 7.2); Canvas.SetTop(_lensOval, 1.2);
        Canvas.SetLeft(_sourceBox, 1.4); Canvas.SetTop(_sourceBox, 11.4);
        Canvas.SetLeft(_lensBox, 7.2); Canvas.SetTop(_lensBox, 1.2);
        // The link runs from (6.0, 12.2), just inside the source's upper right, to (8.2, 9.6),
        // just inside the lens's lower left.
        _link.X1 = 6.0; _link.Y1 = 12.2; _link.X2 = 8.2; _link.Y2 = 9.6;

        var host = new Canvas { Width = 18, Height = 18 };
        // The link is added first so the outlines are drawn over its ends.
        host.Children.Add(_link);
        host.Children.Add(_sourceOval);
        host.Children.Add(_lensOval);
        host.Children.Add(_sourceBox);
        host.Children.Add(_lensBox);
        Bd.Child = FreehandIconButton.IconHost(host);

        // WPF does not invoke a property-changed callback for the default value, so this call is
        // what first hides the oval pair and shows the boxes.
        Rebuild();
    }

    protected override void ApplyIconBrush()
    {
        var brush = IconBrush();
        // Hidden shapes are stroked too, so both pairs stay the same colour whichever is shown.
        _sourceOval.Stroke = _lensOval.Stroke = _sourceBox.Stroke = _lensBox.Stroke = _link.Stroke = brush;
    }

    private void Rebuild()
    {
        bool oval = Circle;
        _sourceOval.Visibility = oval ? Visibility.Visible : Visibility.Collapsed;
        _lensOval.Visibility = oval ? Visibility.Visible : Visibility.Collapsed;
        _sourceBox.Visibility = oval ? Visibility.Collapsed : Visibility.Visible;
        _lensBox.Visibility = oval ? Visibility.Collapsed : Visibility.Visible;
        ApplyIconBrush();
    }
}
