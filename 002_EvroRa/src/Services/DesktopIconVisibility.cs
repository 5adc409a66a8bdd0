using System.IO;
using Microsoft.Win32;

namespace EvroRa.Services;

/// <summary>
/// Hides the desktop icons for the duration of a capture so they do not show up
/// in the captured frame, and puts them back afterwards. Only the capture kinds
/// whose frame can contain the desktop opt in.
///
/// The source of truth is the OS, read and written live; nothing is cached, so a
/// change made anywhere else is the state this acts on the next time it matters.
/// Icons the user hid deliberately are left alone. A latch file records that a
/// restore is owed, so that a later start can put the icons back if the process
/// died with them hidden.
/// </summary>
internal static class DesktopIconVisibility
{
    private const int CmdToggleDesktopIcons = 0x7402; // 29698
    private const uint WmCommand = 0x0111;
    private const uint WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;
    private const uint LvmGetItemCount = 0x1000 + 4;

    // Change notification sent so that whatever reads the flag picks up the
    // settled value.
    private const uint ShcneAssocChanged = 0x08000000;
    private const uint ShcnfFlush = 0x00001000;

    private const string AdvancedKey =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    // Non-zero while a restore is owed. Changed atomically so that only one
    // party claims the owed restore.
    private static int _pendingId;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint FindWindowW(string lpClassName, string? lpWindowName);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint FindWindowExW(nint hWndParent, nint hWndChildAfter, string lpszClass, string? lpszWindow);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessageTimeoutW(
        nint hWnd, uint msg, nuint wParam, nint lParam, uint flags, uint timeout, out nuint result);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessageTimeoutW(
        nint hWnd, uint msg, nuint wParam, string lParam, uint flags, uint timeout, out nuint result);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SendMessageW(nint hWnd, uint msg, nint wParam, nint lParam);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    /// <summary>Only where the frame can actually contain a desktop-level window.</summary>
    public static bool AppliesTo(CaptureKind mode) =>
        mode is CaptureKind.Window or CaptureKind.Fullscreen;

    /// <summary>
    /// True only when readable and set. An unreadable value is unknown, and
    /// unknown is not evidence of hiding - the caller must not conclude from it.
    /// </summary>
    public static bool IconsAreHidden => TryQueryHidden(out var hidden) && hidden;

    /// <summary>Issue the revert a previous session left owed. Startup; idempotent.</summary>
    public static void RestoreIfAbandoned() => RestorePending();

    /// <summary>
    /// Pull the icons down for the width of one capture. A no-op when they are
    /// already down or their state cannot be read.
    /// </summary>
    public static IDisposable SuppressForCapture()
    {
        // Already-hidden icons are the user's own choice and an unreadable flag proves nothing, so
        // both cases leave the OS untouched and owe no restore.
        if (!TryQueryHidden(out var original) || original)
        {
            return Noop.Instance;
        }

        // Each suppression takes a fresh non-zero id, so a Scope or Abandon only clears the
        // pending state when its own id is still the one recorded.
        var id = Interlocked.Increment(ref _pendingId);
        try
        {
            // The latch is written before the toggle, so a crash between the two still leaves a
            // record that a restore may be owed.
            WriteLatch();
            if (!TrySet(hidden: true))
            {
                Abandon(id);
                return Noop.Instance;
            }

            return new Scope(id);
        }
        catch
        {
            Abandon(id);
            return Noop.Instance;
        }
    }

    /// <summary>
    /// The icons were not hidden, so nothing is owed. Leaving the latch standing
    /// would let a later process "restore" a change this session never made.
    /// </summary>
    private static void Abandon(int id)
    {
        if (Interlocked.CompareExchange(ref _pendingId, 0, id) == id)
        {
            TryDeleteLatch();
        }
    }

    /// <summary>
    /// Claims the owed restore before doing it. The latch is removed only once
    /// the icons are actually showing again.
    /// </summary>
    private static void RestorePending()
    {
        // Exchanging to zero claims the restore, so a Scope disposed afterwards finds a different
        // id and does nothing. A leftover latch alone is enough to act at startup.
        var owed = Interlocked.Exchange(ref _pendingId, 0) != 0;
        if (!owed && !File.Exists(LatchPath()))
        {
            return;
        }

        try
        {
            // Reverting only a flag that reads as hidden keeps a restore from hiding icons the
            // user has since shown.
            if (TryQueryHidden(out var hidden) && hidden)
            {
                TrySet(hidden: false);
            }
        }
        finally
        {
            // Only once it is actually true. Otherwise the latch outlives the
            // failed revert and the next run tries again.
            if (!IconsAreHidden)
            {
                TryDeleteLatch();
            }
        }
    }

    private static bool TrySet(bool hidden)
    {
        // Route the command to the window Explorer shows the icons through,
        // and operate on the same surface whose visibility is then awaited.
        if (!TryQueryHidden(out var original))
        {
            return false;
        }

        // The command toggles rather than sets, so it may only be sent when the flag differs from
        // the wanted state. Otherwise it would flip the icons the wrong way.
        if (original == hidden)
        {
            return true;
        }

        var (defView, listView) = FindDesktop(wakeIfMissing: true);
        // With no view found, or a send that timed out or failed, routed stays false.
        var routed = defView != nint.Zero && SendToggle(defView);

        // The registry is written even after a successful toggle, so the flag matches the
        // requested state either way.
        if (!WriteRegistry(hidden))
        {
            return false;
        }

        // A failed route falls back to the shell notification, sent after the write so Explorer
        // rereads the new flag.
        if (!routed)
        {
            RefreshShell();
        }

        // One bounded wait on the surface's own visibility - the grid can lag
        // the write by a frame.
        WaitForDesktopPaint(listView, hidden);

        // Success is judged by the re-read flag alone. The window observation in the wait only
        // decides when to stop polling.
        if (TryQueryHidden(out var retried) && retried == hidden)
        {
            return true;
        }

        // The change did not take; put the original back.
        WriteRegistry(original);
        return false;
    }

    /// <summary>
    /// Bounded - eight polls, ~110 ms - so a lagging surface observation cannot
    /// make the switch hang. Proceeds once the icon surface's visibility tracks
    /// the wanted state; the caller decides success by the flag, not by pixels.
    /// </summary>
    private static void WaitForDesktopPaint(nint listView, bool wantHidden)
    {
        for (var i = 0; i < 8; i++)
        {
            // A visible list view means the icons are showing, so visibility unequal to wantHidden
            // is the wanted state. A missing or destroyed list view never matches and uses up all
            // eight polls.
            if (listView != nint.Zero && IsWindow(listView)
                && IsWindowVisible(listView) != wantHidden)
            {
                CaptureUiGuard.FlushComposition();
                return;
            }

            // The sleep is skipped after the last poll: 8 polls with 7 sleeps of 16 ms is about
            // 112 ms at most.
            if (i + 1 < 8)
            {
                Thread.Sleep(16);
            }
        }

        CaptureUiGuard.FlushComposition();
    }

    /// <summary>
    /// (SHELLDLL_DefView, SysListView32) - the command target and the surface
    /// whose visibility we poll.
    /// </summary>
    private static (nint DefView, nint ListView) FindDesktop(bool wakeIfMissing)
    {
        var found = Scan();
        // A found view, or a caller that asked not to wake Explorer, returns without messaging
        // Progman.
        if (found.DefView != nint.Zero || !wakeIfMissing)
        {
            return found;
        }

        // No owning window: let Explorer create one, then look again.
        var progman = FindWindowW("Progman", null);
        if (progman != nint.Zero)
        {
            // The result is ignored. The second scan decides whether a view now exists.
            SendMessageTimeoutW(progman, 0x052C, nuint.Zero, nint.Zero, SmtoAbortIfHung, 1000, out _);
        }

        return Scan();
    }

    /// <summary>
    /// Scans for SHELLDLL_DefView and evaluates every one: the view can sit on
    /// Progman directly, under a WorkerW child of Progman, or under a top-level
    /// WorkerW. The view with the most items under it is the one that owns the
    /// desktop.
    /// </summary>
    private static (nint DefView, nint ListView) Scan()
    {
        var bestDef = nint.Zero;
        var bestList = nint.Zero;
        // Starting below zero lets the first view be taken even when its item count is 0. After
        // that only a strictly larger count wins, so on a tie the first view scanned is kept.
        var bestCount = -1;

        void Consider(nint def)
        {
            if (def == nint.Zero)
            {
                return;
            }

            var list = ListViewUnder(def);
            var count = ItemCount(list);
            if (count <= bestCount)
            {
                return;
            }

            bestCount = count;
            bestDef = def;
            bestList = list;
        }

        var progman = FindWindowW("Progman", null);
        if (progman != nint.Zero)
        {
            Consider(FindWindowExW(progman, nint.Zero, "SHELLDLL_DefView", null));

            var worker = nint.Zero;
            while (true)
            {
                worker = FindWindowExW(progman, worker, "WorkerW", null);
                if (worker == nint.Zero)
                {
                    break;
                }

                Consider(FindWindowExW(worker, nint.Zero, "SHELLDLL_DefView", null));
            }
        }

        var top = nint.Zero;
        while (true)
        {
            top = FindWindowExW(nint.Zero, top, "WorkerW", null);
            if (top == nint.Zero)
            {
                break;
            }

            Consider(FindWindowExW(top, nint.Zero, "SHELLDLL_DefView", null));
        }

        return (bestDef, bestList);
    }

    private static nint ListViewUnder(nint def)
    {
        var list = FindWindowExW(def, nint.Zero, "SysListView32", "FolderView");
        // A list view captioned FolderView is preferred, and any SysListView32 under the view is
        // the fallback.
        return list != nint.Zero ? list : FindWindowExW(def, nint.Zero, "SysListView32", null);
    }

    private static int ItemCount(nint list) =>
        list == nint.Zero ? 0 : unchecked((int)SendMessageW(list, LvmGetItemCount, nint.Zero, nint.Zero));

    /// <summary>A timed-out send reports failure rather than waiting behind a hung window.</summary>
    private static bool SendToggle(nint def)
    {
        var result = SendMessageTimeoutW(
            def, WmCommand, (nuint)CmdToggleDesktopIcons, nint.Zero, SmtoAbortIfHung, 1000, out _);
        return result != nint.Zero;
    }

    private static void RefreshShell()
    {
        SHChangeNotify(ShcneAssocChanged, ShcnfFlush, nint.Zero, nint.Zero);

        var tray = FindWindowW("Shell_TrayWnd", null);
        if (tray != nint.Zero)
        {
            SendMessageTimeoutW(tray, WmSettingChange, nuint.Zero, "TraySettings", SmtoAbortIfHung, 1000, out _);
        }

        // The desktop shell window gets the same notification.
        var shell = GetShellWindow();
        if (shell != nint.Zero)
        {
            SendMessageTimeoutW(shell, WmSettingChange, nuint.Zero, "TraySettings", SmtoAbortIfHung, 1000, out _);
        }
    }

    // Raw registry read of Explorer's HideIcons value.
    private static bool TryQueryHidden(out bool hidden)
    {
        hidden = false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AdvancedKey);
            if (key is null)
            {
                return false;
            }

            var value = key.GetValue("HideIcons");
            if (value is null)
            {
                // A missing HideIcons value counts as a readable "not hidden".
                return true;
            }

            // A DWORD reads back as Int32; any other kind is treated as unknown.
            if (value is int flag)
            {
                hidden = flag != 0;
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    private static bool WriteRegistry(bool hidden)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(AdvancedKey);
            if (key is null)
            {
                return false;
            }

            key.SetValue("HideIcons", hidden ? 1 : 0, RegistryValueKind.DWord);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string LatchPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "valtalia", "Galrarel", "capture-desktop-icons-hidden");

    private static void WriteLatch()
    {
        var path = LatchPath();
        // The directory is created first because the write fails when the folder does not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "1");
    }

    private static void TryDeleteLatch()
    {
        try
        {
            File.Delete(LatchPath());
        }
        catch
        {
            // A leftover token only re-asserts the restore - and only if the
            // icons are still hidden at the next startup, which RestorePending checks.
        }
    }

    private sealed class Scope(int id) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            // Repeat disposals return here, so the revert runs at most once per scope.
            if (_done)
            {
                return;
            }

            _done = true;
            // Losing the exchange means another party already claimed or abandoned this restore,
            // so the icons are left to it.
            if (Interlocked.CompareExchange(ref _pendingId, 0, id) != id)
            {
                return;
            }

            try
            {
                // Only if still hidden: the user may have revealed them
                // mid-capture, and toggling over that would hide them again.
                if (TryQueryHidden(out var hidden) && hidden)
                {
                    TrySet(hidden: false);
                }
            }
            finally
            {
                // Only once it is actually true - otherwise the owed restore is
                // forgotten while the icons are still down.
                if (!IconsAreHidden)
                {
                    TryDeleteLatch();
                }
            }
        }
    }

    private sealed class Noop : IDisposable
    {
        public static readonly Noop Instance = new();

        public void Dispose()
        {
        }
    }
}
