using AiTrader.Models;

namespace AiTrader.Views.Controls;

/// <summary>
/// The window of bars the chart shows: <see cref="Start"/> is an index into the bar list and
/// <see cref="Count"/> is how many bars are drawn from there. Pure value type so the zoom/pan/follow
/// maths can be unit-tested without a control instance.
/// </summary>
public readonly record struct ChartViewport(int Start, int Count)
{
    public const int MinCount = 20;
    private const double RightPaddingRatio = 0.5;   // reserved empty space for drawings: half the visible bars
    public const int RightGapBars = 3;              // gap between the rightmost bar and the price-axis

    /// <summary>Clamp to a valid window over <paramref name="total"/> bars: right-edge padding so the newest
    /// bar is never flush against the price axis, and a usable bar count. Keeping the reserved space means
    /// a zoom level can never squeeze the candles against the price axis either.</summary>
    public static ChartViewport Clamp(ChartViewport vp, int total)
    {
        // An empty series always yields the empty (0, 0) window, which callers get in place of a
        // clamped one.
        if (total <= 0) return new ChartViewport(0, 0);
        int count = vp.Count;
        if (count > total) count = total;
        // A series shorter than MinCount shows every bar; a longer one never drops below MinCount
        // bars.
        if (count < MinCount) count = Math.Min(MinCount, total);
        // Start may pass total - count by the padding so the newest bar sits left of the axis: 100
        // bars, count 40 gives maxStart 60 + max(3, 20) = 80.
        int maxStart = total - count + Math.Max(RightGapBars, (int)(count * RightPaddingRatio));
        if (maxStart < 0) maxStart = 0;
        int start = vp.Start;
        if (start > maxStart) start = maxStart;
        if (start < 0) start = 0;
        return new ChartViewport(start, count);
    }

    /// <summary>The default view: the last <paramref name="count"/> bars with right-edge padding.</summary>
    public static ChartViewport FollowLatest(int total, int count)
        => Clamp(new ChartViewport(total + RightGapBars - count, count), total);

    /// <summary>True when the view reaches the live edge (the default, so new candles scroll into view).
    /// Panning back into history clears it.</summary>
    public static bool IsFollowingLatest(ChartViewport vp, int total)
        => total > 0 && vp.Start + vp.Count >= total;

    /// <summary>
    /// Zoom by <paramref name="factor"/> (less than 1 zooms in, greater than 1 zooms out), keeping the bar
    /// under the mouse (<paramref name="mouseFraction"/> across the plot, 0..1) fixed on screen.
    /// </summary>
    public static ChartViewport Zoom(ChartViewport vp, int total, double factor, double mouseFraction)
    {
        if (total <= 0) return new ChartViewport(0, 0);
        // A zero or negative factor would give a zero or negative count, so the window is only
        // re-clamped.
        if (factor <= 0) return Clamp(vp, total);
        // Absolute bar position under the cursor, taken before the count changes so the same bar
        // can be put back under it.
        double anchorAbs = vp.Start + Math.Clamp(mouseFraction, 0, 1) * vp.Count;
        int count = (int)Math.Round(vp.Count * factor);
        if (count < MinCount) count = MinCount;
        if (count > total) count = total;
        // Solve for the start that puts that bar at the same fraction: anchor 50, fraction 0.5,
        // new count 30 gives start 35.
        int start = (int)Math.Round(anchorAbs - Math.Clamp(mouseFraction, 0, 1) * count);
        return Clamp(new ChartViewport(start, count), total);
    }

    /// <summary>Pan by <paramref name="deltaBars"/> bars (positive shows later/right history).</summary>
    public static ChartViewport Pan(ChartViewport vp, int total, double deltaBars)
        => Clamp(new ChartViewport(vp.Start + (int)Math.Round(deltaBars), vp.Count), total);

    /// <summary>
    /// Re-anchors a viewport when the bar list is swapped but the *timeframe is unchanged*:
    /// new candles appended at the live edge would otherwise shift every visible bar along by one
    /// (keeping the raw <see cref="Start"/> index would make the viewport "slide" as the user was
    /// trying to read). Anchors to the first visible bar's OpenTime instead - if that bar is still
    /// present in the new list, we keep showing exactly the same bars; if it rolled off (history
    /// trim, or the timeframe switched), we fall back to following the latest bar.
    /// </summary>
    public static ChartViewport Reanchor(ChartViewport vp, IReadOnlyList<Bar> oldBars, IReadOnlyList<Bar> newBars)
    {
        if (newBars.Count == 0) return new ChartViewport(0, 0);
        // With no old bars, or a start outside the old list, there is no anchor bar to find, so
        // the view follows the live edge.
        if (oldBars.Count == 0 || vp.Start < 0 || vp.Start >= oldBars.Count)
            return FollowLatest(newBars.Count, vp.Count > 0 ? vp.Count : MinCount);

        long anchorOpenTime = oldBars[vp.Start].OpenTime;
        // newBars stays sorted by OpenTime: the first bar at or after the anchor is the new start.
        int newStart = -1;
        for (int i = 0; i < newBars.Count; i++)
        {
            // Linear scan; the first bar at or after the anchor time wins, so a missing exact bar
            // lands on the next later one.
            if (newBars[i].OpenTime < anchorOpenTime) continue;
            newStart = i;
            break;
        }

        // Every new bar opens before the anchor, so the anchored bar has no match and the view
        // jumps to the live edge.
        if (newStart < 0) return FollowLatest(newBars.Count, vp.Count);
        return Clamp(new ChartViewport(newStart, vp.Count), newBars.Count);
    }
}
