/*
 * Shows a small borderless, transparent, always-on-top round window with a number that counts down
 * once per second. Clicks pass through it and it does not take focus. The timer starts only after
 * the window first renders. The task from WaitAsync completes when the count reaches zero or when
 * the window is closed some other way, such as by Escape. Finished is true only in the first case.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvroRa.Services;
using WpfDispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace EvroRa.Overlay;

public sealed class CountdownWindow : Window
{
    private readonly TextBlock _label;
    private readonly WpfDispatcherTimer _timer;
    private readonly TaskCompletionSource _done = new();
    private OverlayKeys? _keys;
    private int _left;

    public bool Finished { get; private set; }

    public Task WaitAsync() => _done.Task;

    public CountdownWindow(int seconds)
    {
        // Math.Max makes the count at least 1, so a seconds value of 0 or -5 still shows "1" and
        // finishes after a single tick.
        _left = Math.Max(1, seconds);
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Together with the next two lines, this keeps the overlay from taking focus or catching
        // mouse input.
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        Width = 120;
        Height = 120;

        var circle = new Border
        {
            Background = OverlayChrome.Brush(OverlayChrome.CountdownBg),
            CornerRadius = new CornerRadius(60),
            BorderBrush = OverlayChrome.Brush(OverlayChrome.PanelBorder),
            BorderThickness = new Thickness(1)
        };
        _label = new TextBlock
        {
            Text = _left.ToString(),
            FontSize = 48,
            FontWeight = FontWeights.SemiBold,
            Foreground = OverlayChrome.Brush(OverlayChrome.Fg),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        circle.Child = _label;
        Content = circle;

        MonitorLayout.PlaceInWorkArea(this, centerOnCursor: true);

        _timer = new WpfDispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // For example, with seconds = 3 the label starts at 3, the first tick shows 2, the
            // second shows 1, and the third reaches 0 and ends the countdown.
            _left--;
            if (_left <= 0)
            {
                // Finished is set before Close, so anything resumed by the completed task sees
                // true. A close from Escape leaves it false.
                Finished = true;
                _timer.Stop();
                Close();
                // Close has already run OnClosed, which completed the task, so this call only
                // covers that path again without effect.
                _done.TrySetResult();
            }
            else
                _label.Text = _left.ToString();
        };
    }

    protected override void OnContentRendered(System.EventArgs e)
    {
        base.OnContentRendered(e);
        // The Escape handler and timer are created only once content has rendered, so the count
        // begins when the circle is visible.
        _keys = new OverlayKeys(onEscape: Close);
        _timer.Start();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Every way of closing ends here, so the keys are released, the timer stops and waiters on
        // WaitAsync are always released.
        _keys?.Dispose();
        _timer.Stop();
        _done.TrySetResult();
        base.OnClosed(e);
    }
}
