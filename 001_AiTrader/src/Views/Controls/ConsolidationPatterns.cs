using AiTrader.Models;

namespace AiTrader.Views.Controls;

/// <summary>A bounded consolidation zone (flag / triangle) found in the visible range: a resistance
/// line over a support line, classified by how they relate. Pure record so detection can be unit-tested
/// without a control.</summary>
public readonly record struct ConsolidationPattern(PatternKind Kind, TrendLine Upper, TrendLine Lower,
                                                    int StartIndex, int EndIndex);

/// <summary>
/// Finds consolidation zones: the <see cref="TrendLines"/> resistance trendline sitting over the support
/// trendline (price squeezed between converging/flat boundaries). Classified as a flag (parallel boundaries
/// moving in the same direction) or a triangle (boundaries converging toward a flat one, or toward each other).
/// Detection only — the control decides what to draw.
/// </summary>
public static class ConsolidationPatterns
{
    /// <summary>Boundaries are "converging" when the pair's end gap is under this fraction of its start gap.</summary>
    public const double ConvergenceRatio = 0.6;
    private const double FlatSlopeRatio = 0.03;     // |endSlope / range| below this counts as a flat boundary
    private const double ParallelRatio = 0.3;       // slope mismatch above this means converging, not parallel
    private const int MinTouches = 2;
    private const double MinAnchorOverlapRatio = 0.5;

    /// <summary>
    /// The consolidation zone within the visible range [start, start+count): the resistance trendline over the
    /// support trendline, or an empty list when either line is missing, the lines don't overlap enough to bound
    /// a zone, or the boundaries form no recognised pattern.
    /// </summary>
    public static IReadOnlyList<ConsolidationPattern> Detect(IReadOnlyList<Bar> bars, int start, int count, double slopeScale = 0)
    {
        if (bars is null || count <= 0) return Array.Empty<ConsolidationPattern>();
        int from = Math.Max(0, start);
        int to = Math.Min(bars.Count, start + count);
        // Fewer than 12 visible bars give too few swings to anchor two trend lines.
        if (to - from < 12) return Array.Empty<ConsolidationPattern>();

        (double vLow, double vHigh) = Extremes(bars, from, to);
        double range = vHigh - vLow;
        // A flat window has no vertical range to scale slopes by, and every rate below divides by
        // it.
        if (range <= 0) return Array.Empty<ConsolidationPattern>();

        TrendLine? resistance = TrendLines.SelectLine(bars, from, to, range, isResistance: true, slopeScale);
        TrendLine? support = TrendLines.SelectLine(bars, from, to, range, isResistance: false, slopeScale);
        if (resistance is not { } upper || support is not { } lower) return Array.Empty<ConsolidationPattern>();
        if (upper.Touches < MinTouches || lower.Touches < MinTouches) return Array.Empty<ConsolidationPattern>();

        // Anchor indices may come in either order, so each line's window is normalised to
        // low..high first.
        int uStart = Math.Min(upper.StartIndex, upper.EndIndex);
        int uEnd = Math.Max(upper.StartIndex, upper.EndIndex);
        int lStart = Math.Min(lower.StartIndex, lower.EndIndex);
        int lEnd = Math.Max(lower.StartIndex, lower.EndIndex);
        int overlapStart = Math.Max(uStart, lStart);
        int overlapEnd = Math.Min(uEnd, lEnd);   // the shared part of the two anchor windows
        // The shorter of the two anchor spans, so the overlap ratio measures how much of the
        // shorter line the shared span covers.
        int overlap = Math.Min(uEnd - uStart, lEnd - lStart);
        if (overlap <= 0) return Array.Empty<ConsolidationPattern>();
        // Example: spans 10..30 and 25..60 share 5 bars of a 20-bar shorter span, 0.25, so they
        // are rejected.
        if ((double)(overlapEnd - overlapStart) / overlap < MinAnchorOverlapRatio) return Array.Empty<ConsolidationPattern>();  // anchors must roughly co-occur
        // Sharing one anchor point alone isn't a flag — the second boundary's other anchor may sit far
        // outside. Require a meaningful shared span (otherwise we'd highlight a big box around a tiny
        // consolidation that literally belongs elsewhere).
        if (overlapEnd - overlapStart < 5) return Array.Empty<ConsolidationPattern>();  // not a zone

        int last = to - 1;
        PatternKind? kind = Classify(upper, lower, from, last, range);
        if (kind is not { } k) return Array.Empty<ConsolidationPattern>();
        return new[] { new ConsolidationPattern(k, upper, lower, overlapStart, overlapEnd) };
    }

    /// <summary>Classify the relationship between the two boundaries: a converging pair is a triangle
    /// (ascending with a flat top, descending with a flat bottom, otherwise symmetrical); a non-converging
    /// pair moving in the same direction at similar rates is a flag. Anything else isn't a pattern.</summary>
    private static PatternKind? Classify(TrendLine upper, TrendLine lower, int from, int last, double range)
    {
        // Gaps are measured at the window edges, not at the anchors, so the lines are extrapolated
        // across the whole visible range.
        double startGap = upper.PriceAt(from) - lower.PriceAt(from);
        double endGap = upper.PriceAt(last) - lower.PriceAt(last);
        // A zero or crossed gap at either edge means support meets or passes resistance inside the
        // window, leaving nothing to bound.
        if (startGap <= 0 || endGap <= 0) return null;              // lines don't open a gap to squeeze in
        if (last - from <= 0) return null;
        // Rise across the window as a share of the price range: a 3-unit rise on a 100-unit range
        // is 0.03, which is not flat.
        double upperRate = (upper.PriceAt(last) - upper.PriceAt(from)) / range;   // signed, vertical range
        double lowerRate = (lower.PriceAt(last) - lower.PriceAt(from)) / range;
        bool flatUpper = Math.Abs(upperRate) < FlatSlopeRatio;
        bool flatLower = Math.Abs(lowerRate) < FlatSlopeRatio;

        // Converging: for example a start gap of 10 closing to 5 gives 0.5, under 0.6.
        if (endGap / startGap < ConvergenceRatio)
        {
            if (flatUpper && !flatLower) return PatternKind.AscendingTriangle;       // flat top, rising bottom
            if (flatLower && !flatUpper) return PatternKind.DescendingTriangle;       // flat bottom, falling top
            if (flatUpper && flatLower) return null;                                  // two flat lines can't be price compression
            return PatternKind.SymmetricalTriangle;                                   // both boundaries sloping, converging
        }

        // Not converging — the gap widens (or holds). Boundaries in the same direction at similar rates =
        // flag/channel.
        if (flatUpper && flatLower) return null;
        // A zero or mixed-sign product means one line is flat or they head opposite ways; the
        // both-flat case is already gone.
        if (upperRate * lowerRate <= 0) return null;                                   // opposite directions => not a channel at all
        double mag = (Math.Abs(upperRate) + Math.Abs(lowerRate)) / 2.0;
        if (mag <= 0) return null;
        // Relative slope difference: rates 0.2 and 0.25 average 0.225, mismatch about 0.22, so
        // still a flag.
        double mismatch = Math.Abs(upperRate - lowerRate) / mag;
        return mismatch <= ParallelRatio ? (upperRate > 0 ? PatternKind.BullFlag : PatternKind.BearFlag) : null;
    }

    private static (double Low, double High) Extremes(IReadOnlyList<Bar> bars, int from, int to)
    {
        // Seeds start at the opposite extremes so the first bar sets both; the caller only calls
        // this on a non-empty span.
        double vLow = double.MaxValue, vHigh = double.MinValue;
        for (int i = from; i < to; i++)
        {
            if (bars[i].Low < vLow) vLow = bars[i].Low;
            if (bars[i].High > vHigh) vHigh = bars[i].High;
        }
        return (vLow, vHigh);
    }
}
