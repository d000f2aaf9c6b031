using System.Text.Json.Serialization;
using AiTrader.Protocol;

namespace AiTrader.Models;

/// <summary>One candle; OpenTime is the broker wall-clock as Unix seconds.</summary>
public sealed record Bar(long OpenTime, double Open, double High, double Low, double Close, long Volume);

/// <summary>One timeframe of bars for one symbol, as the EA or MCP delivered it.</summary>
public sealed class BarsPayload
{
    public string? RequestId { get; set; }
    public long Mt5Account { get; set; }
    public string Symbol { get; set; } = "";
    public string Timeframe { get; set; } = "";
    public int Digits { get; set; }
    public string? Error { get; set; }
    /// <summary>History pages only: the open time the page ends before, and whether older bars remain.</summary>
    public long? BeforeOpenTime { get; set; }
    public bool? HasMore { get; set; }
    public IReadOnlyList<Bar> Bars { get; set; } = [];
}

/// <summary>The EA's bars.json as written: each bar is [openTime, open, high, low, close, volume].</summary>
public sealed class BarsPayloadRaw
{
    [JsonPropertyName("requestId")] public string? RequestId { get; set; }
    [JsonPropertyName("mt5Account")] public long Mt5Account { get; set; }
    [JsonPropertyName("symbol")] public string? Symbol { get; set; }
    [JsonPropertyName("timeframe")] public string? Timeframe { get; set; }
    [JsonPropertyName("digits")] public int Digits { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("beforeOpenTime")] public long? BeforeOpenTime { get; set; }
    [JsonPropertyName("hasMore")] public bool? HasMore { get; set; }
    [JsonPropertyName("bars")] public List<double[]?>? Bars { get; set; }
}

/// <summary>The request written to bars.flag; BeforeOpenTime asks for a history page.</summary>
public sealed record BarsQueryPayload(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("timeframe")] string Timeframe,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("beforeOpenTime"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    long? BeforeOpenTime = null);

/// <summary>Every analysis timeframe read in one pass, with the quote taken alongside.</summary>
public sealed record RecentBarsPayload(long Mt5Account, List<BarsPayload> Frames, MarketQuoteDto? Quote);

public static class AtrSeries
{
    /// <summary>
    /// Average true range of the newest <paramref name="period"/> bars, as MT5's ATR indicator
    /// computes it: the simple mean of max(high, previous close) - min(low, previous close).
    /// Bars are taken in open-time order; 0 when fewer than period + 1 bars are given.
    /// </summary>
    public static double Compute(Bar[] bars, int period)
    {
        if (period <= 0 || bars.Length < period + 1) return 0;
        var ordered = bars.OrderBy(b => b.OpenTime).ToArray();
        double sum = 0;
        for (int i = ordered.Length - period; i < ordered.Length; i++)
        {
            var previousClose = ordered[i - 1].Close;
            sum += Math.Max(ordered[i].High, previousClose) - Math.Min(ordered[i].Low, previousClose);
        }
        return sum / period;
    }
}
