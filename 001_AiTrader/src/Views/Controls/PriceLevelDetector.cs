using AiTrader.Models;

namespace AiTrader.Views.Controls;

/// <summary>One strong support or resistance level.</summary>
public readonly record struct PriceLevel(double Price, int Touches, bool IsResistance);

/// <summary>
/// Strong horizontal support / resistance. Swing pivots (3 bars each
/// side) are clustered within 0.4% of the price range — closer than that counts
/// as the same level — clusters are ranked by touches, the price range is split
/// at the latest close, and the strongest level above it is resistance, the
/// strongest below it is support; one level per side. Pivots inside the three
/// most recent bars are ignored: they have had no chance to be retested.
/// </summary>
public static class PriceLevels
{
    public const int PivotWindow = 3;
    public const int MaxPerSide = 1;
    private const double ClusterTolerance = 0.004;

    public static IReadOnlyList<PriceLevel> Detect(IReadOnlyList<Bar>? bars, int start, int count)
    {
        if (bars is null || count <= 0) return Array.Empty<PriceLevel>();
        int from = Math.Max(0, start);
        int to = Math.Min(bars.Count, start + count);
        // A pivot needs PivotWindow bars on each side, so at least 7 bars are required.
        if (to - from < 2 * PivotWindow + 1) return Array.Empty<PriceLevel>();

        var (low, high) = Extremes(bars, from, to);
        // With a range of 100 to 110 the tolerance is 0.04; a flat range gives zero and no levels.
        double tol = (high - low) * ClusterTolerance;
        if (tol <= 0) return Array.Empty<PriceLevel>();

        var pivots = new List<double>();
        // Bars within PivotWindow of either edge are never tested, because they lack a full
        // window.
        for (int i = from + PivotWindow; i < to - PivotWindow; i++)
        {
            if (IsPivotHigh(bars, i, from, to)) pivots.Add(bars[i].High);
            if (IsPivotLow(bars, i, from, to)) pivots.Add(bars[i].Low);
        }
        if (pivots.Count == 0) return Array.Empty<PriceLevel>();

        // The split point is the close of the last bar in the window, not of the whole series.
        double reference = bars[to - 1].Close;
        var clusters = Cluster(pivots, tol);
        // Clusters within one tolerance of the close count as neither side.
        var resistance = clusters.Where(c => c.Price - reference > tol);
        var support = clusters.Where(c => reference - c.Price > tol);
        return Strongest(resistance, true).Concat(Strongest(support, false)).ToList();
    }

    private static (double Low, double High) Extremes(IReadOnlyList<Bar> bars, int from, int to)
    {
        double low = double.MaxValue, high = double.MinValue;
        for (int i = from; i < to; i++)
        {
            if (bars[i].Low < low) low = bars[i].Low;
            if (bars[i].High > high) high = bars[i].High;
        }
        return (low, high);
    }

    internal static bool IsPivotHigh(IReadOnlyList<Bar> bars, int i, int from, int to)
    {
        double mine = bars[i].High;
        for (int j = Math.Max(from, i - PivotWindow); j < Math.Min(to, i + PivotWindow + 1); j++)
            if (j != i && bars[j].High > mine) return false;
        return true;
    }

    internal static bool IsPivotLow(IReadOnlyList<Bar> bars, int i, int from, int to)
    {
        double mine = bars[i].Low;
        for (int j = Math.Max(from, i - PivotWindow); j < Math.Min(to, i + PivotWindow + 1); j++)
            if (j != i && bars[j].Low < mine) return false;
        return true;
    }

    private static List<(double Price, int Touches)> Cluster(List<double> pivots, double tolerance)
    {
        // Sorting is needed for the single-pass merge; it reorders the caller's list in place.
        pivots.Sort();
        var clusters = new List<(double Price, int Touches)>();
        double sum = pivots[0];
        int touches = 1;
        double last = pivots[0];
        for (int i = 1; i < pivots.Count; i++)
        {
            // Distance is measured from the cluster's first pivot, so one cluster spans at most
            // one tolerance.
            if (pivots[i] - last <= tolerance)
            {
                sum += pivots[i];
                touches++;
            }
            else
            {
                clusters.Add((sum / touches, touches));
                last = pivots[i];
                sum = pivots[i];
                touches = 1;
            }
        }
        clusters.Add((sum / touches, touches));
        return clusters;
    }

    private static IEnumerable<PriceLevel> Strongest(IEnumerable<(double Price, int Touches)> levels, bool isResistance)
        => levels.OrderByDescending(c => c.Touches).ThenBy(c => isResistance ? c.Price : -c.Price)
            .Take(MaxPerSide).Select(c => new PriceLevel(c.Price, c.Touches, isResistance));
}
