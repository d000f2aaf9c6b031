/*
 * Holds dashboard protocol types: a time-weighted return result whose IsAvailable property checks
 * that the fields agree with each other, a market direction enum written to JSON as strings, and
 * an order source enum. A result only counts as usable when its version, method, status, headline
 * percent and sample series all match.
 */
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>时间加权收益率（TWR）计算结果。</summary>
public sealed record TimeWeightedGrowthResult
{
    public const int CurrentVersion = 1;
    public const string MethodName = "TWR";

    public int Version { get; init; }

    public string Method { get; init; } = "";

    public string Status { get; init; } = "unavailable";

    public string Reason { get; init; } = "缺少完整资金流与可信估值";

    public double? Percent { get; init; }

    public DateTime? StartedAtUtc { get; init; }

    public DateTime? EndedAtUtc { get; init; }

    public IReadOnlyList<TimeWeightedGrowthPoint> Points { get; init; } = Array.Empty<TimeWeightedGrowthPoint>();

    /// <summary>结果是否完整可用：版本、方法、状态、采样点与首尾时间均一致。</summary>
    [JsonIgnore]
    public bool IsAvailable
    {
        get
        {
            // The default values (Version 0, empty Method, Status "unavailable") fail here, so a
            // result built with no fields set is never available.
            if (Version != CurrentVersion || Method != MethodName || Status != "available")
                return false;
            if (Percent is not { } percent || !double.IsFinite(percent))
                return false;
            if (Points is null || Points.Count < 2)
                return false;
            // One null, non-UTC or non-finite point, or one below -100 percent, rejects the whole
            // series.
            if (Points.Any(p => p is null ||
                                p.SampledAtUtc.Kind != DateTimeKind.Utc ||
                                p.Equity < 0 ||
                                p.Percent < -100 ||
                                !double.IsFinite(p.Equity) ||
                                !double.IsFinite(p.Percent)))
                return false;

            var first = Points[0];
            var last = Points[Points.Count - 1];
            if (StartedAtUtc != first.SampledAtUtc || EndedAtUtc != last.SampledAtUtc)
                return false;
            // The series must start at 0% and end at exactly the headline percent, e.g. Percent
            // 12.5 needs the last point's Percent to be 12.5.
            if (first.Percent != 0 || last.Percent != percent)
                return false;

            for (var i = 1; i < Points.Count; i++)
            {
                // Sample times must strictly increase, so two samples at the same time make the
                // result unavailable.
                if (Points[i].SampledAtUtc <= Points[i - 1].SampledAtUtc)
                    return false;
            }

            // A zero starting equity is rejected as a base for growth.
            return first.Equity > 0 && EndedAtUtc > StartedAtUtc;
        }
    }
}

/// <summary>市场方向。</summary>
[JsonConverter(typeof(JsonStringEnumConverter<MarketDirection>))]
public enum MarketDirection
{
    BUY,
    SELL,
    HOLD,
    // Earlier names of BUY and SELL; serialization keeps writing BUY and SELL.
    Long = BUY, Short = SELL, Bullish = BUY, Bearish = SELL
}

/// <summary>订单来源。</summary>
public enum OrderSource
{
    /// <summary>
    /// All has value 0, so an unset OrderSource field is All.
    /// </summary>
    All,
    AiOrder,
    AiLayout,
    Strategy,
    Copy,
    Other,
    Calendar
}
