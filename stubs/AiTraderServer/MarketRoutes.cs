// Stands in for the vendor server's market data (/api/market-data/*, MarketDataApiClient, in the
// compact batch form of 002_AiTraderProtocol) and its published analysis (/api/market-analysis/*,
// MarketAnalysisApiClient, with calendar follow's session and strategies). The bars of the seed
// file's symbols are computed from the clock (a fixed sum of waves around each base price), so every
// closed M5 bar is one new revision.
using AiTrader.Protocol;
using static AiTraderServer.AiTraderServerHost;

namespace AiTraderServer;

internal static class MarketRoutes
{
    private const string SourceId = "stand-in", TimeBasis = "broker_server_time";
    private const int Step = 300;
    private static readonly TimeSpan HistoryDepth = TimeSpan.FromDays(400);

    private static int Seconds(string timeframe) => timeframe switch
    {
        "M1" => 60, "M5" => 300, "M15" => 900, "M30" => 1800, "H1" => 3600, "H4" => 14400, "D1" => 86400,
        _ => 0,
    };

    private static double Price(SeedSymbol s, long t) =>
        s.BasePrice * (1 + 0.02 * Math.Sin(t / 259_200.0) + 0.006 * Math.Sin(t / 20_000.0 + 1) + 0.0015 * Math.Sin(t / 1_700.0 + 2));

    /// <summary>The bar opening at <paramref name="open"/>, formed up to <paramref name="cutoff"/>.</summary>
    private static MarketCandleDto Candle(SeedSymbol s, int seconds, long open, long cutoff)
    {
        double o = Price(s, open), c = Price(s, Math.Min(open + seconds, cutoff));
        var wick = s.BasePrice * 0.0004 * (1 + Math.Abs(Math.Sin(open / 977.0))) * Math.Sqrt(seconds / 300.0);
        double R(double v) => Math.Round(v, s.Digits);
        return new(open, R(o), R(Math.Max(o, c) + wick), R(Math.Min(o, c) - wick), R(c), 50 + open / seconds % 450);
    }

    /// <summary>The last <paramref name="count"/> bars opening before <paramref name="before"/>, oldest
    /// first, none older than the history depth.</summary>
    internal static List<MarketCandleDto> Bars(SeedSymbol s, string timeframe, long cutoff, int count, long? before = null)
    {
        var seconds = Seconds(timeframe);
        var last = (Math.Min(before ?? cutoff, cutoff) - 1) / seconds * seconds;
        var first = Math.Max(last - (long)(count - 1) * seconds, cutoff - (long)HistoryDepth.TotalSeconds);
        var bars = new List<MarketCandleDto>();
        for (var open = first / seconds * seconds; open <= last; open += seconds)
            if (open >= first) bars.Add(Candle(s, seconds, open, cutoff));
        return bars;
    }

    internal static long Cutoff(ServerState state) => state.Clock.GetUtcNow().ToUnixTimeSeconds() / Step * Step;

    internal static SeedSymbol? Find(ServerState state, string? symbol) => state.Seed.Symbols.FirstOrDefault(s =>
        string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase));

    internal static MarketBarBatchDto Batch(SeedSymbol s, long cutoff)
    {
        var frames = MarketBarTimeframes.Server
            .Select(tf => new MarketBarFrameDto(tf, Bars(s, tf, cutoff, MarketBarTimeframes.RequiredCount(tf)))).ToList();
        var at = DateTimeOffset.FromUnixTimeSeconds(cutoff).UtcDateTime;
        var bid = frames[0].Bars[^1].Close;
        return new(1, SourceId, $"{s.Symbol}-{cutoff}", s.Symbol, s.Digits, TimeBasis, at.AddSeconds(-Step), at, frames,
            new MarketQuoteDto(bid, Math.Round(bid + s.Spread, s.Digits), null, at));
    }

    internal sealed record Reading(string Direction, int Confidence, double Last, double Average, double Atr,
        double Support, double Resistance, double Strength);

    /// <summary>Reads a trend from bars: the last close against the mean of the last 20, in units of
    /// the mean bar range (0.5 or more is a direction), with the range's low and high as levels.</summary>
    internal static Reading Read(IReadOnlyList<MarketCandleDto> bars)
    {
        var recent = bars.TakeLast(20).ToList();
        var last = recent[^1].Close;
        var average = recent.Average(b => b.Close);
        var atr = Math.Max(recent.TakeLast(14).Average(b => b.High - b.Low), 1e-9);
        var strength = (last - average) / atr;
        var direction = strength >= 0.5 ? "BUY" : strength <= -0.5 ? "SELL" : "HOLD";
        return new(direction, (int)Math.Round(Math.Clamp(50 + 15 * Math.Abs(strength), 50, 95)), last, average, atr,
            recent.Min(b => b.Low), recent.Max(b => b.High), strength);
    }

    public static void Map(RouteGroupBuilder open, RouteGroupBuilder auth, ServerState state)
    {
        var start = Cutoff(state);
        var gen = "g" + start;
        long Revision(long cutoff) => (cutoff - start) / Step;
        MarketDataSnapshotDto Snapshot(SeedSymbol s, long cutoff, string requested) =>
            new(Batch(s, cutoff), MarketHours.Default, state.Now, requested) { Generation = gen, Revision = Revision(cutoff) };

        open.MapGet("/api/market-data/current", (string symbol) =>
            Find(state, symbol) is { } s ? Results.Json(Snapshot(s, Cutoff(state), symbol)) : Error("不支持的品种", 404));
        // A delta names the frames whose bars changed since the client's revision of this
        // generation; anything else (another start of the stand-in, no revision) asks for a resync.
        open.MapGet("/api/market-data/updates", (string symbol, string? generation, long? revision) =>
        {
            if (Find(state, symbol) is not { } s) return Error("不支持的品种", 404);
            var cutoff = Cutoff(state);
            var snapshot = Snapshot(s, cutoff, symbol);
            var counts = snapshot.Batch.Timeframes.ToDictionary(f => f.Timeframe, f => f.Bars.Count);
            if (generation != gen || revision is not { } from || from > Revision(cutoff))
                return Results.Json(new MarketDataUpdateDto("snapshot", gen, revision ?? 0, Revision(cutoff), snapshot, counts, null, symbol));
            var before = Batch(s, start + from * Step).Timeframes.ToDictionary(f => f.Timeframe, f => f.Bars);
            var changes = snapshot.Batch.Timeframes.Where(f => !f.Bars.SequenceEqual(before[f.Timeframe]))
                .Select(f => new MarketDataFrameUpdateDto(f.Timeframe, f.Bars)).ToList();
            return Results.Json(new MarketDataUpdateDto("delta", gen, from, Revision(cutoff), snapshot, counts, changes, symbol));
        });
        auth.MapGet("/api/market-data/source", (string symbol) =>
            Results.Json(new MarketSourceDto(symbol, Find(state, symbol)?.Symbol)));
        auth.MapGet("/api/market-data/analysis-schedule", (string symbol, bool? localMarket) =>
        {
            var s = Find(state, symbol);
            if (s is null && localMarket != true) return Error(AnalysisScheduleMessages.Unavailable, 404);
            var now = state.Clock.GetUtcNow();
            var isOpen = !MarketHours.IsClosed(MarketHours.Default, now);
            return Results.Json(new AnalysisScheduleStatus(symbol, s?.Symbol ?? symbol, isOpen, now,
                isOpen ? now + MarketHours.TimeUntilClose(MarketHours.Default, now) : null));
        });
        auth.MapGet("/api/market-data/history", (string symbol, string sourceId, string timeframe, long before, int limit) =>
        {
            if (Find(state, symbol) is not { } s || sourceId != SourceId || s.Symbol != symbol)
                return Error("该来源没有历史数据", 404);
            if (!MarketBarTimeframes.All.Contains(timeframe) || limit <= 0) return Error("周期或条数无效");
            var cutoff = Cutoff(state);
            var bars = Bars(s, timeframe, cutoff, Math.Min(limit, MarketBarHistoryValidation.MaximumPageSize), before);
            var hasMore = bars.Count > 0 && bars[0].OpenTime - Seconds(timeframe) >= cutoff - (long)HistoryDepth.TotalSeconds;
            return Results.Json(new MarketBarHistoryPageDto(SourceId, s.Symbol, timeframe, s.Digits, TimeBasis, before, bars, hasMore));
        });

        // Analyses are published on the hour from the bars formed by then.
        MarketAnalysisHistoryItemDto Analysis(SeedSymbol s, string timeframe, long at)
        {
            var reading = Read(Bars(s, timeframe, at, 30));
            return new(DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime, timeframe, Enum.Parse<MarketDirection>(reading.Direction),
                reading.Confidence, $"{timeframe} {reading.Direction}: 收盘 {reading.Last} / 均价 {Math.Round(reading.Average, s.Digits)}",
                reading.Last, s.Symbol, s.Symbol);
        }
        IResult Latest(string symbol)
        {
            if (Find(state, symbol) is not { } s) return Error("该品种暂无分析", 404);
            var at = Cutoff(state) / 3600 * 3600;
            var items = MarketTimeframes.All.Select(tf => Analysis(s, tf, at)).ToList();
            return Results.Json(new MarketAnalysisLatestDto(s.Symbol, items[0].AnalysisAtUtc,
                string.Join("；", items.Select(i => i.Summary)),
                items.ToDictionary(i => i.Timeframe, i => new MarketAnalysisTimeframeResultDto(i.Direction, i.Confidence, i.AnalysisPoint)),
                items[0].AnalysisPoint, symbol, at / 3600));
        }
        open.MapGet("/api/market-analysis/symbols", () => Results.Json(state.Seed.Symbols.Select(s => new MarketAnalysisSymbolDto(s.Symbol))));
        open.MapGet("/api/market-analysis/current", (string symbol) => Latest(symbol));
        open.MapGet("/api/market-analysis/follow", (string symbol) => Latest(symbol));
        // Calendar follow: the customer its runs are kept under, and the strategy each symbol offers
        // (the stand-in's own: open when H1 and H4 of the analysis above agree at 65 or more).
        auth.MapGet("/api/market-analysis/follow/session", (HttpContext c) => Results.Json(new CalendarFollowSession(Me(c).Id)));
        auth.MapGet("/api/market-analysis/follow/strategies", (string symbol, HttpContext c) => Find(state, symbol) is { } s
            ? Results.Json(new CalendarFollowStrategyCatalog(Me(c).Id, s.Symbol, [new CalendarFollowStrategyOption(1, 1,
                "H1 + H4 同向", ["H1", "H4"], 65, 0, false, CalendarFollowStrategyOption.MinimumTrailingTriggerPoints)]))
            : Error("该品种暂无日历策略", 404));
        open.MapGet("/api/market-analysis/history", (string symbol, string timeframe, int limit, DateTime? before) =>
        {
            if (Find(state, symbol) is not { } s || !MarketTimeframes.All.Contains(timeframe)) return Error("该品种暂无分析", 404);
            var latest = Math.Min(Cutoff(state), before is { } b ? new DateTimeOffset(b.ToUniversalTime()).ToUnixTimeSeconds() - 1 : long.MaxValue) / 3600 * 3600;
            return Results.Json(Enumerable.Range(0, Math.Clamp(limit, 1, 200)).Select(k => Analysis(s, timeframe, latest - k * 3600L)).ToList());
        });
    }
}
