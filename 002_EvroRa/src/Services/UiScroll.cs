using System;
using System.Windows;
using System.Windows.Automation;

namespace EvroRa.Services;

/// <summary>
/// UIA scroll helper: locate the scrollable pane under a screen point and convert
/// pattern-reported percentage into pixel displacement.
/// </summary>
internal static class UiScroll
{
    /// <summary>
    /// Wraps one ScrollPattern. Every UIA call is guarded, because the target element can vanish or
    /// throw at any time.
    /// </summary>
    public sealed class Driver
    {
        private readonly ScrollPattern _pattern;

        private Driver(ScrollPattern pattern) => _pattern = pattern;

        /// <summary>
        /// Resolve a UIA Scroll pattern at the given screen point. Returns null when the area isn't scrollable via UIA.
        /// </summary>
        public static Driver? TryCreate(int screenX, int screenY)
        {
            try
            {
                // FromPoint throws on some elements; the catch turns that into "not scrollable".
                AutomationElement root = AutomationElement.FromPoint(new Point(screenX, screenY));
                if (root is null)
                    return null;

                ScrollPattern? pattern = FindScrollable(root);
                return pattern is null ? null : new Driver(pattern);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walk up the UIA tree from the element under the point to find one that reports a
        /// vertically-scrollable Scroll pattern; failing that, search the element and its descendants.
        /// </summary>
        private static ScrollPattern? FindScrollable(AutomationElement start)
        {
            // Ancestors are tried first, so the nearest vertically scrollable container around the
            // point wins.
            AutomationElement? cur = start;
            while (cur is not null)
            {
                if (AsVertScroll(cur) is { } direct)
                    return direct;

                try
                {
                    cur = TreeWalker.ControlViewWalker.GetParent(cur);
                }
                catch
                {
                    // If the tree walk fails, the search goes on to the descendant search instead
                    // of giving up.
                    break;
                }
            }

            try
            {
                PropertyCondition cond = new(AutomationElement.IsScrollPatternAvailableProperty, true);
                // The fallback returns only the first match; if that match is not vertically
                // scrollable, the result is null even when a later one would be.
                AutomationElement? desc = start.FindFirst(TreeScope.Element | TreeScope.Children | TreeScope.Descendants, cond);
                if (desc is not null && AsVertScroll(desc) is { } fromDesc)
                    return fromDesc;
            }
            catch
            {
            }

            return null;
        }

        private static ScrollPattern? AsVertScroll(AutomationElement el)
        {
            try
            {
                if (el.GetCurrentPattern(ScrollPattern.Pattern) is not ScrollPattern sp)
                    return null;

                // A failure reading the flag counts as scrollable, while an explicit false rejects
                // the pattern.
                try
                {
                    if (!sp.Current.VerticallyScrollable)
                        return null;
                }
                catch
                {
                    // ignore — some hosts omit the flag; still try
                }

                return sp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Estimated px scrolled between samples. Returns null when the pattern reports
        /// nothing reliable (NoScroll, missing/unknown view ratio).
        /// </summary>
        public int? PixelDelta(double beforePercent, double afterPercent, int viewportHeight)
        {
            // Viewports under 8 px are too small to give a useful estimate.
            if (viewportHeight < 8)
                return null;

            if (double.IsNaN(beforePercent) || double.IsNaN(afterPercent))
                return null;

            double viewSize;
            try
            {
                viewSize = _pattern.Current.VerticalViewSize;
            }
            catch
            {
                return null;
            }

            // With a view size under 1 % the ratio explodes; at 99.5 % or more there is almost
            // nothing to scroll.
            if (double.IsNaN(viewSize) || viewSize < 1.0 || viewSize >= 99.5)
                return null;

            double dp = afterPercent - beforePercent;
            // Only downward movement counts; no change, jitter and upward scrolls all give null.
            if (dp <= 0.001)
                return null;

            // Hidden content height equals viewport * (100 - view%) / view%. For example, viewport
            // 600 at 25 % view gives 1800 px, so a 10 % step is 180 px.
            double maxScroll = viewportHeight * (100.0 - viewSize) / viewSize;
            int delta = (int)Math.Round(dp / 100.0 * maxScroll);
            // A jump larger than two viewports is treated as unreliable rather than trusted.
            if (delta < 1 || delta > viewportHeight * 2)
                return null;
            return delta;
        }

        /// <summary>
        /// NaN means unreadable; PixelDelta rejects NaN inputs.
        /// </summary>
        public double VerticalPercent
        {
            get
            {
                try
                {
                    return _pattern.Current.VerticalScrollPercent;
                }
                catch
                {
                    return double.NaN;
                }
            }
        }
    }
}
