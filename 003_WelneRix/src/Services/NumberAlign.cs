/*
 * Computes snap positions for a dragged rectangle against other rectangles. Snap tests each axis
 * on its own through TryAxis, which picks the closest center, start-edge or end-edge match within
 * the threshold. AlignX or AlignY then moves the rectangle so that part sits on the chosen line
 * without changing its size. NearestGap works on target centers instead: each unblocked pair
 * proposes its midpoint and the points that repeat its spacing outward, and the closest candidate
 * is kept for each direction.
 */
using SkiaSharp;

namespace WelneRix.Services;

// Live alignment for text boxes / stamps while moving: when another object's
// center or edge lines up with the moving object, snap it onto that line and
// report where a guide should be drawn. Pure math, no rendering.
public static class NumberAlign
{
    // Snap-in / snap-out radii in screen DIPs, converted to document
    // units by the canvas. Asymmetric so the snap holds once it has
    // engaged instead of flickering at the edge of the band.
    public const float EnterDip = 8f;
    public const float ExitDip = 12f;

    // Shift-drag gap hints, in screen DIPs.
    public const float GapHintDip = 24f;
    public const float GapHintExitDip = 28f;

    // Pairs must be nearly horizontal or nearly vertical, in screen DIPs.
    public const float AxisSlopDip = 2f;

    // Vertical center distance to a flagged target is scaled by this
    // factor, so center alignment with those targets engages from further away.
    public const float TextToCircleCenterYBias = 0.75f;

    /// <summary>
    /// Start is Left or Top and End is Right or Bottom of the moving rect; Center is also the value
    /// reported when nothing matched.
    /// </summary>
    private enum AxisEdge { Start, Center, End }

    // hasX/hasY report a snap on that axis; guideX/guideY are the lines
    // the moving object was snapped onto.
    public static SKRect Snap(
        SKRect moving,
        IReadOnlyList<SKRect> targets,
        float threshX,
        float threshY,
        out bool hasX,
        out float guideX,
        out bool hasY,
        out float guideY,
        IReadOnlyList<bool>? verticalCenterBiasOnTarget = null)
    {
        // Outputs are reset first, so a call with no targets, or an axis with a zero or negative
        // threshold, reports no snap and a guide of 0.
        hasX = hasY = false;
        guideX = guideY = 0f;
        if (targets.Count == 0) return moving;

        var snapped = moving;

        // Both axes are judged from the original rect. AlignX only moves Left and Right, so the
        // vertical test sees the same Top and Bottom either way. Only the vertical test receives
        // the center bias flags.
        if (threshX > 0f
            && TryAxis(moving.Left, moving.Right, targets, horizontal: true, threshX,
                out var gx, out var edgeX))
        {
            snapped = AlignX(snapped, gx, edgeX);
            hasX = true;
            guideX = gx;
        }

        if (threshY > 0f
            && TryAxis(moving.Top, moving.Bottom, targets, horizontal: false, threshY,
                out var gy, out var edgeY, verticalCenterBiasOnTarget))
        {
            snapped = AlignY(snapped, gy, edgeY);
            hasY = true;
            guideY = gy;
        }

        return snapped;
    }

    // Finds the nearest point that halves or repeats the spacing between
    // two other targets whose connecting segment is clear, split into
    // horizontal, vertical and diagonal hints. Needs at least two targets.
    public static void NearestGap(
        IReadOnlyList<SKRect> targets,
        SKPoint desired,
        float thresh,
        out bool hasX,
        out float x,
        out float distX,
        out bool hasY,
        out float y,
        out float distY,
        out bool hasDiag,
        out SKPoint diag,
        out float distDiag)
    {
        // Best distances start at infinity, so the first candidate within thresh always wins. They
        // are copied out unchanged, so a direction with no hit reports infinity.
        bool foundX = false, foundY = false, foundDiag = false;
        float bestX = 0f, bestY = 0f;
        SKPoint bestDiag = desired;
        float bestDistX = float.PositiveInfinity;
        float bestDistY = float.PositiveInfinity;
        float bestDistDiag = float.PositiveInfinity;

        void ConsiderX(float at)
        {
            float dX = MathF.Abs(at - desired.X);
            // The test is strict, so in this helper and its two siblings a later candidate at an
            // equal distance replaces the earlier one.
            if (dX > thresh || dX > bestDistX)
                return;
            foundX = true;
            bestDistX = dX;
            bestX = at;
        }

        void ConsiderY(float at)
        {
            float dY = MathF.Abs(at - desired.Y);
            if (dY > thresh || dY > bestDistY)
                return;
            foundY = true;
            bestDistY = dY;
            bestY = at;
        }

        void ConsiderDiag(float cx, float cy)
        {
            float offX = cx - desired.X;
            float offY = cy - desired.Y;
            float dist = MathF.Sqrt(offX * offX + offY * offY);
            if (dist > thresh || dist > bestDistDiag)
                return;
            foundDiag = true;
            bestDistDiag = dist;
            bestDiag = new SKPoint(cx, cy);
        }

        hasX = hasY = hasDiag = false;
        x = y = 0f;
        diag = desired;
        distX = distY = distDiag = float.PositiveInfinity;

        if (targets.Count < 2 || thresh <= 0f)
            return;

        var centers = new SKPoint[targets.Count];
        for (int i = 0; i < targets.Count; i++)
            centers[i] = Mid(targets[i]);

        for (int i = 0; i < centers.Length; i++)
        {
            for (int j = i + 1; j < centers.Length; j++)
            {
                var a = centers[i];
                var b = centers[j];
                float vx = b.X - a.X;
                float vy = b.Y - a.Y;
                // Centers under 0.5 units apart give no spacing to copy.
                if (vx * vx + vy * vy < 0.25f)
                    continue;
                // The tilt allowed for a level or upright pair grows with the threshold: thresh 24
                // allows 2 units.
                float slop = thresh / 12f;
                if (BlocksSegment(centers, i, j, thresh))
                    continue;

                // Example: centers at x=100 and x=200 on one row, desired.X=290, thresh 24. The
                // candidates are 150, 0 and 300, and only 300 is within reach, so x=300 and
                // distX=10. A level pair proposes X only, which leaves Y free.
                if (MostlyHorizontal(vx, vy, slop))
                {
                    ConsiderX((a.X + b.X) * 0.5f);
                    ConsiderX(a.X - vx);
                    ConsiderX(b.X + vx);
                    continue;
                }

                if (MostlyVertical(vx, vy, slop))
                {
                    ConsiderY((a.Y + b.Y) * 0.5f);
                    ConsiderY(a.Y - vy);
                    ConsiderY(b.Y + vy);
                    continue;
                }

                // Pairs that are neither level nor upright propose full points, scored by
                // straight-line distance to desired.
                ConsiderDiag((a.X + b.X) * 0.5f, (a.Y + b.Y) * 0.5f);
                ConsiderDiag(a.X - vx, a.Y - vy);
                ConsiderDiag(b.X + vx, b.Y + vy);
            }
        }

        hasX = foundX;
        hasY = foundY;
        hasDiag = foundDiag;
        x = bestX;
        y = bestY;
        diag = bestDiag;
        distX = bestDistX;
        distY = bestDistY;
        distDiag = bestDistDiag;
    }

    /// <summary>
    /// At least one unit of run is required, so centers that nearly coincide never count as level.
    /// </summary>
    private static bool MostlyHorizontal(float vx, float vy, float slop)
        => MathF.Abs(vx) >= 1f && MathF.Abs(vy) <= slop;

    private static bool MostlyVertical(float vx, float vy, float slop)
        => MathF.Abs(vy) >= 1f && MathF.Abs(vx) <= slop;

    /// <summary>
    /// Only other centers whose projection falls strictly between 8% and 92% of the way along a–b
    /// count, and such a center blocks when its perpendicular distance is at most perpLimit.
    /// Example: a=(0,0), b=(100,0), limit 24. The point (50,10) has t=0.5 and distance 10, so it
    /// blocks; (5,0) has t=0.05 and is ignored.
    /// </summary>
    private static bool BlocksSegment(
        SKPoint[] centers,
        int i,
        int j,
        float perpLimit)
    {
        var a = centers[i];
        var b = centers[j];
        float vx = b.X - a.X;
        float vy = b.Y - a.Y;
        float lenSq = vx * vx + vy * vy;
        if (lenSq < 0.25f)
            return false;

        float perpSq = perpLimit * perpLimit;
        for (int k = 0; k < centers.Length; k++)
        {
            if (k == i || k == j)
                continue;
            var point = centers[k];
            float t = ((point.X - a.X) * vx + (point.Y - a.Y) * vy) / lenSq;
            if (t <= 0.08f || t >= 0.92f)
                continue;
            float dx = point.X - (a.X + t * vx);
            float dy = point.Y - (a.Y + t * vy);
            if (dx * dx + dy * dy <= perpSq)
                return true;
        }
        return false;
    }

    private static SKPoint Mid(SKRect r)
        => new((r.Left + r.Right) * 0.5f, (r.Top + r.Bottom) * 0.5f);

    /// <summary>
    /// Each target offers its center against the moving center at priority 2, and its start and end
    /// edges against the moving start and end at priority 1. A match closer by more than 0.001
    /// wins. Within that margin only a higher priority replaces the best, so a center beats an edge
    /// on a near tie, and among equal priorities the earliest target keeps the snap.
    /// </summary>
    private static bool TryAxis(
        float start,
        float end,
        IReadOnlyList<SKRect> targets,
        bool horizontal,
        float thresh,
        out float guide,
        out AxisEdge edge,
        IReadOnlyList<bool>? verticalCenterBiasOnTarget = null)
    {
        guide = 0f;
        edge = AxisEdge.Center;
        bool found = false;
        float best = 0f;
        int bestPri = 0;
        float chosenAt = 0f;
        AxisEdge chosenEdge = AxisEdge.Center;

        // Applies only to center matches on the vertical axis; targets past the end of the flag
        // list are unscaled. Example: a center offset of 10 on a flagged target counts as 7.5,
        // which passes a threshold of 8.
        float CenterDistanceScale(int targetIndex, AxisEdge which)
        {
            if (horizontal || which != AxisEdge.Center)
                return 1f;
            if (verticalCenterBiasOnTarget == null || targetIndex >= verticalCenterBiasOnTarget.Count)
                return 1f;
            return verticalCenterBiasOnTarget[targetIndex] ? TextToCircleCenterYBias : 1f;
        }

        void Consider(float delta, float at, AxisEdge which, int pri, float distanceScale)
        {
            float d = MathF.Abs(delta) * distanceScale;
            if (d > thresh) return;
            if (found)
            {
                if (d > best - 1e-3f)
                {
                    if (!(d <= best + 1e-3f && pri > bestPri))
                        return;
                }
            }

            found = true;
            best = d;
            bestPri = pri;
            chosenAt = at;
            chosenEdge = which;
        }

        float movingAt = (start + end) * 0.5f;
        for (int index = 0; index < targets.Count; index++)
        {
            var t = targets[index];
            float lo, hi, at;
            if (horizontal)
            {
                lo = t.Left;
                hi = t.Right;
                at = (lo + hi) * 0.5f;
            }
            else
            {
                lo = t.Top;
                hi = t.Bottom;
                at = (lo + hi) * 0.5f;
            }

            // Example: moving 100 to 140 (center 120) against a target from 103 to 163 (center
            // 133), thresh 8. The center delta of 13 and end delta of 23 fail, but the start delta
            // of 3 passes, so the guide is 103 and AlignX gives 103 to 143.
            Consider(at - movingAt, at, AxisEdge.Center, 2, CenterDistanceScale(index, AxisEdge.Center));
            Consider(lo - start, lo, AxisEdge.Start, 1, 1f);
            Consider(hi - end, hi, AxisEdge.End, 1, 1f);
        }

        if (!found)
            return false;
        guide = chosenAt;
        edge = chosenEdge;
        return true;
    }

    // edge = which part of the moving rect (start, center, end) lands on
    // `guide` after the snap.
    private static SKRect AlignX(SKRect r, float guide, AxisEdge edge)
    {
        float w = r.Right - r.Left;
        return edge switch
        {
            AxisEdge.Start => new SKRect(guide, r.Top, guide + w, r.Bottom),
            AxisEdge.End => new SKRect(guide - w, r.Top, guide, r.Bottom),
            _ => new SKRect(guide - w * 0.5f, r.Top, guide + w * 0.5f, r.Bottom),
        };
    }

    private static SKRect AlignY(SKRect r, float guide, AxisEdge edge)
    {
        float h = r.Bottom - r.Top;
        return edge switch
        {
            AxisEdge.Start => new SKRect(r.Left, guide, r.Right, guide + h),
            AxisEdge.End => new SKRect(r.Left, guide - h, r.Right, guide),
            _ => new SKRect(r.Left, guide - h * 0.5f, r.Right, guide + h * 0.5f),
        };
    }
}
