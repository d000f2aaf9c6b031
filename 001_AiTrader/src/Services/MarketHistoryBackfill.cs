/*
 * Walks backwards through the timeframes of one batch, fetching a single history page per
 * StepAsync call, validating and caching it, and recording how far each timeframe is covered.
 * Progress lives in fields between calls: the current timeframe, cursor, bar count and shortfalls.
 * It restarts when the selection version or the batch's source key changes. After the last
 * timeframe, a status is reported and the next pass waits 60 minutes, or 5 if any timeframe fell
 * short.
 */
using AiTrader.Services.Data;
using AiTrader.Protocol;
namespace AiTrader.Services;

public sealed class MarketHistoryBackfill
{
    private readonly ServerMarketCache _cache;
    private readonly Func<MarketBarBatchDto, string, long, int,
        CancellationToken, Task<MarketBarHistoryPageDto>> _fetch;
    private readonly Func<DateTime> _utcNow;
    private string? _sourceKey;
    private int _frameIndex;
    private FrameWork? _work;
    private DateTime _nextPass;
    private readonly List<string> _unavailable = new();
    /// <summary>
    /// The version that current progress belongs to; -1 forces a reset on the first step.
    /// </summary>
    private long _version = -1;

    public MarketHistoryBackfill(
        ServerMarketCache cache,
        Func<MarketBarBatchDto, string, long, int,
            CancellationToken, Task<MarketBarHistoryPageDto>> fetch,
        Func<DateTime>? utcNow = null)
    {
        _cache = cache;
        _fetch = fetch;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public event Action<string, string>? StatusChanged;
    public event Action<string>? Error;

    public async Task StepAsync(string symbol, long version,
        MarketBarBatchDto batch, CancellationToken ct)
    {
        var source = batch;
        // Newline-joined source identity; a change in source, symbol, digits, time basis or
        // session restarts every timeframe.
        string key = source.SourceId + "\n" + source.Symbol + "\n" +
            source.Digits + "\n" + source.TimeBasis + "\n" +
            ServerMarketCache.LocalSession(source);
        if (_version != version || _sourceKey != key)
        {
            _version = version;
            _sourceKey = key;
            Reset();
        }
        // Once all timeframes are done, calls return until _nextPass and then begin a new pass.
        if (_frameIndex == source.Timeframes.Count)
        {
            if (_utcNow() < _nextPass) return;
            Reset();
        }

        string timeframe = source.Timeframes[_frameIndex].Timeframe;
        try
        {
            if (_work is null)
            {
                // Starts from the batch's first and last bar times; an empty bar list throws here
                // and is recorded as unavailable by the catch below.
                var bars = source.Timeframes.Single(f => f.Timeframe == timeframe).Bars;
                _work = new FrameWork(
                    timeframe, bars[0].OpenTime, bars[^1].OpenTime, bars.Count,
                    _cache.ReadHistoryCoverage(source, timeframe));
                SkipVerifiedCoverage(source, _work);
            }
            var work = _work;
            if (!work.Complete)
            {
                StatusChanged?.Invoke(symbol,
                    $"正在补抓 {symbol} {timeframe} 历史 K 线（已核对 {work.Count} 根）");
                // Requests up to one maximum page of bars before the cursor.
                var page = await _fetch(source, timeframe, work.Cursor, MarketBarHistoryValidation.MaximumPageSize, ct)
                    .ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                MarketBarHistoryValidation.Validate(
                    page, source, timeframe, work.Cursor, MarketBarHistoryValidation.MaximumPageSize);
                _cache.SaveHistoryPage(page, source);
                if (page.Bars.Count > 0)
                {
                    // The first bar of the page becomes the new cursor, and the count grows by the
                    // page size.
                    work.Cursor = page.Bars[0].OpenTime;
                    work.Count += page.Bars.Count;
                    // If the new cursor lands inside the stored covered range, progress jumps
                    // straight to the start of that range.
                    SkipVerifiedCoverage(source, work);
                    _cache.SaveHistoryCoverage(
                        source, timeframe, work.Cursor, work.Through);
                }
                // More pages remain, so the same timeframe continues on the next call.
                if (page.HasMore && !work.Complete) return;
                if (!work.Complete)
                    _unavailable.Add($"{timeframe}：上游历史不足，已取得 {work.Count} 根");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            _unavailable.Add(timeframe + "：" + exception.Message);
            Error?.Invoke($"{symbol} {timeframe} 历史补抓失败：{exception.Message}");
        }

        // Reached after completion, exhaustion or failure; in every case this timeframe is
        // finished.
        _work = null;
        _frameIndex++;
        if (_frameIndex == source.Timeframes.Count)
        {
            bool incomplete = _unavailable.Count > 0;
            _nextPass = _utcNow().AddMinutes(incomplete ? 5 : 60);
            StatusChanged?.Invoke(symbol, incomplete
                ? "历史补抓未完成，稍后重试；" + string.Join("；", _unavailable)
                : symbol + " 历史 K 线已补齐");
        }
    }

    private void SkipVerifiedCoverage(
        MarketBarBatchDto source, FrameWork work)
    {
        var known = work.Known;
        // Applies only when the cursor lies within the known covered range.
        if (known is null || work.Cursor > known.Value.Through ||
            work.Cursor < known.Value.Cursor) return;
        work.Cursor = known.Value.Cursor;
        // The count is recomputed from the cache for the merged range.
        work.Count = _cache.CountHistory(
            source, work.Timeframe, work.Cursor, work.Through);
    }

    private void Reset()
    {
        _frameIndex = 0;
        _work = null;
        _unavailable.Clear();
    }

    private sealed class FrameWork
    {
        public FrameWork(
            string timeframe, long cursor, long through, long count,
            (long Cursor, long Through)? known)
        {
            Timeframe = timeframe; Cursor = cursor; Through = through;
            Count = count; Known = known;
        }
        public string Timeframe { get; }
        public long Cursor { get; set; }
        public long Through { get; }
        public long Count { get; set; }
        public (long Cursor, long Through)? Known { get; }
        /// <summary>
        /// Times are compared in seconds. A timeframe is complete once it reaches back 15,552,000
        /// seconds (180 days) before its newest bar and holds at least 5000 bars; both conditions
        /// must hold.
        /// </summary>
        public bool Complete =>
            Cursor <= Through - (long)TimeSpan.FromDays(180).TotalSeconds &&
            Count >= 5000;
    }
}
