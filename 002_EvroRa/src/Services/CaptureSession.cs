using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SkiaSharp;
using EvroRa.Overlay;
using Galrarel.Shared.Ocr;
using Galrarel.Shared.Services;

namespace EvroRa.Services;

/// <summary>
/// Runs one capture at a time from the capture bar, the tray or a hotkey, and hands the image to
/// the clipboard, a file or the editor. ShowBarAsync drives a loop that reopens the bar after
/// settings or after a capture. StartAsync takes the frame, delivers it and then announces the
/// result. An optional primed frame from PrimeFreeze replaces the first screen grab. Any path that
/// does not use the primed frame disposes it.
/// </summary>
public sealed class CaptureSession
{
    private readonly CaptureSettings _settings;
    /// <summary>
    /// Set from the start of StartAsync until its finally block. While it is set, ShowBarAsync does
    /// nothing and StartAsync refuses new work.
    /// </summary>
    private bool _busy;
    private CaptureBarWindow? _bar;
    /// <summary>
    /// The running bar loop. ShowBarCoreAsync clears it in its finally block, so a later
    /// ShowBarAsync starts a fresh loop.
    /// </summary>
    private Task? _showBarTask;
    /// <summary>
    /// Created for each StartAsync and completed in its finally block. A bar loop whose bar was
    /// closed for that capture waits on it before reopening.
    /// </summary>
    private TaskCompletionSource? _captureDone;
    /// <summary>
    /// Owned by this class. Whichever method takes it nulls the field; otherwise DiscardPrime
    /// disposes it.
    /// </summary>
    private SKBitmap? _primed;
    /// <summary>
    /// True when _primed has already been cut to the fullscreen shot. FreezeScreenAsync will not
    /// reuse such a frame as a whole-desktop freeze.
    /// </summary>
    private bool _primedFullscreen;
    /// <summary>
    /// Screen point under the bar's bottom centre, recorded when a capture dismisses the bar.
    /// AnnounceOutputAsync uses it to place the notice.
    /// </summary>
    private (int X, int Y)? _barNoticeAt;

    /// <summary>
    /// 0 or 1, switched only with Interlocked so that at most one memory release runs at a time.
    /// </summary>
    private static int _releaseQueued;

    // Trims the process working set after capture work.
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// Given the pseudo-handle from GetCurrentProcess; ReleaseIdleMemory ignores the result.
    /// </summary>
    [DllImport("psapi.dll")]
    private static extern bool EmptyWorkingSet(IntPtr hProcess);

    /// Seeds the next capture with an already-taken frame, so StartAsync skips its own refresh.
    /// <param name="virtualScreen">whole-desktop frame; when fullscreen it is cut down to the fullscreen shot.</param>
    public void PrimeFreeze(SKBitmap virtualScreen, bool fullscreen)
    {
        // Any earlier prime is disposed first, so priming twice does not leak a frame.
        _primed?.Dispose();
        if (fullscreen)
        {
            var shot = ScreenCapture.CaptureFullscreenFromFreeze(_settings, virtualScreen);
            // The crop may return the same bitmap. The source is disposed only when a new one was
            // made, so the kept frame stays alive.
            if (!ReferenceEquals(shot, virtualScreen))
                virtualScreen.Dispose();
            _primed = shot;
            _primedFullscreen = true;
        }
        else
        {
            // Ownership of the caller's bitmap passes to this session.
            _primed = virtualScreen;
            _primedFullscreen = false;
        }
    }

    public CaptureSession(CaptureSettings settings) => _settings = settings;

    public bool IsBusy => _busy;

    public bool HasOpenBarSession => _showBarTask is { IsCompleted: false };

    /// Opens Settings from the bar.
    public Action? OpenSettings { get; set; }

    /// <summary>
    /// Visibility is checked on the calling thread. The method then re-runs itself once on the UI
    /// thread through Invoke, where BringToFront is allowed.
    /// </summary>
    public bool TryBringBarToFront()
    {
        if (_bar is not { IsVisible: true })
            return false;
        if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            return System.Windows.Application.Current.Dispatcher.Invoke(TryBringBarToFront);

        _bar.BringToFront();
        return true;
    }

    public Task ShowBarAsync()
    {
        if (_busy)
            return Task.CompletedTask;

        // A second call while the loop is running raises the existing bar and shares the same
        // task, so only one loop exists.
        if (_showBarTask is { IsCompleted: false })
        {
            TryBringBarToFront();
            return _showBarTask;
        }

        _showBarTask = ShowBarCoreAsync();
        return _showBarTask;
    }

    private async Task ShowBarCoreAsync()
    {
        if (_settings.OutputEditor)
            EditorLauncher.Warm();

        bool captured = false;
        try
        {
            // Each pass shows the bar once and acts on how it was closed.
            while (true)
            {
                var (action, picked, delay, closedForCapture) = await ShowBarOnceAsync();
                if (action == CaptureBarWindow.BarAction.Settings)
                {
                    // Opening Settings does not end the session; the bar is shown again
                    // afterwards.
                    OpenSettings?.Invoke();
                    continue;
                }

                if (action != CaptureBarWindow.BarAction.Capture || picked is not { } kind)
                {
                    // The bar closed because StartAsync dismissed it for a capture. With
                    // KeepCaptureBarOpen set, the loop waits for that capture and reopens the bar.
                    // If _captureDone is already null, the capture has finished and the bar
                    // reopens at once.
                    if (closedForCapture && _settings.KeepCaptureBarOpen)
                    {
                        if (_captureDone is null)
                            continue;
                        await _captureDone.Task;
                        continue;
                    }

                    break;
                }

                // The chosen delay and mode are stored and saved before capturing, so the next bar
                // and tray capture reuse them.
                _settings.DelaySeconds = CaptureSettings.NormalizeDelay(delay);
                _settings.LastMode = kind;
                _settings.Save();
                await StartAsync(kind, _settings.DelaySeconds);
                captured = true;

                if (!_settings.KeepCaptureBarOpen)
                    break;
            }
        }
        finally
        {
            _showBarTask = null;
            // Memory is released here only when no capture ran, because StartAsync already
            // releases it in its own finally block.
            if (!captured)
                ReleaseIdleMemory();
        }
    }

    private async Task<(CaptureBarWindow.BarAction Action, CaptureKind? Mode, int Delay, bool ClosedForCapture)> ShowBarOnceAsync()
    {
        // Continuations run asynchronously, so the awaiting loop does not resume inline inside the
        // window's Closed handler on the UI thread.
        var tcs = new TaskCompletionSource<(CaptureBarWindow.BarAction, CaptureKind?, int, bool)>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var dispatcher = System.Windows.Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
            ShowBarCore();
        else
            await dispatcher.InvokeAsync(ShowBarCore);

        return await tcs.Task;

        void ShowBarCore()
        {
            try
            {
                // A bar that is already visible is reused. This call adds its own Closed handler,
                // so it also completes when that bar closes.
                if (_bar is { IsVisible: true } existing)
                {
                    existing.BringToFront();
                    existing.Closed += OpenedBarClosed;
                    return;
                }

                var bar = new CaptureBarWindow();
                _bar = bar;
                bar.Closed += OpenedBarClosed;
                // Making the bar MainWindow ties it to the application; CompleteBarClose undoes
                // this.
                System.Windows.Application.Current.MainWindow = bar;
                bar.Show();
                bar.BringToFront();
            }
            catch (Exception ex)
            {
                // A failure to create or show the bar surfaces as an exception from the awaited
                // task rather than a hang.
                tcs.TrySetException(ex);
            }

            void OpenedBarClosed(object? sender, EventArgs e)
            {
                var closed = (CaptureBarWindow)sender!;
                // Unsubscribed first, so each handler completes its call exactly once.
                closed.Closed -= OpenedBarClosed;
                CompleteBarClose(closed);
            }
        }

        void CompleteBarClose(CaptureBarWindow bar)
        {
            var action = bar.ResultAction;
            var mode = bar.ChosenMode;
            var delay = bar.ChosenDelay;
            var closedForCapture = bar.ClosedForCapture;

            // Both fields are cleared only if they still point at this bar, so a newer bar is not
            // detached.
            if (ReferenceEquals(System.Windows.Application.Current?.MainWindow, bar))
                System.Windows.Application.Current.MainWindow = null;
            if (ReferenceEquals(_bar, bar))
                _bar = null;
            tcs.TrySetResult((action, mode, delay, closedForCapture));
        }
    }

    private void DismissBarIfOpen()
    {
        // Runs on the UI thread. Invoke is synchronous, so the bar is closed before StartAsync
        // grabs the screen.
        void Go()
        {
            var bar = _bar;
            if (bar is not { IsVisible: true })
                return;
            try
            {
                // For example, a 400×60 bar maps its local point (200, 60) to screen pixels. Any
                // failure keeps the earlier stored point.
                var bottom = bar.PointToScreen(new Point(bar.ActualWidth / 2, bar.ActualHeight));
                _barNoticeAt = ((int)bottom.X, (int)bottom.Y);
            }
            catch { }

            // The mark lets the bar loop tell this close apart from a user dismissal and reopen
            // the bar after the capture.
            if (_settings.KeepCaptureBarOpen)
                bar.MarkClosedForCapture();

            bar.Close();
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;
        if (dispatcher.CheckAccess())
            Go();
        else
            dispatcher.Invoke(Go);
    }

    /// <summary>
    /// Returns false only when another capture is already running. A cancelled, empty or failed
    /// capture still returns true.
    /// </summary>
    public async Task<bool> StartAsync(CaptureKind mode, int? delayOverride = null, bool fromTray = false)
    {
        if (_busy)
        {
            // The caller's primed frame will never be used, so it is freed here.
            DiscardPrime();
            return false;
        }
        // _captureDone is created before DismissBarIfOpen, so a bar loop woken by the close finds
        // it and waits.
        _captureDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _busy = true;
        DismissBarIfOpen();
        if (_settings.OutputEditor)
            EditorLauncher.Warm();
        try
        {
            if (_settings.LastMode != mode)
            {
                _settings.LastMode = mode;
                _settings.Save();
            }

            // OCR never uses a delay. Otherwise the override wins over the stored delay, and both
            // pass through NormalizeDelay.
            int delay = mode == CaptureKind.Ocr ? 0 : CaptureSettings.NormalizeDelay(delayOverride ?? _settings.DelaySeconds);

            if (delay > 0)
            {
                // A primed frame would be stale after the countdown, so the capture after it grabs
                // a fresh frame.
                DiscardPrime();
                // A countdown that ends without finishing cancels the capture.
                if (!await ShowCountdownAsync(delay))
                    return true;
            }

            if (mode == CaptureKind.Ocr)
            {
                await RunOcrAsync();
                return true;
            }

            // Each picker returns null when the user cancels, which ends the capture quietly.
            SKBitmap? bmp = mode switch
            {
                CaptureKind.Fullscreen => TakeFullscreen(),
                CaptureKind.Region => await CaptureRegionAsync(),
                CaptureKind.Freeform => await CaptureFreeformAsync(),
                CaptureKind.Window => await CaptureWindowAsync(),
                _ => null
            };
            if (bmp is null) return true;

            // The bitmap is disposed as soon as Deliver returns.
            using (bmp)
                Deliver(bmp);
            if (!_settings.OutputEditor)
            {
                // Modes where the user just released the mouse show the notice at the pointer;
                // window captures fall back to tray or bar positions.
                bool nearPointer = mode is CaptureKind.Fullscreen or CaptureKind.Region or CaptureKind.Freeform;
                await AnnounceOutputAsync(nearPointer, fromTray);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure in the capture becomes a warning, and the call still reports true.
            AppMessage.Warning(null, Loc.Tf("app.captureFailed", ex.Message), Loc.T("app.name"));
            return true;
        }
        finally
        {
            // Order matters: _busy is cleared before _captureDone completes, so a resumed bar loop
            // can start the next capture.
            DiscardPrime();
            _busy = false;
            var done = _captureDone;
            _captureDone = null;
            done?.TrySetResult();
            ReleaseIdleMemory();
        }
    }

    private async Task RunOcrAsync()
    {
        // Tesseract is used only when chosen and installed. If it is chosen but not ready, the
        // setting is switched to Windows OCR and saved.
        var useTesseract = _settings.OcrEngine == OcrEngineChoice.Tesseract && TesseractInstall.Probe().Ready;
        if (_settings.OcrEngine == OcrEngineChoice.Tesseract && !useTesseract)
        {
            _settings.OcrEngine = OcrEngineChoice.Windows;
            _settings.Save();
        }
        if (!useTesseract && !WindowsOcrService.TryResolveEngine(out _, out _))
        {
            AppMessage.Warning(null, Loc.T("ocr.langUnavailable"), Loc.T("app.name"));
            return;
        }

        // The OCR region is always taken from a fresh frame.
        DiscardPrime();
        // false keeps the cursor out of the frame so it is not read as text.
        var grab = await CaptureRegionWithRectAsync(false);
        if (grab is not { } g)
            return;

        // The pointer position at release anchors the empty or copied notices.
        NativeMethods.GetCursorPos(out var releasedAt);
        var bmp = g.Bitmap;
        try
        {
            OcrPage? page;
            try
            {
                page = useTesseract
                    ? await TesseractInstall.RecognizeAsync(bmp)
                    : (await ScreenOcr.RecognizeAsync(bmp)).Page;
            }
            catch (Exception ex)
            {
                AppMessage.Warning(null, Loc.Tf("app.captureFailed", ex.Message), Loc.T("app.name"));
                return;
            }
            if (page is null)
            {
                AppMessage.Warning(null, Loc.T("ocr.langUnavailable"), Loc.T("app.name"));
                return;
            }
            // Auto-copy skips the result window and only places text on the clipboard.
            if (_settings.OcrAutoCopy)
            {
                var text = OcrText.FormatForClipboard(page.Text, _settings.OcrRemoveLineBreaks);
                if (string.IsNullOrWhiteSpace(text))
                {
                    await BriefNotice.ShowAsync(Loc.T("ocr.empty"), releasedAt.X, releasedAt.Y);
                    return;
                }
                try
                {
                    // Clipboard access can fail, for example when another process holds the
                    // clipboard; that case becomes a warning.
                    System.Windows.Clipboard.SetText(text);
                    await BriefNotice.ShowAsync(Loc.T("ocr.copied"), releasedAt.X, releasedAt.Y);
                }
                catch
                {
                    AppMessage.Warning(null, Loc.T("ocr.copyFail"), Loc.T("app.name"));
                }
                return;
            }

            // The crop is disposed in the finally block once the window's ShowAsync task
            // completes.
            await OcrResultWindow.ShowAsync(bmp, page, g.Rect);
        }
        finally
        {
            bmp?.Dispose();
        }
    }

    /// <summary>
    /// Returns the window's Finished flag when it closes. The wait allows seconds plus 0.3 s, so 3
    /// s becomes 3.3 s. If the window is still open then, it waits 50 ms and keeps waiting for the
    /// close.
    /// </summary>
    private async Task<bool> ShowCountdownAsync(int seconds)
    {
        var tcs = new TaskCompletionSource<bool>();
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var w = new CountdownWindow(seconds);
            w.Closed += (_, _) => tcs.TrySetResult(w.Finished);
            w.Show();
        });
        var completed = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(seconds + 0.3)));
        if (completed != tcs.Task)
            await Task.Delay(50);
        return await tcs.Task;
    }

    private void DiscardPrime()
    {
        _primed?.Dispose();
        _primed = null;
        _primedFullscreen = false;
    }

    /// <summary>
    /// Three cases: without a prime it captures live; with a fullscreen prime it returns that
    /// frame; with a whole-desktop prime it cuts the fullscreen shot from it.
    /// </summary>
    private SKBitmap TakeFullscreen()
    {
        if (_primed is null)
            return ScreenCapture.CaptureFullscreen(_settings);

        var frame = _primed;
        // The frame is taken out of the field, so DiscardPrime in StartAsync will not dispose the
        // returned bitmap.
        _primed = null;
        if (_primedFullscreen)
        {
            _primedFullscreen = false;
            return frame;
        }

        var shot = ScreenCapture.CaptureFullscreenFromFreeze(_settings, frame);
        // The source frame is disposed only when the cut produced a separate bitmap.
        if (!ReferenceEquals(shot, frame))
            frame.Dispose();

        _primedFullscreen = false;
        return shot;
    }

    private async Task<(SKBitmap Freeze, System.Windows.Media.Imaging.BitmapSource Preview)> FreezeScreenAsync(bool? includeCursorOverride = null)
    {
        bool includeCursor = includeCursorOverride ?? _settings.IncludeCursor;

        SKBitmap freeze;
        // Only a whole-desktop prime can serve as the freeze. A fullscreen prime stays in the
        // field and StartAsync's finally block discards it.
        if (_primed is { } primed && !_primedFullscreen)
        {
            freeze = primed;
            _primed = null;
        }
        else
        {
            // Let the dispatcher catch up after this app's own windows close, so they stay out of the frame.
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            freeze = ScreenCapture.CaptureVirtualScreen(includeCursor);
        }

        // Freezing the preview lets the picker windows use it from the UI thread, whichever thread
        // built it.
        var preview = ScreenCapture.ToWriteableBitmap(freeze);
        preview.Freeze();
        return (freeze, preview);
    }

    private async Task<(SKBitmap Bitmap, NativeMethods.RECT Rect)?> CaptureRegionWithRectAsync(bool? includeCursor = null)
    {
        var (freeze, preview) = await FreezeScreenAsync(includeCursor);

        try
        {
            Task<NativeMethods.RECT?>? pick = null;
            // The picker is started on the UI thread; its task is awaited here.
            await Application.Current.Dispatcher.InvokeAsync(() =>
                pick = RegionSelectWindow.PickAsync(preview));
            var rect = await pick!;
            // Selections under 2 px on either side count as a cancel; for example, 1×300 returns
            // null.
            if (rect is not { } r || r.Width < 2 || r.Height < 2)
                return null;

            var bmp = ScreenCapture.CropFromFreeze(freeze, r);
            return bmp is null ? null : (bmp, r);
        }
        finally
        {
            // The freeze is disposed whatever the outcome, including cancel and failure.
            freeze.Dispose();
        }
    }

    private async Task<SKBitmap?> CaptureRegionAsync()
    {
        var grab = await CaptureRegionWithRectAsync();
        return grab?.Bitmap;
    }

    private async Task<SKBitmap?> CaptureFreeformAsync()
    {
        var (freeze, preview) = await FreezeScreenAsync();
        try
        {
            Task<List<NativeMethods.POINT>?>? pick = null;
            await Application.Current.Dispatcher.InvokeAsync(() =>
                pick = FreeformSelectWindow.PickAsync(preview));
            var pts = await pick!;
            if (pts is null)
                return null;

            return ScreenCapture.CropFreeformFromFreeze(freeze, pts);
        }
        finally
        {
            freeze.Dispose();
        }
    }

    private async Task<SKBitmap?> CaptureWindowAsync()
    {
        var (freeze, preview) = await FreezeScreenAsync();
        try
        {
            Task<WindowPickWindow.PickResult>? pick = null;
            await Application.Current.Dispatcher.InvokeAsync(() =>
                pick = WindowPickWindow.PickAsync(preview));
            var chosen = await pick!;
            // A zero handle means the pick was cancelled.
            if (chosen.Hwnd == IntPtr.Zero)
                return null;

            // Picker bounds are passed only when the picker supplied them; otherwise null lets the
            // capture work out its own area.
            return ScreenCapture.CaptureWindow(chosen.Hwnd, _settings.IncludeCursor, freeze,
                chosen.HasBounds ? chosen.Bounds : null, chosen.VisibleOnly);
        }
        finally
        {
            freeze.Dispose();
        }
    }

    private void Deliver(SKBitmap bmp)
    {
        // With no output chosen, the clipboard is switched on in the settings object so the image
        // is not lost. The change is not saved here.
        if (!_settings.OutputClipboard && !_settings.OutputFile && !_settings.OutputEditor)
            _settings.OutputClipboard = true;

        string? filePath = null;
        if (_settings.OutputEditor || _settings.OutputFile)
        {
            if (_settings.OutputFile)
            {
                filePath = ScreenCapture.SaveFile(
                    bmp,
                    _settings.ResolveSaveFolder(),
                    _settings.SaveExtension,
                    _settings.JpegQuality,
                    _settings.WebpQuality,
                    _settings.AvifQuality);
            }
            else
            {
                // The editor without file output gets a PNG in a temp subfolder, and tempSource
                // tells it the file is not the user's saved copy.
                var tempFolder = Path.Combine(Path.GetTempPath(), "Galrarel");
                filePath = ScreenCapture.SaveTempPng(bmp, tempFolder);
            }
        }

        if (_settings.OutputEditor && filePath is not null)
            EditorLauncher.Open(filePath, tempSource: !_settings.OutputFile);

        if (_settings.OutputClipboard)
            ScreenCapture.CopyToClipboard(bmp);
    }

    private async Task AnnounceOutputAsync(bool nearPointer, bool fromTray)
    {
        bool clip = _settings.OutputClipboard;
        bool save = _settings.OutputFile;
        // Mirrors Deliver's fallback. With neither output set, the message is "capture.done.clip";
        // with both, "capture.done.both".
        if (!clip && !save)
            clip = true;

        string message = Loc.T(clip && save ? "capture.done.both"
            : save ? "capture.done.file"
            : "capture.done.clip");

        // Placement priority: pointer, then tray, then the point recorded when the bar was
        // dismissed, then the bar's home position.
        if (nearPointer)
        {
            NativeMethods.GetCursorPos(out var p);
            await BriefNotice.ShowAsync(message, p.X, p.Y);
            return;
        }

        if (fromTray)
        {
            await BriefNotice.ShowNearTrayAsync(message);
            return;
        }

        if (_barNoticeAt is not null)
        {
            var (x, y) = _barNoticeAt.Value;
            await BriefNotice.ShowAsync(message, x, y);
            return;
        }

        await BriefNotice.ShowAtBarHomeAsync(message);
    }

    /// <summary>
    /// Gives the memory a capture just used back to the OS: a full compacting collection, then a working-set trim.
    /// </summary>
    internal static void ReleaseIdleMemory()
    {
        // Single-flight: skip when a release is already running.
        if (Interlocked.Exchange(ref _releaseQueued, 1) == 1)
            return;

        // The work is fire-and-forget on the thread pool, so the caller never waits on the
        // collection.
        _ = Task.Run(() =>
        {
            try
            {
                // A non-blocking optimized request lets the runtime decide whether the compacting
                // full collection actually runs.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false, compacting: true);
                EmptyWorkingSet(GetCurrentProcess());
            }
            finally
            {
                // The flag is reset even if the work throws, so later releases are not blocked
                // forever.
                Interlocked.Exchange(ref _releaseQueued, 0);
            }
        });
    }
}
