using System.Linq;
using AiTrader.Models;

namespace AiTrader.Views.Controls;

/// <summary>
/// A straight trendline through series pivots, in bar index space. Resistance lines connect swing
/// highs and support lines connect swing lows.
/// </summary>
public readonly record struct TrendLine(
    int StartIndex, double StartPrice, int EndIndex, double EndPrice, int Touches, bool IsResistance)
{
    /// <summary>Line price at <paramref name="index"/>, extrapolated beyond either end.</summary>
    public double PriceAt(int index)
    {
        // With coincident anchors the line is flat, which also avoids dividing by zero.
        if (EndIndex == StartIndex) return StartPrice;
        double slope = (EndPrice - StartPrice) / (EndIndex - StartIndex);
        return StartPrice + slope * (index - StartIndex);
    }
}

/// <summary>
/// Detects at most one resistance and one support trendline over a span of bars. A candidate joins
/// two same-side pivots at least <see cref="MinSpan"/> bars apart and is rejected when too many bar
/// wick tips lie more than <see cref="PierceTolerance"/> × range past it, when it is steeper than
/// <see cref="MaxAngleDegrees"/>, or when at the last bar it has run away from the recent edge extreme
/// by more than <see cref="MaxEdgeDivergence"/> × range. Of the rest the best line has the fewest
/// pierces, then the most touches, then the longer anchor span, then the later anchor.
/// </summary>
public static class TrendLines
{
    public const int MaxPerSide = 1;
    public const int MinSpan = 5;
    private const double TouchTolerance = 0.006;
    internal const double PierceTolerance = 0.004;
    public const double MaxAngleDegrees = 60;
    /// <summary>Wick tips allowed past a line in the fallback pass; the first pass allows none.</summary>
    public const int MaxOutliers = 2;
    private const double MaxEdgeDivergence = 0.25;
    private const int EdgeSampleBars = 5;

    /// <summary>The resistance and support lines over <c>[start, start + count)</c>, at most one per
    /// side. A non-positive <paramref name="slopeScale"/> skips the angle filter.</summary>
    public static IReadOnlyList<TrendLine> Detect(IReadOnlyList<Bar> bars, int start, int count, double slopeScale = 0)
    {
        // A null list or an empty span yields an empty result, never null.
        if (bars is null || count <= 0) return Array.Empty<TrendLine>();
        int from = Math.Max(0, start);
        int to = Math.Min(bars.Count, start + count);
        // Fewer than 12 bars is too short: pivots need 3 bars on each side and anchors need 5 bars
        // apart.
        if (to - from < 12) return Array.Empty<TrendLine>();

        (double low, double high) = Extremes(bars, from, to);
        double range = high - low;
        // A flat span gives a zero range, and every tolerance would become zero.
        if (range <= 0) return Array.Empty<TrendLine>();

        var lines = new List<TrendLine>(2);
        TrendLine? res = SelectLine(bars, from, to, range, isResistance: true, slopeScale);
        if (res.HasValue) lines.Add(res.Value);
        TrendLine? sup = SelectLine(bars, from, to, range, isResistance: false, slopeScale);
        if (sup.HasValue) lines.Add(sup.Value);
        return lines;
    }

    /// <summary>Pass 1 demands zero outliers; only when it finds nothing does pass 2 accept up
    /// to <see cref="MaxOutliers"/>.</summary>
    internal static TrendLine? SelectLine(IReadOnlyList<Bar> bars, int from, int to, double range, bool isResistance, double slopeScale)
        => BestLine(bars, from, to, range, isResistance, slopeScale, 0)
           ?? BestLine(bars, from, to, range, isResistance, slopeScale, MaxOutliers);

    internal static TrendLine? BestLine(IReadOnlyList<Bar> bars, int from, int to, double range, bool isResistance, double slopeScale, int maxOutliers)
    {
        var pivs = PivotList(bars, from, to, isResistance);
        if (pivs.Count < 2) return null;
        double touchTol = range * TouchTolerance;
        double pierceTol = range * PierceTolerance;
        double divTol = range * MaxEdgeDivergence;
        double edge = EdgeExtreme(bars, from, to, isResistance);
        (int outliers, int touches, int spanLen, int end) best = (int.MinValue, -1, -1, -1);
        TrendLine? bestLine = null;
        for (int a = 0; a < pivs.Count - 1; a++)
        for (int b = a + 1; b < pivs.Count; b++)
        {
            int ai = pivs[a].idx;
            double ap = pivs[a].price;
            int bi = pivs[b].idx;
            double bp = pivs[b].price;
            // Pivots are in ascending index order, so bi > ai always and the span is positive.
            if (bi - ai < MinSpan) continue;
            var line = new TrendLine(ai, ap, bi, bp, 0, isResistance);
            // Pierces are counted from the earlier anchor up to the span end, so bars before the
            // line starts never reject it.
            int outliers = CountPierced(bars, from, to, line, pierceTol, isResistance, maxOutliers);
            if (outliers > maxOutliers) continue;
            if (ExceedsAngle(line, slopeScale)) continue;
            if (HasRunAway(line, to - 1, edge, divTol, isResistance)) continue;
            // The anchors themselves always count as touches, so touches is at least 2.
            int touches = pivs.Count(p => Math.Abs(p.price - line.PriceAt(p.idx)) <= touchTol);
            // Tie-break order: fewest pierces, then most touches, then the longer anchor span
            // (bi - ai), then the later anchor; strict > keeps the first-seen of exact ties.
            var candidate = (-outliers, touches, bi - ai, bi);
            if (candidate.CompareTo(best) > 0)
            {
                best = candidate;
                bestLine = line with { Touches = touches };
            }
        }
        return bestLine;
    }

    /// <summary>True when the line, scaled by <paramref name="slopeScale"/>, is steeper than
    /// <see cref="MaxAngleDegrees"/>; a non-positive or non-finite scale skips the check.</summary>
    private static bool ExceedsAngle(TrendLine line, double slopeScale)
    {
        if (!double.IsFinite(slopeScale) || slopeScale <= 0) return false;
        if (line.EndIndex == line.StartIndex) return false;
        double slope = Math.Abs((line.EndPrice - line.StartPrice) / (line.EndIndex - line.StartIndex));
        // The slope in price per bar is multiplied by slopeScale to get screen units before the
        // angle is taken; for example, a scaled slope of 2 gives about 63.4°, which is rejected.
        return Math.Atan(slope * slopeScale) * 180.0 / Math.PI > MaxAngleDegrees;
    }

    /// <summary>Swing pivots in <c>[from, to)</c> with a 3-bar reach, on one side, as (index, price).</summary>
    internal static List<(int idx, double price)> PivotList(IReadOnlyList<Bar> bars, int from, int to, bool isResistance)
    {
        const int reach = 3;
        var pivs = new List<(int, double)>();
        // Bars within 3 of either span end cannot be pivots, because their neighbours would fall
        // outside the span.
        for (int i = from + reach; i < to - reach; i++)
        {
            if (isResistance
                ? PriceLevels.IsPivotHigh(bars, i, from, to)
                : PriceLevels.IsPivotLow(bars, i, from, to))
                pivs.Add((i, isResistance ? bars[i].High : bars[i].Low));
        }
        return pivs;
    }

    /// <summary>Bars from the line's first anchor whose wick tip lies more than
    /// <paramref name="tolerance"/> past the line; counting stops once <paramref name="maxOutliers"/>
    /// is exceeded.</summary>
    private static int CountPierced(IReadOnlyList<Bar> bars, int from, int to, TrendLine line, double tolerance, bool isResistance, int maxOutliers)
    {
        int outliers = 0;
        for (int k = Math.Max(from, Math.Min(line.StartIndex, line.EndIndex)); k < to; k++)
        {
            double lp = line.PriceAt(k);
            bool pierced = isResistance ? bars[k].High - lp > tolerance : lp - bars[k].Low > tolerance;
            // The count stops early once it passes the limit; the caller only needs to know that
            // it was exceeded.
            if (pierced && ++outliers > maxOutliers) return outliers;
        }
        return outliers;
    }

    private static bool HasRunAway(TrendLine line, int last, double edgePrice, double tolerance, bool isResistance)
    {
        double atEdge = line.PriceAt(last);
        // Only a line lying beyond the recent extreme on its own side is rejected, such as
        // resistance far above the last highs; lines lagging on the inside are kept.
        return isResistance ? atEdge - edgePrice > tolerance : edgePrice - atEdge > tolerance;
    }

    private static double EdgeExtreme(IReadOnlyList<Bar> bars, int from, int to, bool isResistance)
    {
        // The sample is the last 5 bars, or fewer when the span is shorter.
        int eFrom = Math.Max(from, to - EdgeSampleBars);
        double m = isResistance ? double.MinValue : double.MaxValue;
        for (int k = eFrom; k < to; k++)
            m = isResistance ? Math.Max(m, bars[k].High) : Math.Min(m, bars[k].Low);
        return m;
    }

    private static (double low, double high) Extremes(IReadOnlyList<Bar> bars, int from, int to)
    {
        double low = double.MaxValue;
        double high = double.MinValue;
        for (int i = from; i < to; i++)
        {
            if (bars[i].Low < low) low = bars[i].Low;
            if (bars[i].High > high) high = bars[i].High;
        }
        return (low, high);
    }
}
