/*
 * Shows a native Win32 popup menu at the mouse cursor, built from label/action pairs, and runs the
 * chosen action once the menu has closed. A hidden owner window, created with the object, owns
 * every menu and receives its messages. Each Show applies a light or dark theme first, then blocks
 * in TrackPopupMenuEx while IsOpen is true. Cancel can end that modal loop by posting a
 * cancel-mode message to the owner. Dispose destroys the owner window.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvroRa.Tray;

internal sealed class NativeTrayMenu : IDisposable
{
    private const uint MfString = 0x00000000;
    private const uint MfSeparator = 0x00000800;
    private const uint TpmLeftAlign = 0x0000;
    private const uint TpmRightButton = 0x0002;
    private const uint TpmReturnCmd = 0x0100;
    private const uint WmNull = 0x0000;
    private const uint WmCancelMode = 0x001F;

    private readonly OwnerWindow _owner = new();

    /// <summary>
    /// Set only for the duration of the blocking TrackPopupMenuEx call, and reset in a finally
    /// block so an exception cannot leave it stuck true.
    /// </summary>
    public bool IsOpen { get; private set; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint hMenu);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint hMenu, uint uFlags, nuint uIDNewItem, string? lpNewItem);

    [DllImport("user32.dll")]
    private static extern uint TrackPopupMenuEx(nint hmenu, uint fuFlags, int x, int y, nint hwnd, nint lptpm);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool PostMessageW(nint hWnd, uint Msg, nint wParam, nint lParam);

    /// <summary>Cancels the modal menu.</summary>
    public void Cancel()
    {
        // After Dispose the handle is zero, so Cancel does nothing.
        if (_owner.Handle != nint.Zero)
            PostMessageW(_owner.Handle, WmCancelMode, nint.Zero, nint.Zero);
    }

    [DllImport("uxtheme.dll", SetLastError = true, ExactSpelling = true, EntryPoint = "#135")]
    private static extern int SetPreferredAppMode(int preferredAppMode);

    [DllImport("uxtheme.dll", ExactSpelling = true, EntryPoint = "#136")]
    private static extern void FlushMenuThemes();

    [DllImport("uxtheme.dll", SetLastError = true, ExactSpelling = true, EntryPoint = "#133")]
    private static extern bool AllowDarkModeForWindow(nint hWnd, bool allow);

    public void Show(IReadOnlyList<(string Label, Action? Action)> items)
    {
        ApplyMenuTheme(App.Settings.IsDark(), _owner.Handle);
        nint hMenu = CreatePopupMenu();
        if (hMenu == nint.Zero) return;

        // Ids start at 1 because, with TpmReturnCmd, a return of 0 means the menu was dismissed.
        // For example, [("Open", a), ("-", null), ("Quit", q)] gives Open=1, a separator, and
        // Quit=2.
        var actions = new Dictionary<int, Action>();
        int nextId = 1;
        foreach (var item in items)
        {
            // A null action or the label "-" becomes a separator and uses no id.
            if (item.Action == null || item.Label == "-")
            {
                AppendMenuW(hMenu, MfSeparator, nuint.Zero, null);
                continue;
            }
            AppendMenuW(hMenu, MfString, (nuint)nextId, item.Label);
            actions[nextId] = item.Action;
            nextId++;
        }

        GetCursorPos(out POINT pt);
        // The owner must be foreground for a click outside the menu to dismiss it.
        SetForegroundWindow(_owner.Handle);

        IsOpen = true;
        uint cmd;
        try
        {
            cmd = TrackPopupMenuEx(
                hMenu,
                TpmReturnCmd | TpmLeftAlign | TpmRightButton,
                pt.X,
                pt.Y,
                _owner.Handle,
                nint.Zero);
        }
        finally
        {
            IsOpen = false;
        }

        // Gives the owner a message to process after the menu closes, so a later menu behaves
        // correctly.
        PostMessageW(_owner.Handle, WmNull, nint.Zero, nint.Zero);
        DestroyMenu(hMenu);
        // The action runs only after the menu is destroyed, so it executes with no menu open.
        if (cmd != 0 && actions.TryGetValue((int)cmd, out var fn))
            fn();
    }

    public void Dispose()
    {
        _owner.DestroyHandle();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    // uxtheme undocumented ordinals (#135/#136/#133);
    // without these the menu uses the classic light theme
    private static void ApplyMenuTheme(bool dark, nint hwnd)
    {
        // Any failure calling these entry points is swallowed, and the menu keeps its default
        // theme.
        try
        {
            // PreferredAppMode: Default(0), AllowDark(1), ForceDark(2), ForceLight(3)
            SetPreferredAppMode(dark ? 2 : 3);
            AllowDarkModeForWindow(hwnd, dark);
            FlushMenuThemes();
        }
        catch { }
    }

    /// <summary>
    /// A 1×1 window placed far off-screen that is never shown; it exists only to own and track the
    /// menu.
    /// </summary>
    private sealed class OwnerWindow : NativeWindow
    {
        public OwnerWindow()
        {
            CreateHandle(new CreateParams
            {
                Caption = "EvroRa.TrayMenuOwner",
                Style = unchecked((int)0x80000000),
                ExStyle = 0,
                X = -32000,
                Y = -32000,
                Width = 1,
                Height = 1,
            });
        }
    }
}
