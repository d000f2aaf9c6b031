/*
 * Turns market analysis history records into one row per analysis time, with one cell per
 * timeframe, a marker showing how the point moved against the previous row, and a flag for when
 * all six timeframes agree. Build sorts the groups oldest first so each row can compare with the
 * group before it, then reverses them so the newest rows come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AiTrader.Protocol;

namespace AiTrader.ViewModels;

public sealed class MarketCalendarRow
{
    public DateTime Time { get; }
    /// <summary>
    /// Time is treated as UTC whatever its Kind is, and it is shown in local time.
    /// </summary>
    public string TimeText => DateTime.SpecifyKind(Time, DateTimeKind.Utc).ToLocalTime().ToString("MM-dd HH:mm");
    public string PointText { get; }

    public string PointMarker { get; }

    public string PointColor { get; }

    public bool IsUnified { get; }

    public string UnifiedDirection { get; }

    public string UnifiedColor { get; }

    public string UnifiedConfidenceText { get; }

    public string Summary { get; }

    public MarketCalendarItem? M5 { get; }

    public MarketCalendarItem? M15 { get; }

    public MarketCalendarItem? M30 { get; }

    public MarketCalendarItem? H1 { get; }

    public MarketCalendarItem? H4 { get; }

    public MarketCalendarItem? D1 { get; }

    public MarketCalendarRow(DateTime time, IEnumerable<MarketAnalysisHistoryItemDto> items, double? previousPoint = null)
    {
        Time = time;
        // Records with a null timeframe fall under the empty key, and a duplicate timeframe keeps
        // only its first record.
        var timeframes = items.GroupBy(x => x.Timeframe ?? "")
            .ToDictionary(g => g.Key, g => new MarketCalendarItem(g.First()));
        // This throws on an empty sequence; Build only passes non-empty groups.
        var first = items.First();
        PointText = new MarketCalendarItem(first).PointText;
        // This is null when either point is missing, which gives no marker and a grey colour;
        // equal points give a dot.
        var pointDelta = first.AnalysisPoint.HasValue && previousPoint.HasValue ? first.AnalysisPoint.Value.CompareTo(previousPoint.Value) : (int?)null;
        PointMarker = pointDelta switch
        {
            > 0 => "▲",
            < 0 => "▼",
            _ when pointDelta is not null => "●",
            _ => ""
        };
        PointColor = pointDelta switch
        {
            > 0 => "#F06470",
            < 0 => "#32C997",
            _ => "#9099AA"
        };
        Summary = first.Summary;
        M5 = timeframes.GetValueOrDefault("M5");
        M15 = timeframes.GetValueOrDefault("M15");
        M30 = timeframes.GetValueOrDefault("M30");
        H1 = timeframes.GetValueOrDefault("H1");
        H4 = timeframes.GetValueOrDefault("H4");
        D1 = timeframes.GetValueOrDefault("D1");

        var all = new[] { M5, M15, M30, H1, H4, D1 };
        // A missing timeframe makes its direction null, so unified needs all six present and
        // pointing the same way; that is what keeps M5! and x! below non-null.
        IsUnified = all.All(x => x?.Source.Direction == MarketDirection.Bullish) || all.All(x => x?.Source.Direction == MarketDirection.Bearish);

        UnifiedDirection = IsUnified ? M5!.DirectionText : "";
        UnifiedColor = IsUnified ? M5!.DirectionColor : "#9099AA";
        UnifiedConfidenceText = !IsUnified ? "" : $"置信度 {all.Average(x => x!.Source.Confidence):0.00}%";
    }
    public static IReadOnlyList<MarketCalendarRow> Build(IEnumerable<MarketAnalysisHistoryItemDto> items)
    {
        var groups = items.Where(x => x.AnalysisAtUtc is not null)
            .GroupBy(x => x.AnalysisAtUtc!.Value)
            .OrderBy(g => g.Key)
            .ToArray();

        return groups.Select((g, index) =>
        {
            // For groups at 10:00 and 10:05, the 10:05 row compares with the 10:00 group's first
            // point, and the oldest row gets null.
            var previousPoint = index > 0 ? groups[index - 1].First().AnalysisPoint : (double?)null;
            return new MarketCalendarRow(g.Key, g, previousPoint);
        }).Reverse().ToArray();
    }
}
