/*
 * Builds one tall screenshot of a screen region by wheel-scrolling the window under the region's
 * centre, capturing a settled frame after each scroll, measuring how far the content moved, and
 * stacking only the newly revealed rows. CaptureAsync runs the loop. CapturePair takes settled
 * shots, NearlySame decides whether anything changed, and ResolveAdvance measures the shift from
 * grayscale and ink masks, falling back to the scroll driver's pixel delta. Stitch and
 * AppendVisibleBelow then assemble the result. Every wait goes through Delay, which polls
 * cancellation and the caller's finish callback. The frames list owns each captured bitmap until
 * the finally block disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using UiScroll;

namespace EvroRa.Services;

public static class ScrollCapture
{
    /// <summary>
    /// The loop stops at whichever limit it reaches first: 100 frames, 300 steps or 16384 stitched
    /// pixels.
    /// </summary>
    private const int MaxFrames = 100;
    private const int MaxSteps = 300;
    /// <summary>
    /// Also clips the height of the bitmaps built by Stitch and AppendVisibleBelow.
    /// </summary>
    private const int MaxTotalHeight = 16384;
    /// <summary>
    /// CaptureAsync returns null at once for any region shorter than this.
    /// </summary>
    public const int MinRegionHeight = 480;
    private const int SettleMs = 400;
    private const int StartDelayMs = 200;
    /// <summary>
    /// Smallest shift TryAdvance tests, and the lower bound of its search.
    /// </summary>
    private const int MinAdvancePx = 8;
    /// <summary>
    /// Number of unchanged frames in a row, with no confirmed scroll, after which the loop gives
    /// up.
    /// </summary>
    private const int SameToStop = 8;
    /// <summary>
    /// One standard wheel notch of 120; the negative sign scrolls toward the bottom. The loop
    /// halves it after an overshoot.
    /// </summary>
    private const int WheelDelta = -120;
    private const uint WmMouseWheel = 0x020A;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hWnd, out NativeMethods.RECT lpRect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hWnd, ref NativeMethods.POINT lpPoint);

    // Diagnostics: GALRAREL_SCROLL_LOG=1 writes %TEMP%\galrarel-scroll.log showing why each
    // frame was accepted/rejected. Capture and advance resolution are two separate, unreliable
    // systems, so when a scroll is garbled the log — not a guess — says which one broke.
    private static readonly string LogPath =
        Path.Combine(Path.GetTempPath(), "galrarel-scroll.log");

    /// <summary>
    /// Read once when the type initialises; only the exact value "1" turns logging on.
    /// </summary>
    private static readonly bool LogHere = string.Equals(
        Environment.GetEnvironmentVariable("GALRAREL_SCROLL_LOG"), "1", StringComparison.Ordinal);

    /// <summary>
    /// Returns null when the region is too small, when cancelled, or when the first frame is
    /// unusable. A true finishRequested stops further wheel input and makes the loop take one last
    /// frame. onComposing runs just before stitching, and its exceptions are swallowed.
    /// </summary>
    public static async Task<SKBitmap?> CaptureAsync(
        NativeMethods.RECT region,
        Func<bool>? finishRequested = null,
        CancellationToken cancel = default,
        Action? onComposing = null)
    {
        if (region.Width < 8 || region.Height < MinRegionHeight) return null;

        // WheelAt moves the pointer, so the user's position is saved here and put back in the
        // finally block even on early return.
        NativeMethods.GetCursorPos(out var savedCursor);
        // This centre point is used for focusing, wheel targeting and creating the scroll driver.
        int cx = region.Left + (region.Width / 2), cy = region.Top + (region.Height / 2);

        var frames = new List<SKBitmap>();
        var advances = new List<int>();
        try
        {
            FocusTarget(cx, cy);
            Trace($"start {region.Width}x{region.Height}");

            // Delay returns false for either cancel or finish; only cancellation aborts here, so a
            // finish still captures the first frame.
            if (!await Delay(StartDelayMs, finishRequested, cancel).ConfigureAwait(false)
                && cancel.IsCancellationRequested) return null;

            var prev = await CapturePair(region, finishRequested, cancel).ConfigureAwait(false);
            if (prev is null || !Usable(prev)) return null;
            // The 0 placeholder keeps advances index-aligned with frames; Stitch never reads
            // advances[0].
            frames.Add(prev); advances.Add(0);

            int still = 0, height = prev.Height, step = 0;
            // When TryCreate yields null, every position read is null and only image matching
            // decides the advance.
            var scroll = UiScroll.Driver.TryCreate(cx, cy);

            double? ReadPosition()
            {
                if (scroll == null) return null;
                double percent = scroll.VerticalPercent;
                // A NaN or negative percentage is treated as an unknown position.
                return double.IsNaN(percent) || percent < 0 ? null : percent;
            }

            double? pos = ReadPosition();
            // Becomes true once the position has been seen rising. Until then, an unchanged
            // position is not trusted to mean the end was reached.
            bool posLive = false;
            // The current notch shrinks on overshoot, for example -120 to -60 to -30. At -30 the
            // undo path below no longer applies.
            int wheel = WheelDelta;
            Trace($"scroll-pos {(pos is double p ? p.ToString("0.00") : "none")}");

            while (frames.Count < MaxFrames && height < MaxTotalHeight && step < MaxSteps)
            {
                if (cancel.IsCancellationRequested || !Usable(prev)) break;
                // While finishing, no wheel is sent, the settle is only 80 ms, and the capture
                // waits ignore the finish callback so they complete.
                bool finishing = finishRequested?.Invoke() == true;
                double? posBefore = pos;

                if (!finishing)
                {
                    WheelAt(cx, cy, wheel);
                    CaptureUiGuard.FlushComposition();
                }
                if (!await Delay(finishing ? 80 : SettleMs,
                    finishing ? null : finishRequested, cancel).ConfigureAwait(false))
                {
                    if (cancel.IsCancellationRequested) break;
                    finishing = true;
                    await Delay(80, null, cancel).ConfigureAwait(false);
                }

                // Polls the callback again after the settle, so a request made during the wait
                // switches this pass to finishing.
                finishing = finishing || (!finishing && finishRequested?.Invoke() == true);
                var cur = await CapturePair(region, finishing ? null : finishRequested, cancel).ConfigureAwait(false);
                // CapturePair returns null only on cancellation, so continue reaches the
                // cancellation break at the top of the loop.
                if (cur is null)
                {
                    if (finishing) break;
                    continue;
                }

                pos = ReadPosition();
                // Known only when not finishing and both the old and new positions are readable. A
                // rise of more than 0.001 counts as a scroll.
                bool know = !finishing && posBefore is double b0 && pos is double a0;
                bool scrolled = know && pos!.Value > posBefore!.Value + 0.001;
                // The position may not have moved yet, so the code waits 200 ms more and reads it
                // again before judging.
                if (know && !scrolled)
                {
                    if (!await Delay(StartDelayMs, finishRequested, cancel).ConfigureAwait(false))
                    {
                        if (cancel.IsCancellationRequested) break;
                        finishing = true;
                    }
                    else
                    {
                        pos = ReadPosition();
                        scrolled = pos is double a1 && a1 > (posBefore!.Value + 0.001);
                        // After the reread, knowing needs only the new position, because posBefore
                        // was already non-null here.
                        know = pos is not null;
                    }
                }
                if (scrolled) posLive = true;
                // Stuck means the position has moved on earlier steps but not on this one, which
                // is read as the end of the content.
                bool stuck = posLive && know && !scrolled;
                // A stuck position and an unchanged image together end the capture without adding
                // the frame.
                if (stuck && NearlySame(prev, cur))
                {
                    cur.Dispose();
                    Trace($"step{step} noscroll pos={pos:0.00}");
                    break;
                }

                // The image is unchanged but the position is not stuck. If the position rose,
                // rendering is lagging and the counter resets. Otherwise the counter grows and
                // stops the loop at SameToStop; with no position at all, it also stops as soon as
                // finishing.
                if (!stuck && NearlySame(prev, cur))
                {
                    cur.Dispose();
                    if (scrolled)
                    {
                        still = 0;
                        Trace($"step{step} same-wait scrolled pos={pos:0.00}");
                    }
                    else
                    {
                        still++;
                        Trace($"step{step} same={still} scrolled={scrolled}");
                        if (!know && (finishing || still >= SameToStop)) break;
                        if (know && still >= SameToStop) break;
                    }
                    step++;
                    continue;
                }

                // The image changed. If no advance can be measured, a non-finishing pass waits,
                // recaptures and measures once more; a finishing pass drops the frame and stops.
                if (!ResolveAdvance(prev!, cur, scroll, posBefore, pos, out int adv))
                {
                    if (!finishing)
                    {
                        cur.Dispose();
                        if (!await Delay(StartDelayMs, finishRequested, cancel).ConfigureAwait(false))
                        {
                            if (cancel.IsCancellationRequested) break;
                            finishing = true;
                        }
                        cur = await CapturePair(region, finishing ? null : finishRequested, cancel)
                            .ConfigureAwait(false);
                        if (cur is null) break;
                        // The recapture matches prev, so the content did not really move. If the
                        // position is also stuck, this is the end.
                        if (NearlySame(prev, cur))
                        {
                            cur.Dispose();
                            if (stuck) { Trace($"step{step} noscroll pos={pos:0.00}"); break; }
                            still++;
                            Trace($"step{step} remeasure-same={still}");
                            if (finishing || still >= SameToStop) break;
                            step++;
                            continue;
                        }
                        // On success the code falls through to the shared accept path below, with
                        // adv set.
                        if (ResolveAdvance(prev!, cur, scroll, posBefore, pos, out adv))
                        {
                            /* fall through into normal accept path */
                        }
                        else
                        {
                            // Remeasured too but still nothing: the wheel notch was likely too far.
                            // Send the notch back and capture again. If the page is back where it was,
                            // halve the notch; if the frame joins with a known advance, accept it and
                            // halve the notch as well.
                            cur.Dispose();
                            // Undo is tried only while the notch is larger than 30 in size, so
                            // halving stops after two overshoots from -120.
                            if (Math.Abs(wheel) > 30)
                            {
                                SKBitmap? back = null;
                                bool held = false;
                                // Up to four reverse notches are tried, because one reverse notch
                                // may not fully undo an overshoot. Like finishing's settle, these
                                // waits ignore finishRequested, so each notch settles before its shot.
                                for (int backTry = 0; backTry < 4 && !held; backTry++)
                                {
                                    // The opposite delta scrolls back up by the same amount.
                                    WheelAt(cx, cy, -wheel);
                                    if (!await Delay(SettleMs, null, cancel)
                                        .ConfigureAwait(false) && cancel.IsCancellationRequested)
                                        break;
                                    back?.Dispose();
                                    back = await CapturePair(region, null, cancel)
                                        .ConfigureAwait(false);
                                    if (back is null) break;
                                    // The page is back at prev, so the notch simply overshot. The
                                    // shot is dropped and the notch halved.
                                    if (NearlySame(prev, back))
                                    {
                                        back.Dispose(); back = null;
                                        wheel /= 2;
                                        Trace($"step{step} undo shrink wheel={wheel}");
                                        held = true;
                                        break;
                                    }
                                    // The reverse notch landed at a measurable offset from prev,
                                    // so that shot becomes the next frame.
                                    if (ResolveAdvance(prev!, back, scroll, posBefore, pos, out adv))
                                    {
                                        still = 0;
                                        frames.Add(back);
                                        advances.Add(adv);
                                        height += adv;
                                        prev = back; back = null;
                                        wheel /= 2;
                                        Trace($"step{step} undo-join adv={adv} wheel={wheel} frames={frames.Count}");
                                        held = true;
                                        break;
                                    }
                                }
                                // Only a handled undo goes on to the next step; otherwise the
                                // capture ends after logging the failure.
                                if (held) { step++; continue; }
                                back?.Dispose();
                            }
                            Trace($"step{step} measure-fail stop frames={frames.Count} pos={posBefore?.ToString("0.00") ?? "none"}->{pos?.ToString("0.00") ?? "none"}");
                            break;
                        }
                    }
                    else
                    {
                        // While finishing there is no retry: the unmeasurable last frame is
                        // discarded.
                        cur.Dispose();
                        break;
                    }
                }

                still = 0;
                // frames and advances grow together, so advances[i] is always the shift from frame
                // i-1 to frame i.
                frames.Add(cur); advances.Add(adv); height += adv;
                prev = cur;
                Trace($"step{step} add adv={adv} frames={frames.Count} pos={pos?.ToString("0.00") ?? "none"}");
                step++;

                // A finishing or stuck pass has just taken its final frame.
                if (finishing || stuck) break;
            }
            Trace($"done frames={frames.Count} height={height}");

            // Cancellation returns null even when frames exist; the finally block disposes them.
            if (cancel.IsCancellationRequested) return null;
            if (frames.Count == 0) return null;
            try { onComposing?.Invoke(); } catch { }

            // A single frame is returned as it is and removed from the list so the finally block
            // does not dispose it. With more frames, Stitch draws into a new bitmap and all frames
            // are disposed.
            var body = frames.Count == 1 ? frames[0] : Stitch(frames, advances, MaxTotalHeight);
            if (frames.Count == 1) frames.Clear();
            return AppendVisibleBelow(body, region);
        }
        finally
        {
            foreach (var b in frames) b.Dispose();
            frames.Clear();
            NativeMethods.SetCursorPos(savedCursor.X, savedCursor.Y);
        }
    }

    /// <summary>
    /// Adds the part of the window's client area that lies below the region, seen at the final
    /// scroll position, to the bottom of the image. On success body is disposed and a new bitmap
    /// returned; on any failed check body comes back unchanged.
    /// </summary>
    private static SKBitmap AppendVisibleBelow(SKBitmap body, NativeMethods.RECT region)
    {
        if (!Usable(body)) return body;

        int px = region.Left + (region.Width / 2);
        // Taking the minimum with Bottom-1 keeps the probe point inside the region.
        int py = Math.Min(region.Bottom - 1, region.Top + (region.Height / 2));
        nint pointHdl = NativeMethods.WindowFromPoint(new NativeMethods.POINT { X = px, Y = py });
        if (pointHdl == nint.Zero) return body;

        nint root = NativeMethods.GetAncestor(pointHdl, NativeMethods.GA_ROOT);
        if (root == nint.Zero) root = pointHdl;
        if (!GetClientRect(root, out var client) || client.Width < 8 || client.Height < 8) return body;
        var origin = new NativeMethods.POINT { X = 0, Y = 0 };
        if (!ClientToScreen(root, ref origin)) return body;

        int clientBottom = origin.Y + client.Height;
        // Example: client bottom 1000 and region bottom 900 give 100 px to reveal, capped at the
        // region's height.
        int reveal = clientBottom - region.Bottom;
        if (reveal < 8) return body;
        reveal = Math.Min(reveal, region.Height);
        if (body.Height < 24) return body;

        const int overlap = 24;
        // The strip starts 24 px above the region's bottom, so its first 24 rows should repeat
        // body's last 24 rows.
        var tail = Shot(new NativeMethods.RECT
        {
            Left = region.Left,
            Top = region.Bottom - overlap,
            Right = region.Left + region.Width,
            Bottom = region.Bottom + reveal,
        });
        // The strip is used only if it has body's width, extends past the overlap, and its overlap
        // rows match body's tail.
        if (!Usable(tail) || tail.Width != body.Width || tail.Height <= overlap
            || !Continues(body, tail, overlap))
        {
            tail?.Dispose();
            return body;
        }

        int extra = tail.Height - overlap;
        // Clipped to MaxTotalHeight, so fit can be 0 when body is already at the cap, and then
        // nothing is drawn.
        var joined = new SKBitmap(body.Width, Math.Min(body.Height + extra, MaxTotalHeight),
            SKColorType.Bgra8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(joined))
        {
            canvas.DrawBitmap(body, 0, 0);
            int fit = Math.Min(extra, joined.Height - body.Height);
            if (fit > 0)
                canvas.DrawBitmap(tail,
                    SKRect.Create(0, overlap, body.Width, fit),
                    SKRect.Create(0, body.Height, body.Width, fit));
            canvas.Flush();
        }
        Trace($"tail +{reveal}");
        body.Dispose();
        tail.Dispose();
        return joined;
    }

    /// <summary>
    /// Compares body's last overlap rows with tail's first rows on every second row and column. It
    /// needs at least 12 samples and a mean gray difference of at most 12. Example: width 100 and
    /// overlap 24 give 12 rows × 50 columns = 600 samples.
    /// </summary>
    private static bool Continues(SKBitmap body, SKBitmap tail, int overlap)
    {
        byte[] a = Gray(body), b = Gray(tail);
        int w = body.Width;
        // Gray returns an empty array for an unusable bitmap, so this length check guards the
        // indexing below.
        if (a.Length < w * body.Height || b.Length < w * overlap) return false;
        long sad = 0;
        int n = 0;
        int start = body.Height - overlap;
        for (int y = 0; y < overlap; y += 2)
        {
            int ai = (start + y) * w;
            int bi = y * w;
            for (int x = 0; x < w; x += 2)
            {
                sad += Math.Abs(a[ai + x] - b[bi + x]);
                n++;
            }
        }
        return n >= 12 && sad / (double)n <= 12.0;
    }

    private static SKBitmap Shot(NativeMethods.RECT region) =>
        ScreenCapture.CaptureRect(region.Left, region.Top, region.Width, region.Height, false);

    /// <summary>
    /// Shoots, waits 60 ms and shoots again. If the two match, the content has settled and the
    /// second shot is returned. Otherwise it waits 150 ms and returns a third shot without
    /// comparing. A finish during a wait returns the latest shot, and cancellation disposes it and
    /// returns null. The caller owns the result.
    /// </summary>
    private static async Task<SKBitmap?> CapturePair(NativeMethods.RECT region, Func<bool>? finish, CancellationToken cancel)
    {
        // Each shot is preceded by a flush, so the capture follows any pending composition.
        CaptureUiGuard.FlushComposition();
        var a = Shot(region);
        if (!await Delay(60, finish, cancel).ConfigureAwait(false))
        {
            if (cancel.IsCancellationRequested) { a.Dispose(); return null; }
            return a;
        }
        CaptureUiGuard.FlushComposition();
        var b = Shot(region);
        if (NearlySame(a, b)) { a.Dispose(); return b; }
        a.Dispose();
        if (!await Delay(150, finish, cancel).ConfigureAwait(false))
        {
            if (cancel.IsCancellationRequested) { b.Dispose(); return null; }
            return b;
        }
        CaptureUiGuard.FlushComposition();
        var c = Shot(region);
        b.Dispose();
        return c;
    }

    /// <summary>
    /// Brings the top-level window that owns the point, or the window itself if there is no root,
    /// to the foreground before scrolling starts.
    /// </summary>
    private static void FocusTarget(int x, int y)
    {
        var point = new NativeMethods.POINT { X = x, Y = y };
        var target = NativeMethods.WindowFromPoint(point);
        if (target == nint.Zero) return;
        var root = NativeMethods.GetAncestor(target, NativeMethods.GA_ROOT);
        SetForegroundWindow(root != nint.Zero ? root : target);
    }

    /// <summary>
    /// Parks the pointer at the point, sends one wheel delta and restores the pointer. SendInput is
    /// used when the target's top-level window is in the foreground. Otherwise the message is
    /// posted straight to the window under the point, and SendInput is the fallback when no window
    /// is found there.
    /// </summary>
    private static void WheelAt(int x, int y, int delta)
    {
        NativeMethods.GetCursorPos(out var saved);
        NativeMethods.SetCursorPos(x, y);
        var pointTarget = NativeMethods.WindowFromPoint(new NativeMethods.POINT { X = x, Y = y });
        var fg = NativeMethods.GetForegroundWindow();
        nint fgRoot = fg == nint.Zero ? nint.Zero : NativeMethods.GetAncestor(fg, NativeMethods.GA_ROOT);
        nint targetRoot = pointTarget == nint.Zero ? nint.Zero : NativeMethods.GetAncestor(pointTarget, NativeMethods.GA_ROOT);

        if (targetRoot != nint.Zero && targetRoot == fgRoot)
            SendWheel(delta);
        else if (pointTarget != nint.Zero)
        {
            // The delta goes in the high word of wParam, with the low key-state word zeroed.
            // lParam packs screen x in the low word and y in the high word.
            nint wParam = (delta << 16) & -65536;
            nint lParam = (y << 16) | (x & 0xFFFF);
            NativeMethods.PostMessage(pointTarget, WmMouseWheel, wParam, lParam);
        }
        else
            SendWheel(delta);

        NativeMethods.SetCursorPos(saved.X, saved.Y);
    }

    private static void SendWheel(int delta)
    {
        // Type 0 is mouse input, and flag 0x0800 marks a wheel movement whose signed delta travels
        // in mouseData as its two's-complement uint.
        var input = new INPUT { type = 0, U = new INPUTUNION() };
        input.U.mi.mouseData = (uint)delta;
        input.U.mi.dwFlags = 0x0800;
        SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
    }

    /// <summary>
    /// Any exception while inspecting the bitmap, such as after disposal, counts as unusable.
    /// </summary>
    private static bool Usable(SKBitmap? bmp)
    {
        try { return bmp is not null && !bmp.IsEmpty && bmp.Handle != nint.Zero; }
        catch { return false; }
    }

    private static void Trace(string line)
    {
        if (!LogHere) return;
        try
        {
            File.AppendAllText(LogPath,
                $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch { /* diagnostics must never break a capture */ }
    }

    // Resolve how far the content advanced. The frame match leads and is loosened only when the
    // scroll position is unknown; the scroll driver's pixel delta is the fallback.
    private static bool ResolveAdvance(SKBitmap prev, SKBitmap cur, UiScroll.Driver? scroll,
        double? before, double? after, out int advance)
    {
        bool known = before.HasValue && after.HasValue;

        if (TryAdvance(prev, cur, allowLoose: !known, out advance)) return true;
        if (scroll?.PixelDelta(before ?? double.NaN, after ?? double.NaN, prev.Height) is int px
            && px >= 1)
        {
            advance = Math.Min(px, Math.Max(1, prev.Height - 1));
            Trace($"scroll-px={advance}");
            return true;
        }
        advance = 0;
        return false;
    }

    /// <summary>
    /// Finds dy such that prev's rows from dy downward match cur's rows from 0, meaning the content
    /// moved up by dy pixels. Every even dy from 8 to h-48 is scored. Scores within 0.5 count as
    /// ties and favour the smaller dy. The best score from a dy more than 32 px away from the
    /// winner is kept as the runner-up. A ±3 px refine then follows. The result is accepted at a
    /// MAD of 48 or less, or up to 96 under the loose rule.
    /// </summary>
    private static bool TryAdvance(SKBitmap prev, SKBitmap cur, bool allowLoose, out int advance)
    {
        advance = 0;
        if (!Usable(prev) || !Usable(cur)) return false;
        if (prev.Width != cur.Width || prev.Height != cur.Height) return false;

        int w = prev.Width, h = prev.Height;
        if (w < 40 || h < 80) return false;

        // Example: width 1200 gives a 100 px margin on each side and 1000 usable columns.
        int marginX = Math.Max(8, w / 12);
        int usable = w - (marginX * 2);
        if (usable < 24) return false;

        // Matches InkMad's 48-row overlap minimum, so larger shifts could never be measured.
        int maxAdv = h - 48;
        if (maxAdv < MinAdvancePx) return false;

        byte[] ga = Gray(prev), gb = Gray(cur);
        byte[] inkA = InkFromGray(ga), inkB = InkFromGray(gb);

        int best = -1;
        double bestMad = double.MaxValue;
        int second = -1;
        double secondMad = double.MaxValue;

        // Coarse scan 2px stride (stable + faster); refine ±3px around winner.
        for (int dy = MinAdvancePx; dy <= maxAdv; dy += 2)
        {
            if (!InkMad(ga, gb, inkA, inkB, w, h, dy, marginX, usable, out double mad)) continue;
            if (mad < bestMad - 0.5 || (Math.Abs(mad - bestMad) <= 0.5 && (best < 0 || dy < best)))
            {
                // A displaced winner that lies far from the new one becomes the runner-up, so a
                // distinct second minimum is remembered.
                if (best >= 0 && Math.Abs(dy - best) > 32)
                {
                    second = best;
                    secondMad = bestMad;
                }
                bestMad = mad;
                best = dy;
            }
            else if (best >= 0 && Math.Abs(dy - best) > 32 && mad < secondMad)
            {
                secondMad = mad;
                second = dy;
            }
        }
        if (best < 0) return false;

        int fineLo = Math.Max(MinAdvancePx, best - 3);
        int fineHi = Math.Min(maxAdv, best + 3);
        for (int dy = fineLo; dy <= fineHi; dy++)
        {
            if (!InkMad(ga, gb, inkA, inkB, w, h, dy, marginX, usable, out double mad)) continue;
            if (mad < bestMad - 0.5 || (Math.Abs(mad - bestMad) <= 0.5 && dy < best))
            { bestMad = mad; best = dy; }
        }

        // Scores the shifts 16 and 24 px either side of the winner, which shows how sharp its
        // minimum is.
        double bestShoulder = ShoulderMad(ga, gb, inkA, inkB, w, h, best, maxAdv, marginX, usable);
        // Loose acceptance needs a far runner-up at least 20 worse and neighbours at least 8
        // worse. Example: best 70, second 95 and shoulder 80 pass, since 70 is at most 96.
        bool shoulderLoose = allowLoose && second >= 0
            && secondMad >= bestMad + 20 && bestShoulder >= bestMad + 8;

        if (bestMad > 48 && !(shoulderLoose && bestMad <= 96))
        {
            Trace($"no-adv dy={best} mad={bestMad:0.0} second={(second < 0 ? "none" : second + ":" + secondMad.ToString("0.0"))}");
            return false;
        }

        advance = best;
        Trace($"adv={advance} mad={bestMad:0.0}");
        return true;
    }

    /// <summary>
    /// Returns the lowest score among the measurable shifted candidates, or 0 if there are none.
    /// Because 0 can never reach bestMad + 8, that case blocks the loose rule.
    /// </summary>
    private static double ShoulderMad(byte[] ga, byte[] gb, byte[] inkA, byte[] inkB,
        int w, int h, int bestDy, int maxAdv, int marginX, int usable)
    {
        double shoulder = 0;
        bool any = false;
        int[] shifts = { -24, -16, 16, 24 };
        foreach (int s in shifts)
        {
            int alt = bestDy + s;
            if (alt < MinAdvancePx || alt > maxAdv) continue;
            if (!InkMad(ga, gb, inkA, inkB, w, h, alt, marginX, usable, out double mad)) continue;
            if (!any || mad < shoulder)
            {
                shoulder = mad;
                any = true;
            }
        }
        return any ? shoulder : 0;
    }

    /// <summary>
    /// Compares row dy+y of prev with row y of cur, across every row of the overlap and every
    /// second column inside the margins. It averages absolute gray differences only where either
    /// mask marks ink.
    /// </summary>
    private static bool InkMad(byte[] prevG, byte[] curG, byte[] prevInk, byte[] curInk,
        int w, int h, int dy, int marginX, int usable, out double mad)
    {
        mad = double.MaxValue;
        int overlapH = h - dy;
        // Require enough overlap for a stable measurement.
        if (overlapH < 48) return false;

        long sum = 0;
        int n = 0, inkA = 0, inkB = 0;
        for (int y = 0; y < overlapH; y++)
        {
            int ai = (dy + y) * w + marginX;
            int bi = y * w + marginX;
            // Only pixels inked in either frame count.
            for (int x = 0; x < usable; x += 2)
            {
                byte ia = prevInk[ai + x], ib = curInk[bi + x];
                if (ia == 0 && ib == 0) continue;
                if (ia != 0) inkA++;
                if (ib != 0) inkB++;
                sum += Math.Abs(prevG[ai + x] - curG[bi + x]);
                n++;
            }
        }

        // Require enough masked evidence; capture-only noise yields n==0 or few inks.
        if (n < 24 || inkA < 12 || inkB < 12) return false;

        mad = sum / (double)n;
        return true;
    }

    /// <summary>
    /// Compares ink masks rather than gray values, sampling every second row and column between
    /// equal left and right margins.
    /// </summary>
    private static bool NearlySame(SKBitmap a, SKBitmap b)
    {
        if (!Usable(a) || !Usable(b)) return false;
        if (a.Width != b.Width || a.Height != b.Height) return false;
        byte[] ga = Ink(a), gb = Ink(b);
        int w = a.Width, h = a.Height;
        int diff = 0, n = 0, foreignUi = 0;
        int marginX = Math.Max(4, w / 24);
        int scanW = w - marginX;
        // The bottom band is at least 36 rows, or an eighth of the height.
        int bottomRows = Math.Max(36, h / 8);
        for (int y = 0; y < h; y += 2)
        {
            int rs = y * w;
            bool bottomRow = y >= h - bottomRows;
            for (int x = marginX; x < scanW; x += 2)
            {
                n++;
                byte av = ga[rs + x], bv = gb[rs + x];
                if (av != bv) diff++;
                if (bottomRow && av == 0 && bv != 0) foreignUi++;
            }
        }
        // 80 or more samples in the bottom band that are blank in a but inked in b mark the frames
        // as different, whatever the overall ratio.
        if (foreignUi >= 80) return false;
        // The frames count as the same when fewer than 3% of the sampled ink flags differ.
        // Example: 10,000 samples allow up to 299 differences.
        return n > 0 && diff * 100 < n * 3;
    }

    private static byte[] Ink(SKBitmap bmp)
    {
        return InkFromGray(Gray(bmp));
    }

    /// <summary>
    /// Estimates the background from every fourth gray byte. On a light average (128 or more), ink
    /// is any pixel more than 10 darker than the average; on a dark average, any pixel more than 10
    /// lighter. Example: with an average of 200, 189 is ink and 190 is not. Empty input gives an
    /// empty mask.
    /// </summary>
    private static byte[] InkFromGray(byte[] g)
    {
        int len = g.Length;
        long sum = 0;
        for (int i = 0; i < len; i += 4) sum += g[i];
        int avg = (int)(sum / Math.Max(1, len / 4));
        var ink = new byte[len];
        if (avg >= 128)
        {
            for (int i = 0; i < len; i++) ink[i] = g[i] < avg - 10 ? (byte)1 : (byte)0;
        }
        else
        {
            for (int i = 0; i < len; i++) ink[i] = g[i] > avg + 10 ? (byte)1 : (byte)0;
        }
        return ink;
    }

    /// <summary>
    /// Expects 4 bytes per pixel and averages the first three channels, which makes channel order
    /// irrelevant. It returns an empty array for an unusable bitmap, and an all-zero one when the
    /// pixels cannot be peeked.
    /// </summary>
    private static byte[] Gray(SKBitmap bmp)
    {
        if (!Usable(bmp)) return Array.Empty<byte>();
        var gray = new byte[bmp.Width * bmp.Height];
        using var pm = bmp.PeekPixels();
        if (pm is null) return gray;

        int rowBytes = pm.RowBytes;
        // The copy takes whole rows, padding included, so row offsets use RowBytes rather than the
        // width.
        var raw = new byte[rowBytes * bmp.Height];
        Marshal.Copy(pm.GetPixels(), raw, 0, raw.Length);

        for (int y = 0; y < bmp.Height; y++)
        {
            int row = y * rowBytes;
            int o = y * bmp.Width;
            for (int x = 0; x < bmp.Width; x++)
            {
                int i = row + (x * 4);
                gray[o + x] = (byte)((raw[i] + raw[i + 1] + raw[i + 2]) / 3);
            }
        }
        return gray;
    }

    /// <summary>
    /// The height is the first frame plus every later advance, clipped to maxH. Each middle frame
    /// adds only its bottom adv rows at the current bottom. The last frame is drawn whole,
    /// positioned so its bottom adv rows follow the rows already drawn. Example: 500-row frames
    /// with advances 0, 120, 90 give 710 rows: frame 1 rows 380–499 go to 500–619, and frame 2 is
    /// drawn at 210.
    /// </summary>
    private static SKBitmap Stitch(List<SKBitmap> frames, List<int> advances, int maxH)
    {
        int w = frames[0].Width;
        int h = frames[0].Height;
        for (int i = 1; i < advances.Count; i++) h += advances[i];
        h = Math.Min(h, maxH);

        var result = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using var canvas = new SKCanvas(result);
        // White fills any area that is never drawn over.
        canvas.Clear(SKColors.White);
        canvas.DrawBitmap(frames[0], 0, 0);
        int drawn = frames[0].Height;

        for (int i = 1; i < frames.Count && drawn < h; i++)
        {
            var f = frames[i];
            int adv = Math.Clamp(advances[i], 1, f.Height);
            if (i == frames.Count - 1)
            {
                int srcY = f.Height - adv;
                int dstY = drawn - srcY;
                if (dstY < 0) dstY = 0;
                canvas.DrawBitmap(f, 0, dstY);
                drawn = Math.Min(h, dstY + f.Height);
            }
            else
            {
                int srcY = f.Height - adv;
                int take = Math.Min(adv, h - drawn);
                if (take >= 1)
                {
                    canvas.DrawBitmap(f, SKRect.Create(0, srcY, w, take), SKRect.Create(0, drawn, w, take));
                    drawn += take;
                }
            }
        }
        canvas.Flush();
        return result;
    }

    /// <summary>
    /// Waits in slices of at most 40 ms and checks cancellation and finish before each slice. It
    /// returns true only when the whole time elapsed, so 400 ms takes 10 slices.
    /// </summary>
    private static async Task<bool> Delay(int ms, Func<bool>? finish, CancellationToken cancel)
    {
        int left = ms;
        while (left > 0)
        {
            if (cancel.IsCancellationRequested) return false;
            if (finish?.Invoke() == true) return false;
            int step = Math.Min(40, left);
            try { await Task.Delay(step, cancel).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }
            left -= step;
        }
        return true;
    }

    // SendInput structures
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        /// <summary>
        /// The union is as large as its largest member, so the Marshal.SizeOf&lt;INPUT&gt; passed
        /// as cbSize matches the native layout.
        /// </summary>
        public INPUTUNION U;
    }
    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        /// <summary>
        /// All three members share offset 0; only the mouse member is ever set here.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct HARDWAREINPUT
    {
        public uint uMsg;
        public ushort wParamL, wParamH;
    }
}
