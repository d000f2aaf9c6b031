namespace AiTrader.Views.Controls;

/// <summary>
/// Pure growth-curve calculators backing the chart's ƒx overlay — least-squares linear fit and its value
/// range. Kept out of the control so each is unit-testable (see
/// <c>AiTrader.Tests.ChartGrowthCurveTests</c>).
/// </summary>
public static class GrowthCurve
{
    /// <summary>A fitted straight line: the per-bar slope and intercept.</summary>
    public readonly record struct Line(double Slope, double Intercept)
    {
        /// <summary>The line's value at bar index <paramref name="x"/>.</summary>
        public double At(double x) => Slope * x + Intercept;
    }

    /// <summary>Least-squares linear fit over the series, x = bar index.</summary>
    public static Line Fit(IReadOnlyList<double> values)
    {
        int n = values?.Count ?? 0;
        if (n == 0) return new Line(0, 0);
        // One point fixes no slope, so the line is flat through that value.
        if (n == 1) return new Line(0, values![0]);
        double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
        for (int i = 0; i < n; i++) { sumX += i; sumY += values![i]; sumXY += i * values[i]; sumXX += (double)i * i; }
        // The denominator is n²(n²−1)/12 for x = 0..n−1, which is positive for n ≥ 2; the guard
        // still catches round-off.
        double den = n * sumXX - sumX * sumX;
        if (Math.Abs(den) < 1e-12) return new Line(0, sumY / n);
        double slope = (n * sumXY - sumX * sumY) / den;
        double intercept = (sumY - slope * sumX) / n;
        // Non-finite inputs poison the sums; falling back to the mean keeps the line drawable,
        // though the mean may itself be non-finite.
        if (!double.IsFinite(slope) || !double.IsFinite(intercept)) return new Line(0, sumY / n);
        return new Line(slope, intercept);
    }

    /// <summary>Vertical range covering the curve plus a price-range margin, so the line never clips the plot.</summary>
    public static (double Min, double Max) Range(IReadOnlyList<double> values, Line avg)
    {
        // Seeding at zero means the range always includes zero, so an all-positive series still
        // spans down to zero.
        double low = 0, high = 0;
        int n = values?.Count ?? 0;
        for (int i = 0; i < n; i++)
        {
            double y = values![i];
            if (!double.IsFinite(y)) continue;
            if (y < low) low = y;
            if (y > high) high = y;
        }
        if (n > 0)
        {
            // The fit is straight, so its two end values bound it across the series.
            foreach (double ry in new[] { avg.At(0), avg.At(n - 1) })
            {
                if (!double.IsFinite(ry)) continue;
                if (ry < low) low = ry;
                if (ry > high) high = ry;
            }
        }
        // A degenerate span would give a zero-height plot and a division by zero when scaling, so
        // a fixed unit range is used.
        if (high - low < 1e-9) return (-1, 1);
        double pad = (high - low) * 0.08;   // 8% margin
        return (low - pad, high + pad);
    }
}
