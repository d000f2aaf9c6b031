/*
 * Converts between bar indices and bar open times. FromTrendLine turns an index-based TrendLine
 * into an IndicatorLine keyed by open time, and IndexAtTime maps a stored time back to a
 * fractional bar index. Both TimeAtIndex and IndexAtTime extrapolate past either end of the bar
 * list using the gap between the two nearest bars. The short JsonPropertyName values on
 * IndicatorLine and IndicatorGeometryDto fix the field names used when these are serialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AiTrader.Models;
using AiTrader.Protocol;
using System.Text.Json.Serialization;

namespace AiTrader.Views.Controls
{
    /// <summary>以 K 线开盘时间为横坐标的指标线段。</summary>
    public readonly record struct IndicatorLine(
        [property: JsonPropertyName("st")] long StartTime,
        [property: JsonPropertyName("sp")] double StartPrice,
        [property: JsonPropertyName("et")] long EndTime,
        [property: JsonPropertyName("ep")] double EndPrice,
        [property: JsonPropertyName("r")] bool IsResistance)
    {
        /// <summary>
        /// Interpolates linearly between the endpoints and extrapolates beyond them. Example:
        /// (1000,10) to (2000,20) gives 15 at 1500 and 25 at 2500. A zero-length line returns
        /// StartPrice, avoiding division by zero.
        /// </summary>
        public double PriceAt(long time)
        {
            if (EndTime == StartTime) return StartPrice;
            double slope = (EndPrice - StartPrice) / (EndTime - StartTime);
            return StartPrice + slope * (time - StartTime);
        }
    }

    /// <summary>
    /// 已保存指标。
    /// 趋势线统一保存为带时间坐标的 Lines。
    /// </summary>
    public sealed record SavedIndicator(string Name, IndicatorGeometryDto Geometry,
        System.Windows.Media.Color Color);

    /// <summary>
    /// A fresh instance starts with an empty Lines list rather than null; the pattern times are
    /// nullable and stay null when unset.
    /// </summary>
    public sealed class IndicatorGeometryDto
    {
        [JsonPropertyName("ps")]
        public long? PatternStartTime { get; set; }

        [JsonPropertyName("pe")]
        public long? PatternEndTime { get; set; }

        [JsonPropertyName("lines")]
        public List<IndicatorLine> Lines { get; set; } = new();
    }

    /// <summary>K 线索引与时间坐标之间的换算。</summary>
    public static class IndicatorGeometry
    {
        /// <summary>
        /// Orders the indices so head is the smaller one, so a line drawn right to left is stored
        /// left to right.
        /// </summary>
        public static IndicatorLine FromTrendLine(TrendLine line, IReadOnlyList<Bar> bars) =>
            FromTrendLine(line, bars, Math.Min(line.StartIndex, line.EndIndex), Math.Max(line.StartIndex, line.EndIndex));

        public static IndicatorLine FromTrendLine(TrendLine line, IReadOnlyList<Bar> bars, int headIndex, int tailIndex)
        {
            // When both indices are equal, the line keeps its own start and end points instead of
            // being evaluated at a single index.
            if (tailIndex == headIndex)
                return new IndicatorLine(TimeAtIndex(bars, line.StartIndex), line.StartPrice,
                    TimeAtIndex(bars, line.EndIndex), line.EndPrice, line.IsResistance);
            // Otherwise the line is evaluated at head and tail, so a caller can pass indices
            // beyond the line's own ends to extend or trim it.
            return new IndicatorLine(TimeAtIndex(bars, headIndex), line.PriceAt(headIndex),
                TimeAtIndex(bars, tailIndex), line.PriceAt(tailIndex), line.IsResistance);
        }

        /// <summary>索引超出范围时按首/尾相邻 K 线的间隔外推。</summary>
        public static long TimeAtIndex(IReadOnlyList<Bar> bars, int index)
        {
            // No bars gives 0, and a single bar gives its own time for any index.
            if (bars is null || bars.Count == 0) return 0;
            if (index >= 0 && index < bars.Count) return bars[index].OpenTime;
            if (bars.Count == 1) return bars[0].OpenTime;
            if (index < 0)
            {
                // A negative index steps back from the first bar by the first gap. Example: times
                // 1000, 1060 and index -2 give 880. A non-positive gap falls back to AverageStep.
                double headStep = bars[1].OpenTime - bars[0].OpenTime;
                if (headStep <= 0) headStep = AverageStep(bars);
                return bars[0].OpenTime + (long)Math.Round(headStep * index);
            }
            // An index past the end steps forward from the last bar by the last gap. Example: last
            // time 1540, gap 60, 10 bars, index 12 gives 1660.
            double tailStep = bars[^1].OpenTime - bars[^2].OpenTime;
            if (tailStep <= 0) tailStep = AverageStep(bars);
            return bars[^1].OpenTime + (long)Math.Round(tailStep * (index - (bars.Count - 1)));
        }

        /// <summary>
        /// Inverse of TimeAtIndex and returns a fractional index; open times must be ascending for
        /// the search below.
        /// </summary>
        public static double IndexAtTime(IReadOnlyList<Bar> bars, long time)
        {
            if (bars is null || bars.Count == 0) return 0;
            if (bars.Count == 1) return 0;
            if (time <= bars[0].OpenTime)
            {
                // Before the first bar the result is negative. Unlike TimeAtIndex, a non-positive
                // gap returns 0 instead of falling back to an average.
                double headStep = bars[1].OpenTime - bars[0].OpenTime;
                if (headStep <= 0) return 0;
                return (time - bars[0].OpenTime) / headStep;
            }
            if (time >= bars[^1].OpenTime)
            {
                double tailStep = bars[^1].OpenTime - bars[^2].OpenTime;
                if (tailStep <= 0) return bars.Count - 1;
                return bars.Count - 1 + (time - bars[^1].OpenTime) / tailStep;
            }
            // Keeps bars[lo].OpenTime <= time < bars[hi].OpenTime until lo and hi are adjacent.
            // Example: times 0, 60, 120, 180 and time 90 end with lo 1, hi 2 and result 1.5.
            int lo = 0, hi = bars.Count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (bars[mid].OpenTime <= time) lo = mid;
                else hi = mid;
            }
            double span = bars[hi].OpenTime - bars[lo].OpenTime;
            // Duplicate open times give a zero span, so lo is returned.
            if (span <= 0) return lo;
            return lo + (time - bars[lo].OpenTime) / span;
        }

        /// <summary>
        /// Gives y on the line through two points at x. Example: (0,0) to (10,20) at x 5 gives 10.
        /// A vertical segment returns y1.
        /// </summary>
        public static double YOnSegment(double x1, double y1, double x2, double y2, double x) =>
            x2 != x1 ? y1 + (y2 - y1) * (x - x1) / (x2 - x1) : y1;

        /// <summary>
        /// Averages the gap over the whole list, returning 60 when there are fewer than two bars or
        /// the average is not positive.
        /// </summary>
        private static double AverageStep(IReadOnlyList<Bar> bars)
        {
            if (bars.Count < 2) return 60;
            double avg = (double)(bars[^1].OpenTime - bars[0].OpenTime) / (bars.Count - 1);
            return avg > 0 ? avg : 60;
        }
    }
}
