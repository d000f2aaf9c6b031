/*
 * Holds one symbol's candlestick bars per timeframe as an immutable snapshot. Create builds it
 * from a server bar batch, trimming each selected timeframe to its analysis count. Validate
 * rechecks a snapshot parsed from local JSON against the requested timeframe list and the current
 * time. ToJson and FromJson round-trip with snake_case names, while ToAiJson emits a compacted
 * form without account or source identifiers.
 */
using AiTrader.Protocol;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AiTrader.Models;

public sealed record AnalysisMarketSnapshot(
    long Mt5Account,
    string Symbol,
    int Digits,
    DateTime StartedAtUtc,
    DateTime CapturedAtUtc,
    ImmutableArray<AnalysisTimeframe> Timeframes)
{
    public string? SourceId { get; init; }
    public string? SourceSymbol { get; init; }
    public string? BatchId { get; init; }
    public MarketQuoteDto? Quote { get; init; }
    /// <summary>
    /// Version is 2 only when BatchId is set, otherwise 1.
    /// </summary>
    public int Version => BatchId is null ? 1 : 2;
    public string TimeBasis => "broker_server_time";
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary => $"{Symbol} · {string.Join(" / ", Timeframes.Select(t => $"{t.Timeframe} {t.Count} 根"))} · {CapturedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}";

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
    public string ToAiJson()
    {
        // Serializing to a node lets fields be dropped and bars reshaped before output.
        var node = JsonSerializer.SerializeToNode(this, JsonOptions)!.AsObject();
        node.Remove("mt5_account");
        node.Remove("source_id");
        node.Remove("source_symbol");
        node.Remove("batch_id");
        var frames = node["timeframes"]!.AsArray();
        // Removing and re-adding timeframes places it after bar_columns in the output.
        node.Remove("timeframes");
        node["bar_columns"] = JsonSerializer.SerializeToNode(new[]{"open_time","open","high","low","close","tick_volume"});
        // Each bar becomes a positional array matching bar_columns, such as [open_time, open,
        // high, low, close, tick_volume]; indexes line up because frames was serialized from
        // Timeframes.
        for (var i=0;i<Timeframes.Length;i++)
            frames[i]!["bars"] = JsonSerializer.SerializeToNode(Timeframes[i].Bars.Select(b=>new object[]{b.OpenTime,b.Open,b.High,b.Low,b.Close,b.TickVolume}));
        node["timeframes"] = frames;
        return node.ToJsonString(JsonOptions);
    }
    public static AnalysisMarketSnapshot FromJson(string json)
        => JsonSerializer.Deserialize<AnalysisMarketSnapshot>(json, JsonOptions)
            ?? throw new JsonException("K 线快照为空");

    /// <summary>
    /// The snapshot must hold exactly the csv timeframes, each once and each in
    /// MarketBarTimeframes.Server, in any order.
    /// </summary>
    public void Validate(string csv, DateTime now)
    {
        var selected = csv.Split(',', StringSplitOptions.TrimEntries);
        if (Timeframes.IsDefaultOrEmpty ||
            selected.Length != Timeframes.Length ||
            selected.Distinct().Count() != selected.Length ||
            Timeframes.Select(f => f.Timeframe).Distinct().Count() != Timeframes.Length ||
            Timeframes.Any(f => !selected.Contains(f.Timeframe) ||
                !MarketBarTimeframes.Server.Contains(f.Timeframe)))
            throw new ArgumentException("本地 K 线快照周期、时间或报价无效");
        // Timestamps must be UTC, captured no earlier than started and at most five seconds past
        // now; a null Quote passes.
        if (Digits is < 0 or > 10 ||
            StartedAtUtc.Kind != DateTimeKind.Utc ||
            CapturedAtUtc.Kind != DateTimeKind.Utc ||
            CapturedAtUtc < StartedAtUtc ||
            CapturedAtUtc > now.AddSeconds(5) ||
            Quote?.IsValid == false)
            throw new ArgumentException("本地 K 线快照周期、时间或报价无效");
        foreach (var frame in Timeframes)
        {
            if (frame.Bars.IsDefaultOrEmpty ||
                frame.Count != MarketBarTimeframes.AnalysisCount(frame.Timeframe))
                throw new ArgumentException("本地 K 线快照根数不足");
            // Starting at 0 forces the first OpenTime to be positive and later ones to strictly
            // increase.
            long previous = 0;
            for (var i=0;i<frame.Count;i++)
            {
                var b=frame.Bars[i];
                // Prices must be finite and positive, with High and Low bracketing both Open and
                // Close.
                if (b.OpenTime <= previous || b.TickVolume < 0 ||
                    new[]{b.Open,b.High,b.Low,b.Close}.Any(v=>!double.IsFinite(v) || v<=0) ||
                    b.High < Math.Max(b.Open,b.Close) || b.Low > Math.Min(b.Open,b.Close))
                    throw new ArgumentException("本地 K 线快照价格或顺序无效");
                previous = b.OpenTime;
            }
        }
    }

    public static AnalysisMarketSnapshot Create(
        MarketBarBatchDto batch,
        long account,
        string symbol,
        string csv,
        DateTime now)
    {
        // The batch is checked before any of its fields are read.
        MarketBarBatchValidation.Validate(batch);
        if (batch.CapturedToUtc > now.AddSeconds(5))
            throw new InvalidOperationException("行情采集时间晚于当前时间，请检查时钟");
        var selected = csv.Split(',', StringSplitOptions.TrimEntries);
        if (selected.Length == 0 || selected.Distinct(StringComparer.Ordinal).Count()!=selected.Length ||
            selected.Any(tf=>!MarketBarTimeframes.Server.Contains(tf)) ||
            selected.Any(tf=>!batch.Timeframes.Any(f=>f.Timeframe==tf)))
            throw new ArgumentException("实时分析仅支持 M5、M15、M30、H1、H4、D1，请修改周期方案");
        // Frames follow the reverse of their position in MarketBarTimeframes.All, not the csv
        // order.
        var ordered=selected.OrderByDescending(tf=>MarketBarTimeframes.All.ToList().IndexOf(tf));
        var frames=ordered.Select(tf=>
        {
            // Single throws if the batch holds this timeframe twice; TakeLast keeps at most
            // AnalysisCount bars from the end.
            var exact=batch.Timeframes.Single(f=>f.Timeframe==tf).Bars.TakeLast(MarketBarTimeframes.AnalysisCount(tf)).ToArray();
            var bars=ImmutableArray.CreateBuilder<AnalysisBar>(exact.Length);
            foreach(var b in exact)bars.Add(new(b.OpenTime,b.Open,b.High,b.Low,b.Close,b.TickVolume));
            return new AnalysisTimeframe(tf,bars.MoveToImmutable());
        }).ToImmutableArray();
        // Batch provenance is copied into the init properties, so a non-null BatchId yields
        // Version 2.
        return new(account,symbol,batch.Digits,batch.CapturedFromUtc,batch.CapturedToUtc,frames)
        {
            SourceId=batch.SourceId,SourceSymbol=batch.Symbol,BatchId=batch.BatchId,Quote=batch.Quote
        };
    }
}
