/*
 * Builds multi-timeframe candle snapshots for one MT5 symbol from the EA bridge, and serves pages
 * of older history on demand. CaptureAsync reads the current account, symbol and files directory
 * as a context. It then fetches and validates bars for every timeframe in MarketBarTimeframes.All.
 * After the first full backfill it fetches only a few recent bars and merges them into the cached
 * previous batch. That cache and its identity are shared state: an identity change or a merge that
 * cannot line up discards the cache, so the next call backfills again.
 */
using AiTrader.Models;
using AiTrader.Protocol;

namespace AiTrader.Services;

public sealed class EaMarketDataCollector
{
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(300);
    public static readonly TimeSpan BridgeTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Upper bound on bars kept per timeframe after recent bars are merged into the cached batch;
    /// TakeLast drops the oldest first.
    /// </summary>
    internal const int BackfillCount = 5_000;
    /// <summary>
    /// Bars requested per timeframe once a cached batch exists; the merge check below needs them to
    /// reach back to the cached last bar.
    /// </summary>
    internal const int RecentCount = 3;
    public const string SourceId = "mcp-local";

    private readonly Func<EaMarketContext?> _readContext;
    private readonly Func<AnalysisIdentity, string, int, CancellationToken, Task<BarsPayload>> _readBars;
    private readonly Func<AnalysisIdentity, int, CancellationToken, Task<RecentBarsPayload>> _readRecent;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Last committed batch and the identity it belongs to. They are set only after a capture fully
    /// validates, and cleared on identity change or a failed merge.
    /// </summary>
    private MarketBarBatchDto? _previous;
    private AnalysisIdentity? _previousIdentity;
    /// <summary>
    /// Reentrancy flag that is 1 while a capture runs; overlapping calls get null instead of
    /// waiting.
    /// </summary>
    private int _busy;
    private readonly Mt5Bridge? _bridge;

    public bool IsConnected => _bridge?.Mcp is { IsConnected: true };
    public string? ConnectionId => _bridge?.Mcp?.ConnectionId;

    public EaMarketDataCollector(Mt5Bridge bridge, StatusPoller poller)
        : this(
            () => ReadContext(bridge, poller),
            (identity, timeframe, count, ct)
                => bridge.RequestAnalysisBarsAsync(identity.FilesDir, timeframe, count, BridgeTimeout, ct),
            (identity, count, ct)
                => bridge.RequestRecentBarsAsync(identity.FilesDir, count, BridgeTimeout, ct),
            () => DateTime.UtcNow)
    {
        // Only this constructor sets _bridge. Without it, IsConnected is false, batch ids carry no
        // files-directory prefix, and ReadHistoryAsync throws.
        _bridge = bridge;
    }

    internal EaMarketDataCollector(
        Func<EaMarketContext?> readContext,
        Func<AnalysisIdentity, string, int, CancellationToken, Task<BarsPayload>> readBars,
        Func<AnalysisIdentity, int, CancellationToken, Task<RecentBarsPayload>> readRecent,
        Func<DateTime> utcNow)
    {
        _readContext = readContext;
        _readBars = readBars;
        _readRecent = readRecent;
        _utcNow = utcNow;
    }

    public async Task<MarketDataSnapshotDto?> CaptureAsync(string symbol, CancellationToken ct)
    {
        // Atomically claims the flag. If another capture already holds it, this call returns null
        // before the try, so the finally block does not release someone else's claim.
        if (Interlocked.Exchange(ref _busy, 1) != 0) return null;
        try
        {
            var context = _readContext();
            // Symbols are compared after RequestSymbol normalisation and ignoring case, so a
            // snapshot is built only for the symbol the EA currently reports.
            if (context is null || !string.Equals(
                    MarketSymbolCompatibility.RequestSymbol(context.Identity.Symbol),
                    MarketSymbolCompatibility.RequestSymbol(symbol),
                    StringComparison.OrdinalIgnoreCase))
                return null;
            var identity = context.Identity;
            var previous = _previous;
            // A different account, symbol or files directory makes the cached bars unusable, so
            // they are dropped and this call backfills in full.
            if (_previousIdentity != identity)
                previous = _previous = null;
            var frames = new List<MarketBarFrameDto>();
            var acquisitionFrom = _utcNow();
            // One recent-batch request covering all timeframes is used only when a cache exists
            // and the EA reports ReaderBatch 1; otherwise each timeframe is fetched separately
            // below.
            var recent = previous is null || !context.SupportsRecentBatch
                ? null
                : await _readRecent(identity, RecentCount, ct).ConfigureAwait(false);
            // The batch reply must come from the same MT5 account, since its bars are merged into
            // this account's cache.
            if (recent is not null && recent.Mt5Account != identity.Mt5Account)
                throw new InvalidDataException("MCP 多周期数据账号不匹配");
            // Precision comes from the first timeframe, and ValidatePayload requires every later
            // payload to report the same digits.
            int? digits = null;
            foreach (var timeframe in MarketBarTimeframes.All)
            {
                ct.ThrowIfCancellationRequested();
                // The identity is rechecked before each timeframe because every await can span an
                // account or symbol switch in the terminal.
                EnsureCurrent(identity);
                var matchingRecent = recent?.Frames
                    .SingleOrDefault(frame => frame.Timeframe == timeframe);
                // Once a batch reply is in use, a missing timeframe is an error rather than a
                // fallback to a per-timeframe request.
                if (recent is not null && matchingRecent is null)
                    throw new InvalidDataException($"MCP 缺少 {timeframe} K 线");
                // A full backfill asks for RequiredCount bars and incremental mode asks for
                // RecentCount; the same number is the minimum ValidatePayload accepts.
                var payload = matchingRecent ?? await _readBars(
                    identity, timeframe,
                    previous is null
                        ? MarketBarTimeframes.RequiredCount(timeframe)
                        : RecentCount,
                    ct).ConfigureAwait(false);
                ValidatePayload(
                    payload, identity, timeframe, digits,
                    previous is null
                        ? MarketBarTimeframes.RequiredCount(timeframe)
                        : RecentCount);
                digits = payload.Digits;
                var fresh = payload.Bars.Select(b => new MarketCandleDto(
                    b.OpenTime, b.Open, b.High, b.Low, b.Close, b.Volume)).ToArray();
                if (previous is not null)
                {
                    var existing = previous.Timeframes
                        .Single(frame => frame.Timeframe == timeframe).Bars;
                    // Fresh bars must overlap the cached tail. If the cached last open time is
                    // 100, fresh bars 90, 100, 110 pass. Fresh bars starting at 110 could hide a
                    // gap, and fresh bars ending at 90 went backwards. Either case, or changed
                    // digits, drops the cache and returns null.
                    if (previous.Digits != digits!.Value ||
                        fresh[0].OpenTime > existing[^1].OpenTime ||
                        fresh[^1].OpenTime < existing[^1].OpenTime)
                    {
                        _previous = null;
                        return null;
                    }
                    // Fresh bars follow the existing ones, so Last picks the fresh version of a
                    // repeated open time. In the example, bar 100 is replaced and 110 is appended,
                    // then anything beyond BackfillCount is trimmed from the oldest end.
                    fresh = existing.Concat(fresh)
                        .GroupBy(b => b.OpenTime)
                        .Select(group => group.Last())
                        .OrderBy(b => b.OpenTime)
                        .TakeLast(BackfillCount)
                        .ToArray();
                }
                frames.Add(new MarketBarFrameDto(timeframe, fresh));
            }
            // Final identity check; the context it returns supplies the quote when the batch reply
            // carried none.
            var currentContext = EnsureCurrent(identity);
            var acquisitionTo = _utcNow();
            // With MCP attached, the id is prefixed by the files directory, so ReadHistoryAsync
            // can tell which terminal produced a batch.
            var batchId = (_bridge?.Mcp is not null ? identity.FilesDir + ":" : "") + Guid.NewGuid().ToString("N");
            var batch = new MarketBarBatchDto(
                1, SourceId, batchId, identity.Symbol,
                digits!.Value, "broker_server_time",
                acquisitionFrom, acquisitionTo, frames,
                recent?.Quote ?? currentContext.Quote);
            MarketBarBatchValidation.Validate(batch);
            // Cancellation is honoured before the cache is written, so a cancelled capture leaves
            // the previous batch in place.
            ct.ThrowIfCancellationRequested();
            _previous = batch; _previousIdentity = identity;
            return new MarketDataSnapshotDto(
                batch, MarketHours.Default, acquisitionTo, symbol);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>
    /// Re-reads the context and passes it, with the identity taken at the start, to
    /// AnalysisMarketDataSource.EnsureIdentity; the freshly read context is returned.
    /// </summary>
    private EaMarketContext EnsureCurrent(AnalysisIdentity expected)
    {
        var current = _readContext();
        AnalysisMarketDataSource.EnsureIdentity(expected, current?.Identity);
        return current!;
    }

    /// <summary>
    /// Fetches one page of bars older than before, but only for a source batch this collector
    /// produced for the currently attached symbol and files directory. Digits must match the
    /// source, and no minimum bar count applies.
    /// </summary>
    public async Task<MarketBarHistoryPageDto> ReadHistoryAsync(
        MarketBarBatchDto source, string timeframe, long before, int limit, CancellationToken ct)
    {
        var context = _readContext() ?? throw new InvalidOperationException("MT5 未连接，历史补抓暂不可用");
        if (_bridge == null || !string.Equals(
                MarketSymbolCompatibility.RequestSymbol(context.Identity.Symbol),
                MarketSymbolCompatibility.RequestSymbol(source.Symbol),
                StringComparison.OrdinalIgnoreCase)
            || source.SourceId != SourceId
            || (_bridge.Mcp is not null && !source.BatchId.StartsWith(
                context.Identity.FilesDir + ":", StringComparison.Ordinal)))
            throw new InvalidOperationException("历史补抓的 MT5 品种或行情来源已切换");
        var payload = await _bridge.RequestHistoryBarsAsync(
            context.Identity.FilesDir, timeframe, before, limit, BridgeTimeout, ct).ConfigureAwait(false);
        EnsureCurrent(context.Identity);
        ValidatePayload(payload, context.Identity, timeframe, source.Digits, 0);
        var page = new MarketBarHistoryPageDto(
            SourceId, payload.Symbol, timeframe, payload.Digits, source.TimeBasis, before,
            payload.Bars.Select(b => new MarketCandleDto(
                b.OpenTime, b.Open, b.High, b.Low, b.Close, b.Volume)).ToArray(),
            payload.HasMore!.Value);
        MarketBarHistoryValidation.Validate(page, source, timeframe, before, limit);
        return page;
    }

    private static void ValidatePayload(
        BarsPayload payload, AnalysisIdentity identity, string timeframe,
        int? digits, int minimum)
    {
        // Any non-blank EA error text fails the whole payload.
        if (!string.IsNullOrWhiteSpace(payload.Error))
            throw new InvalidDataException(timeframe + " EA 取数失败：" + payload.Error);
        // Digits must lie in 0–10 and, once an earlier timeframe has set them, equal that value.
        if (payload.Mt5Account != identity.Mt5Account || payload.Symbol != identity.Symbol || payload.Timeframe != timeframe ||
            payload.Digits is < 0 or > 10 || digits is { } d && payload.Digits != d ||
            payload.Bars.Count < minimum)
            throw new InvalidDataException(timeframe + " EA K 线身份、精度或根数不匹配");
        // Open times must strictly increase and, because last starts at 0, be positive. Each bar
        // needs finite prices, non-negative volume and a range that contains open and close; for
        // example, open 1.2, close 1.3 and low 1.25 fails.
        long last = 0;
        foreach (var bar in payload.Bars)
        {
            if (bar.OpenTime <= last || !double.IsFinite(bar.Open) || !double.IsFinite(bar.High) ||
                !double.IsFinite(bar.Low) || !double.IsFinite(bar.Close) || bar.Volume < 0 ||
                bar.Low > Math.Min(bar.Open, bar.Close) || bar.High < Math.Max(bar.Open, bar.Close) ||
                bar.Low > bar.High)
                throw new InvalidDataException(timeframe + " EA 返回非法 K 线");
            last = bar.OpenTime;
        }
    }

    private static EaMarketContext? ReadContext(Mt5Bridge bridge, StatusPoller poller)
    {
        // FilesDir is read before and after polling; a change in between means the snapshot may
        // belong to another terminal, so no context is returned.
        var filesDir = bridge.FilesDir;
        var snapshot = filesDir == null ? null : poller.ReadNow();
        if (snapshot is not { PositionsAvailable: true } ||
            bridge.FilesDir != filesDir) return null;
        var now = DateTime.UtcNow;
        DateTime? quoteTime = null;
        // Out-of-range Unix seconds leave quoteTime null instead of failing the read.
        try
        {
            if (snapshot.Quote.Time > 0)
                quoteTime = DateTimeOffset.FromUnixTimeSeconds(snapshot.Quote.Time).UtcDateTime;
        }
        catch (ArgumentOutOfRangeException) { }
        // ATR is kept only when positive and finite, and the whole quote is dropped if
        // MarketQuoteDto reports it invalid.
        var quote = new MarketQuoteDto(
            snapshot.Quote.Bid, snapshot.Quote.Ask,
            snapshot.AtrH1 > 0 && double.IsFinite(snapshot.AtrH1) ? snapshot.AtrH1 : null,
            now, quoteTime);
        // SupportsRecentBatch is true only when the snapshot reports ReaderBatch equal to 1.
        return new EaMarketContext(new AnalysisIdentity(
            snapshot.Account.Login, snapshot.Symbol, filesDir),
            snapshot.ReaderBatch == 1, quote.IsValid ? quote : null);
    }
}
