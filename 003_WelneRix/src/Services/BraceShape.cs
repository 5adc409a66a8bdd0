using SkiaSharp;

namespace WelneRix.Services;

/// <summary>
/// Geometry of the brace {} that links two entries. The model is purely
/// geometric: the built shape, the bounding box, drawing the curves and
/// the distance for hit-testing.
/// </summary>
public static class BraceShape
{
   /// <summary>
   /// Kappa is the standard factor for approximating a quarter circle with a cubic Bézier. The
   /// 0.44771522 used for HookC2 is 1 − Kappa.
   /// </summary>
   private const float Kappa = 0.5522848f;

   /// <summary>
   /// true when the link is vertical, that is, the entries are stacked.
   /// A tie (diagonal directions) counts as vertical.
   /// </summary>
   public static bool IsVertical(SKPoint a, SKPoint b)
      => System.Math.Abs(b.Y - a.Y) >= System.Math.Abs(b.X - a.X);

   /// <summary>Extent along the link line — the true "brace height".</summary>
   public static float Span(SKPoint a, SKPoint b)
   {
      // The tie rule must stay the same as in IsVertical and Solve.
      if(!IsVertical(a, b))
         return System.Math.Abs(b.X - a.X);
      return System.Math.Abs(b.Y - a.Y);
   }

   /// <summary>The brace's middle tip, already in the link's orientation.</summary>
   public static SKPoint Tip(SKPoint a, SKPoint b, SKPoint tip) => Solve(a, b, tip).Tip;

   /// <summary>Bounding box of the two ends and the tip, for the hit area and the click hint.</summary>
   public static SKRect Bounds(SKPoint a, SKPoint b, SKPoint tip)
   {
      var g = Solve(a, b, tip);
      var left = System.Math.Min(g.End0.X, System.Math.Min(g.End1.X, g.Tip.X));
      var top = System.Math.Min(g.End0.Y, System.Math.Min(g.End1.Y, g.Tip.Y));
      var right = System.Math.Max(g.End0.X, System.Math.Max(g.End1.X, g.Tip.X));
      var bottom = System.Math.Max(g.End0.Y, System.Math.Max(g.End1.Y, g.Tip.Y));
      return new SKRect(left, top, right, bottom);
   }

   /// <summary>
   /// Draws the whole brace: the stem from the middle to the tip and the body with the
   /// two hooks, both with straight (miter) joins.
   /// </summary>
   public static void Draw(SKCanvas canvas, SKPaint stroke, SKPoint a, SKPoint b, SKPoint tip)
   {
      var g = Solve(a, b, tip);
      using var stem = new SKPath();
      stem.MoveTo(g.Neck);
      stem.LineTo(g.Tip);
      using var branch = new SKPath();
      branch.MoveTo(g.End0);
      branch.LineTo(g.Flat0);
      branch.CubicTo(g.HookC1, g.HookC2, g.Shoulder0);
      branch.LineTo(g.Curve0);
      branch.CubicTo(g.UpC1, g.UpC2, g.Neck);
      branch.CubicTo(g.DownC1, g.DownC2, g.Curve1);
      branch.LineTo(g.Shoulder1);
      branch.CubicTo(g.TailC1, g.TailC2, g.Flat1);
      branch.LineTo(g.End1);
      // The join is restored at the end so it does not leak into whatever is drawn
      // later with the same paint.
      var previousJoin = stroke.StrokeJoin;
      var previousMiter = stroke.StrokeMiter;
      stroke.StrokeJoin = SKStrokeJoin.Miter;
      // A miter limit of 4 keeps the corners where the straight and curved segments meet sharp,
      // without long spikes at narrow angles.
      stroke.StrokeMiter = 4f;
      canvas.DrawPath(stem, stroke);
      canvas.DrawPath(branch, stroke);
      stroke.StrokeJoin = previousJoin;
      stroke.StrokeMiter = previousMiter;
   }

   /// <summary>
   /// Distance from the point to the brace's stroke, sampled along the curves.
   /// </summary>
   public static float Distance(SKPoint p, SKPoint a, SKPoint b, SKPoint tip)
   {
      var g = Solve(a, b, tip);
      // Both buffers hold 12 points. The top chain uses 9 and the bottom chain 8, so adding
      // samples must keep each chain within that capacity.
      Span<SKPoint> top = stackalloc SKPoint[12];
      var k = 0;
      // Top hook, top body and the stem to the tip, in one run.
      top[k++] = g.End0;
      top[k++] = g.Flat0;
      CubicAt(g.Flat0, g.HookC1, g.HookC2, g.Shoulder0, 0.45f, out top[k++]);
      top[k++] = g.Shoulder0;
      top[k++] = g.Curve0;
      // The curves are approximated by a few interior samples. The distance is therefore
      // approximate, which is enough for click testing.
      CubicAt(g.Curve0, g.UpC1, g.UpC2, g.Neck, 0.35f, out top[k++]);
      CubicAt(g.Curve0, g.UpC1, g.UpC2, g.Neck, 0.7f, out top[k++]);
      top[k++] = g.Neck;
      top[k++] = g.Tip;
      // Only the points that were filled are passed. Chain returns float.MaxValue for fewer than
      // two points.
      var d = Chain(p, top[..k]);

      Span<SKPoint> bottom = stackalloc SKPoint[12];
      k = 0;
      // The bottom chain starts at Neck so the two polylines meet with no gap where the stem and
      // the lower body join.
      bottom[k++] = g.Neck;
      CubicAt(g.Neck, g.DownC1, g.DownC2, g.Curve1, 0.3f, out bottom[k++]);
      CubicAt(g.Neck, g.DownC1, g.DownC2, g.Curve1, 0.65f, out bottom[k++]);
      bottom[k++] = g.Curve1;
      bottom[k++] = g.Shoulder1;
      CubicAt(g.Shoulder1, g.TailC1, g.TailC2, g.Flat1, 0.55f, out bottom[k++]);
      bottom[k++] = g.Flat1;
      bottom[k++] = g.End1;
      return System.Math.Min(d, Chain(p, bottom[..k]));
   }

   private static float Chain(SKPoint p, ReadOnlySpan<SKPoint> pts)
   {
      var best = float.MaxValue;
      for(var i = 1; i < pts.Length; i++)
         best = System.Math.Min(best, DistToSegment(p, pts[i - 1], pts[i]));
      return best;
   }

   // Works in canonical coordinates (position along the link and the hook's cross
   // position) and rotates only on output.
   private static Geom Solve(SKPoint a, SKPoint b, SKPoint tip)
   {
      // Ties count as vertical here, matching IsVertical and Span. Otherwise the drawing and the
      // reported span could disagree on diagonals.
      if(IsVertical(a, b))
         return SolveCore(a.X, a.Y, b.Y, tip.X, horizontal: false);
      // For horizontal links the X and Y roles swap: the hook uses Y and the along axis uses X. P
      // swaps them back on output.
      return SolveCore(a.Y, a.X, b.X, tip.Y, horizontal: true);
   }

   private static Geom SolveCore(float hook, float along0, float along1, float tipCross,
      bool horizontal)
   {
      // Builds the canonical point and rotates it on output when the link is horizontal.
      SKPoint P(float along, float cross)
         => horizontal ? new SKPoint(along, cross) : new SKPoint(cross, along);
      // The span is clamped to at least 1 so that coincident inputs still give a brace with
      // nonzero size and proportions.
      var span = System.Math.Max(System.Math.Abs(along1 - along0), 1f);
      var mid = (along0 + along1) * 0.5f;
      // Points the drawing in the direction the link goes.
      var sign = System.MathF.Sign(mid - along0);
      // When both inputs share the same along coordinate, Sign returns 0. Without this default
      // every along offset would collapse onto mid.
      if(sign == 0f) sign = 1;
      var hookLen = System.Math.Abs(tipCross - hook);
      var hookSign = tipCross >= hook ? 1f : -1f;
      // A tip lying on the hook line (less than 1 unit off) gives no usable direction. The hook
      // then always points to the positive side, with a length of 34% of the span limited to
      // 10..80. For example, span 100 gives 34, span 20 gives 10 and span 400 gives 80.
      if(hookLen < 1f)
      {
         hookSign = 1f;
         hookLen = System.Math.Min(System.Math.Max(span * 0.34f, 10f), 80f);
      }
      var up = span * 0.5f;

      var hookDepth = System.Math.Min(hookLen * 0.38f, span * 0.18f);
      var neckDepth = System.Math.Min(hookLen * 0.26f, span * 0.15f);
      var stemBase = hookDepth + neckDepth;
      // Hook and stem together take no more than 74% of the distance to the tip.
      if(stemBase > hookLen * 0.74f && stemBase > 0.01f)
      {
         var scale = hookLen * 0.74f / stemBase;
         hookDepth *= scale;
         neckDepth *= scale;
      }
      // The hook corner takes 68% of hookDepth as its radius, and the rest stays as the straight
      // flat segment before the curve.
      var radius = hookDepth * 0.68f;
      var flat = hookDepth - radius;
      var bodyRadius = System.Math.Min(System.Math.Max(neckDepth * 1.15f, hookDepth * 0.9f), up * 0.42f);
      // The hook curve and the middle curve must fit in half the extent.
      if(radius + bodyRadius > up * 0.9f && radius + bodyRadius > 0.01f)
      {
         // All three lengths are scaled by the same factor so the hook keeps its shape while it
         // shrinks.
         var scale = up * 0.9f / (radius + bodyRadius);
         radius *= scale;
         flat *= scale;
         bodyRadius *= scale;
      }
      // Below 1.2 the hook curve degenerates, so it gets a minimum radius. That minimum is still
      // limited by 30% of the half-span, which protects very short links.
      if(radius < 1.2f)
         radius = System.Math.Min(1.2f, up * 0.3f);

      var shoulderCross = hook + hookSign * (flat + radius);
      var neckCross = shoulderCross + hookSign * neckDepth;
      var tipLine = hook + hookSign * hookLen;
      var flatCross = hook + hookSign * flat;
      var shoulder0Along = along0 + sign * radius;
      var shoulder1Along = along1 - sign * radius;
      var curve0Along = mid - sign * bodyRadius;
      var curve1Along = mid + sign * bodyRadius;

      return new Geom
      {
         End0 = P(along0, hook),
         Flat0 = P(along0, flatCross),
         HookC1 = P(along0, flatCross + hookSign * radius * Kappa),
         HookC2 = P(along0 + sign * radius * 0.44771522f, shoulderCross),
         Shoulder0 = P(shoulder0Along, shoulderCross),
         Curve0 = P(curve0Along, shoulderCross),
         UpC1 = P(curve0Along + sign * bodyRadius * 0.55f, shoulderCross),
         UpC2 = P(mid - sign * bodyRadius * 0.28f, neckCross - hookSign * neckDepth * 0.7f),
         Neck = P(mid, neckCross),
         Tip = P(mid, tipLine),
         DownC1 = P(mid + sign * bodyRadius * 0.28f, neckCross - hookSign * neckDepth * 0.7f),
         DownC2 = P(curve1Along - sign * bodyRadius * 0.55f, shoulderCross),
         Curve1 = P(curve1Along, shoulderCross),
         Shoulder1 = P(shoulder1Along, shoulderCross),
         TailC1 = P(shoulder1Along + sign * radius * Kappa, shoulderCross),
         TailC2 = P(along1, flatCross + hookSign * radius * Kappa),
         Flat1 = P(along1, flatCross),
         End1 = P(along1, hook),
      };
   }

   private static void CubicAt(SKPoint p0, SKPoint p1, SKPoint p2, SKPoint p3, float t, out SKPoint r)
   {
      var s = 1 - t;
      var a = s * s;
      var c = t * t;
      // Bernstein form of the cubic Bézier: (1−t)³P0 + 3(1−t)²tP1 + 3(1−t)t²P2 + t³P3.
      r = new SKPoint(a * s * p0.X + 3 * a * t * p1.X + 3 * s * c * p2.X + c * t * p3.X,
         a * s * p0.Y + 3 * a * t * p1.Y + 3 * s * c * p2.Y + c * t * p3.Y);
   }

   private static float DistToSegment(SKPoint p, SKPoint a, SKPoint b)
   {
      var dx = b.X - a.X;
      var dy = b.Y - a.Y;
      var len2 = dx * dx + dy * dy;
      // A segment shorter than about 0.01 units is treated as a point, which avoids dividing by a
      // near-zero length.
      if(len2 < 0.0001f) return Dist(p, a);
      var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
      // Clamping the projection to 0..1 measures to the nearest endpoint when the foot of the
      // perpendicular falls outside the segment.
      t = System.Math.Clamp(t, 0f, 1f);
      return Dist(p, new SKPoint(a.X + t * dx, a.Y + t * dy));
   }

   private static float Dist(SKPoint a, SKPoint b)
   {
      var dx = a.X - b.X;
      var dy = a.Y - b.Y;
      return System.MathF.Sqrt(dx * dx + dy * dy);
   }

   // The brace's control points, already in the link's orientation.
   private readonly struct Geom
   {
      public SKPoint End0 { get; init; }
      public SKPoint Flat0 { get; init; }
      public SKPoint HookC1 { get; init; }
      public SKPoint HookC2 { get; init; }
      public SKPoint Shoulder0 { get; init; }
      public SKPoint Curve0 { get; init; }
      public SKPoint UpC1 { get; init; }
      public SKPoint UpC2 { get; init; }
      public SKPoint Neck { get; init; }
      public SKPoint Tip { get; init; }
      public SKPoint DownC1 { get; init; }
      public SKPoint DownC2 { get; init; }
      public SKPoint Curve1 { get; init; }
      public SKPoint Shoulder1 { get; init; }
      public SKPoint TailC1 { get; init; }
      public SKPoint TailC2 { get; init; }
      public SKPoint Flat1 { get; init; }
      public SKPoint End1 { get; init; }
   }
}
