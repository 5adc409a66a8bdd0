using System;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace EvroRa.Overlay;

/// <summary>Process-wide-ish Esc reader while the fullscreen (selection) overlay is open.</summary>
/// <remarks>
/// A <see cref="DispatcherTimer"/> on the UI thread samples the keyboard state. Keys are
/// therefore seen without any overlay window having focus. Presses of Enter and changes
/// of Shift are reported the same way.
/// </remarks>
internal sealed class OverlayKeys : IDisposable
{
    private readonly DispatcherTimer _timer;
    private readonly Action _onEscape;
    private readonly Action? _onEnter;
    private readonly Action? _onShift;

    private bool _escDown;
    private bool _enterDown;
    private bool _shiftDown;
    private bool _stopped;

    public OverlayKeys(Action onEscape, Action? onEnter = null, Action? onShift = null)
    {
        _onEscape = onEscape;
        _onEnter = onEnter;
        _onShift = onShift;
        // Keys already held when the overlay opens count as down, so the Esc press that opened the
        // screen cannot cancel it at once.
        _escDown = IsDown(VK_ESCAPE);
        _enterDown = IsDown(VK_RETURN);
        _shiftDown = IsDown(VK_SHIFT);
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    private void Poll()
    {
        if (_stopped) return;

        // Esc and Enter fire once on the press edge; holding a key never repeats the call.
        var esc = IsDown(VK_ESCAPE);
        if (esc && !_escDown) _onEscape?.Invoke();
        _escDown = esc;

        var enter = IsDown(VK_RETURN);
        if (enter && !_enterDown) _onEnter?.Invoke();
        _enterDown = enter;

        // Shift reports both press and release, since either one changes the snapped rectangle.
        var shift = IsDown(VK_SHIFT);
        if (shift != _shiftDown)
        {
            _shiftDown = shift;
            _onShift?.Invoke();
        }
    }

    public void Dispose()
    {
        // The flag stops a tick already queued on the dispatcher from calling back after Dispose.
        _stopped = true;
        _timer.Stop();
    }

    private const int VK_ESCAPE = 0x1B;
    private const int VK_RETURN = 0x0D;
    private const int VK_SHIFT = 0x10;

    // High bit set = key is down right now. Async read, no window required.
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
}
