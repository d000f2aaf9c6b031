using AiTrader.Models;

namespace AiTrader.Views.Controls;

/// <summary>
/// Finds at most one reversal shape in a window of bars. Head-and-shoulders is preferred over
/// triple, and triple over double, within each polarity.
/// </summary>
public static class ReversalPatterns
    {
        /// <summary>
        /// Only the most recent local extremes are scanned for shapes. A period
        /// also needs at least this many bars before any shape is looked for.
        /// </summary>
        public const int MaxPivotsConsidered = 12;

        // The outer lines of an accepted shape must sit within this share of
        // the range; the middle extreme must be deeper by this share of the
        // range. Both are range-relative so the rule scales with the period.
        private const double LevelTolerance = 0.03;
        private const double HeadDepthRatio = 0.08;
        // The neckline runs through the extreme bar between two pivots.
        // Require it to rise from the floor (bottoms) or fall from the peak
        // (tops) by at least this share of the range, otherwise the shape is
        // a plateau or slope with nothing to break.
        private const double MinReboundRatio = 0.1;

        public static IReadOnlyList<ReversalPattern> Detect(IReadOnlyList<Bar> bars, int start, int count)
        {
            // A null or empty request yields an empty list, never null.
            if (bars is null || count <= 0)
            {
                return Array.Empty<ReversalPattern>();
            }

            int from = Math.Max(0, start);
            // The window is clipped to the bars, so a negative start or an overlong count shrinks
            // it. For example, start -5 with count 20 over 100 bars scans bars 0 to 14.
            int to = Math.Min(bars.Count, start + count);
            if (to - from < MaxPivotsConsidered)
            {
                return Array.Empty<ReversalPattern>();
            }

            var (mn, mx) = Extremes(bars, from, to);
            double range = mx - mn;
            // A flat window has zero range, and every tolerance below would then be zero.
            if (range <= 0d)
            {
                return Array.Empty<ReversalPattern>();
            }

            ReversalPattern? bottom = BestFor(bars, from, to, range, isBottom: true);
            ReversalPattern? top = BestFor(bars, from, to, range, isBottom: false);
            return Pick(bottom, top) is ReversalPattern pattern
                ? new[] { pattern }
                : Array.Empty<ReversalPattern>();
        }

        /// <summary>
        /// When both polarities found a shape, the one with more pivots wins. On equal counts the
        /// later last pivot wins, and a full tie keeps the bottom.
        /// </summary>
        private static ReversalPattern? Pick(ReversalPattern? bottom, ReversalPattern? top)
        {
            if (bottom is null)
            {
                return top;
            }
            if (top is null)
            {
                return bottom;
            }
            (int, int) b = (bottom.Value.Points.Count, bottom.Value.Points[^1].Pivot);
            (int, int) t = (top.Value.Points.Count, top.Value.Points[^1].Pivot);
            return t.CompareTo(b) > 0 ? top : bottom;
        }

        /// <summary>
        /// One best (most pivots, most recent tip) pattern of one polarity, or
        /// null. The scan is run once per polarity.
        /// </summary>
        private static ReversalPattern? BestFor(IReadOnlyList<Bar> bars, int from, int to, double range, bool isBottom)
        {
            // The same fractal pivots the trend lines use, so every extreme
            // these shapes are built from could itself anchor one.
            List<(int Pivot, double Price)> pivots = TrendLines.PivotList(bars, from, to, !isBottom);
            if (pivots.Count < 2)
            {
                return null;
            }

            // Pivots are already ordered in time, so this is a true suffix of
            // the most recent extremes. The shape scan below examines only
            // this suffix, so shapes reaching further back are not available.
            if (pivots.Count > MaxPivotsConsidered)
            {
                pivots = pivots.GetRange(pivots.Count - MaxPivotsConsidered, MaxPivotsConsidered);
            }

            foreach (Shape shape in new[] { Shape.HeadAndShoulders, Shape.Triple, Shape.Double })
            {
                ReversalPattern? pattern = Scan(bars, from, to, range, isBottom, pivots, shape);
                if (pattern is not null)
                {
                    return pattern;
                }
            }
            return null;
        }

        private static ReversalPattern? Scan(
            IReadOnlyList<Bar> bars,
            int from,
            int to,
            double range,
            bool isBottom,
            List<(int Pivot, double Price)> pivots,
            Shape shape)
        {
            int n = pivots.Count;
            if (shape == Shape.Double)
            {
                // Scans newest-first so the first accepted pair ends at the latest possible pivot.
                // That matches the order Pick prefers.
                for (int j = n - 1; j >= 1; j--)
                {
                    for (int i = j - 1; i >= 0; i--)
                    {
                        ReversalPattern? found = TryTwo(bars, from, to, range, isBottom, pivots[i], pivots[j]);
                        if (found is not null)
                        {
                            return found;
                        }
                    }
                }
                return null;
            }

            // Newest-first over the right, middle and left pivots. The first hit has the latest
            // right pivot and, for that, the latest middle and left.
            for (int k = n - 1; k >= 2; k--)
            {
                for (int m = k - 1; m >= 1; m--)
                {
                    for (int i = m - 1; i >= 0; i--)
                    {
                        ReversalPattern? found = TryThree(bars, from, to, range, isBottom, shape, pivots[i], pivots[m], pivots[k]);
                        if (found is not null)
                        {
                            return found;
                        }
                    }
                }
            }
            return null;
        }

        private static ReversalPattern? TryTwo(
            IReadOnlyList<Bar> bars,
            int from,
            int to,
            double range,
            bool isBottom,
            (int Pivot, double Price) left,
            (int Pivot, double Price) right)
        {
            // Both pivots must lie within three percent of the range of each other. For a range of
            // 50 that is 1.5 in price.
            if (!SpanOk(left.Pivot, right.Pivot) || Math.Abs(left.Price - right.Price) > range * LevelTolerance)
            {
                return null;
            }
            if (!SegmentOk(bars, range, isBottom, left, right, out (int K, double) anchor))
            {
                return null;
            }

            // A double shape has only one rebound bar, so the neckline is a degenerate line from
            // that bar to itself, giving a horizontal level.
            var neckline = new TrendLine(anchor.K, anchor.Item2, anchor.K, anchor.Item2, 0, !isBottom);
            return new ReversalPattern(isBottom ? ReversalKind.DoubleBottom : ReversalKind.DoubleTop, new[] { left, right }, neckline);
        }

        private static ReversalPattern? TryThree(
            IReadOnlyList<Bar> bars,
            int from,
            int to,
            double range,
            bool isBottom,
            Shape shape,
            (int Pivot, double Price) left,
            (int Pivot, double Price) middle,
            (int Pivot, double Price) right)
        {
            if (!SpanOk(left.Pivot, middle.Pivot) || !SpanOk(middle.Pivot, right.Pivot))
            {
                return null;
            }

            double levelTol = range * LevelTolerance;
            double depth = range * HeadDepthRatio;
            // Each shoulder must be at least eight percent of the range shallower than the head.
            // For a range of 50 that is 4 in price. The shoulders must match each other within the
            // level tolerance.
            if (shape == Shape.HeadAndShoulders)
            {
                if (!Deeper(middle.Price, left.Price, depth, isBottom))
                {
                    return null;
                }
                if (!Deeper(middle.Price, right.Price, depth, isBottom))
                {
                    return null;
                }
                if (Math.Abs(left.Price - right.Price) > levelTol)
                {
                    return null;
                }
            }
            else
            {
                // All three pairs are checked. Each pivot being within the tolerance of the middle
                // one would still let the outer two differ by twice the tolerance.
                if (Math.Abs(left.Price - middle.Price) > levelTol)
                {
                    return null;
                }
                if (Math.Abs(middle.Price - right.Price) > levelTol)
                {
                    return null;
                }
                if (Math.Abs(left.Price - right.Price) > levelTol)
                {
                    return null;
                }
            }

            if (!SegmentOk(bars, range, isBottom, left, middle, out (int K, double) pin1))
            {
                return null;
            }
            if (!SegmentOk(bars, range, isBottom, middle, right, out (int K, double) pin2))
            {
                return null;
            }

            // For three-point shapes the neckline joins the two rebound bars, so it can slope.
            var neckline = new TrendLine(pin1.K, pin1.Item2, pin2.K, pin2.Item2, 0, !isBottom);
            ReversalKind kind = shape == Shape.HeadAndShoulders
                ? (isBottom ? ReversalKind.HeadAndShouldersBottom : ReversalKind.HeadAndShouldersTop)
                : (isBottom ? ReversalKind.TripleBottom : ReversalKind.TripleTop);
            return new ReversalPattern(kind, new[] { left, middle, right }, neckline);
        }

        /// <summary>
        /// Pivots must be at least five bars apart. A pair at 10 and 15 passes; a pair at 10 and 14
        /// fails.
        /// </summary>
        private static bool SpanOk(int i1, int i2) => i2 - i1 >= 5;

        /// <summary>
        /// <paramref name="anchor"/> is the highest (bottoms) or lowest (tops)
        /// price between the two shape pivots; it must lie at least
        /// <see cref="MinReboundRatio"/> of the range beyond both pivots and
        /// anchors the neckline. No bar between the pivots may reach beyond
        /// the deeper pivot by more than <see cref="LevelTolerance"/> of the range.
        /// </summary>
        private static bool SegmentOk(
            IReadOnlyList<Bar> bars,
            double range,
            bool isBottom,
            (int Pivot, double Price) left,
            (int Pivot, double Price) right,
            out (int Pivot, double Price) anchor)
        {
            anchor = default;
            double levelTol = range * LevelTolerance;
            double reboundTol = range * MinReboundRatio;
            // Bars may not pierce the deeper of the two outer pivots by more
            // than levelTol.
            double minEquiv = Deeper(left.Price, right.Price, 0d, isBottom) ? left.Price : right.Price;

            int apex = -1;
            double apexPrice = 0d;
            // The range is inclusive, so the pivot bars themselves are checked and can become the
            // apex. In that case the rebound check rejects them.
            for (int i = left.Pivot; i <= right.Pivot; i++)
            {
                // Bottoms test bar lows and tops test bar highs against the deeper pivot.
                if (Deeper(isBottom ? bars[i].Low : bars[i].High, minEquiv, levelTol, isBottom))
                {
                    // The line is broken between the shape's own pivots.
                    return false;
                }
                double price = isBottom ? bars[i].High : bars[i].Low;
                // Bottoms keep the highest high and tops keep the lowest low. On a tie the
                // earliest bar is kept.
                if (apex < 0 || Deeper(apexPrice, price, 0d, isBottom))
                {
                    apex = i;
                    apexPrice = price;
                }
            }
            if (apex < 0)
            {
                return false;
            }

            if (!Deeper(left.Price, apexPrice, reboundTol, isBottom))
            {
                return false;
            }
            if (!Deeper(right.Price, apexPrice, reboundTol, isBottom))
            {
                return false;
            }

            anchor = (apex, apexPrice);
            return true;
        }

        /// <param name="distance">
        /// How much further <paramref name="a"/> must lie on its polarity's
        /// side of <paramref name="b"/> to count; 0 also accepts equal prices.
        /// </param>
        private static bool Deeper(double a, double b, double distance, bool isBottom)
        {
            double sign = isBottom ? 1d : -1d;
            // Flipping the sign lets one comparison serve both polarities. For a bottom,
            // Deeper(90, 100, 8) is true because 90 is at most 92.
            return sign * a <= sign * b - distance;
        }

        private static (double Min, double Max) Extremes(IReadOnlyList<Bar> bars, int from, int to)
        {
            // Starting from the opposite extremes means any bar replaces them. Callers pass a
            // non-empty window, since Detect needs at least twelve bars.
            double mn = double.MaxValue, mx = double.MinValue;
            for (int i = from; i < to; i++)
            {
                if (bars[i].Low < mn)
                {
                    mn = bars[i].Low;
                }
                if (bars[i].High > mx)
                {
                    mx = bars[i].High;
                }
            }
            return (mn, mx);
        }

        private enum Shape { HeadAndShoulders, Triple, Double }
    }
