/*
 * Runs a polling loop that fetches a snapshot for the currently selected symbol, checks that the
 * snapshot belongs to that request, saves it to the cache and marks it as the ready batch for the
 * selection version it was fetched under. The ready state (_readyVersion, _readyBatch) is shared
 * under _lifecycleLock. Symbol changes, failures and Stop clear it, while IsReady and
 * WaitForFreshBatchAsync read it. After each ready snapshot, a separate history task drains the
 * newest pending batch through MarketHistoryBackfill. Start must run before a wait can see a fresh
 * batch, and the _wake semaphore lets waiters and symbol changes cut the poll delay short.
 */
using AiTrader.Services.Data;
using AiTrader.Protocol;
using System.Diagnostics;

namespace AiTrader.Services;

public sealed class MarketDataSyncService
{
    /// <summary>
    /// Returns the snapshot for a requested symbol and is the only data source of the poll loop.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<MarketDataSnapshotDto>> _fetch;
    private readonly ServerMarketCache _cache;
    private readonly CurrentMarketSymbol _symbol;
    /// <summary>
    /// Fixed poll period. It must be positive and is used whenever _intervalForSymbol is null.
    /// </summary>
    private readonly TimeSpan _interval;
    /// <summary>
    /// Optional per-symbol period that overrides _interval, for example the collector interval
    /// while the collector is connected.
    /// </summary>
    private readonly Func<string, TimeSpan> _intervalForSymbol;
    /// <summary>
    /// Guards the token sources, tasks, ready state and pending history, which are written from
    /// several threads.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Binary wake signal with a maximum count of one. A Release cuts the loop's idle wait short,
    /// and an extra Release throws SemaphoreFullException, which callers ignore, so many wakes
    /// collapse into one.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Null unless a collector was supplied, and then history is never queued.
    /// </summary>
    private readonly MarketHistoryBackfill? _history;
    private readonly Func<DateTime> _utcNow;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Linked source for the fetch in flight, so that symbol changes and Stop can cancel only that
    /// request.
    /// </summary>
    private CancellationTokenSource? _activeFetch;
    private CancellationTokenSource? _historyCancellation;
    private Task? _loop;
    private Task? _historyTask;
    /// <summary>
    /// Rejects batches from a source other than the active one. When null, every batch is accepted.
    /// </summary>
    private Func<MarketBarBatchDto, bool>? _isCurrentSource;
    private MarketBarBatchDto? _readyBatch;
    /// <summary>
    /// Holds only the newest batch; a later QueueHistory overwrites one that has not been processed
    /// yet.
    /// </summary>
    private (string Symbol, long Version, MarketBarBatchDto Batch)? _pendingHistory;
    /// <summary>
    /// A value of -1 means nothing is ready; otherwise it is the selection version the ready batch
    /// was fetched for.
    /// </summary>
    private long _readyVersion = -1;
    private bool _historyEnabled = true;

    public event Action<string>? Updated;
    public event Action<string>? Error;
    public event Action<string, string>? HistoryStatusChanged;

    /// <summary>
    /// Upper bound for WaitForFreshBatchAsync before it reports a timeout.
    /// </summary>
    internal TimeSpan ReadinessTimeout { get; init; } = TimeSpan.FromMinutes(2);
    internal static TimeSpan DefaultInterval { get; } = TimeSpan.FromSeconds(2);

    private static async Task<MarketDataSnapshotDto> FetchServerAsync(
        MarketDataApiClient api, string symbol, CancellationToken ct)
    {
        return await api.GetCurrentOrUpdateAsync(symbol, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Server-only variant, with no history backfill and no source filter.
    /// </summary>
    public MarketDataSyncService(
        MarketDataApiClient api,
        ServerMarketCache cache,
        CurrentMarketSymbol symbol)
        : this(api.GetCurrentOrUpdateAsync, cache, symbol,
            DefaultInterval, () => DateTime.UtcNow)
    { }

    /// <summary>
    /// Reads the connected MT5 terminal through the collector ("mcp-local" batches of the current
    /// connection), else the server; history pages come from the source of the ready batch. With
    /// deferHistory, backfill waits for <see cref="EnableHistory"/>.
    /// </summary>
    public MarketDataSyncService(
        MarketDataApiClient api,
        EaMarketDataCollector collector,
        ServerMarketCache cache,
        CurrentMarketSymbol symbol,
        bool deferHistory)
        : this(
            async (requested, ct) => collector.IsConnected
                ? (await collector.CaptureAsync(requested, ct).ConfigureAwait(false))!
                : await FetchServerAsync(api, requested, ct).ConfigureAwait(false),
            cache,
            symbol,
            DefaultInterval,
            () => DateTime.UtcNow,
            _ => collector.IsConnected ? EaMarketDataCollector.Interval : DefaultInterval)
    {
        // Pages for collector batches come from the collector and all others from the API, chosen
        // by the batch's SourceId rather than by the current connection.
        _history = new MarketHistoryBackfill(cache, (batch, timeframe, before, limit, ct) =>
            batch.SourceId == EaMarketDataCollector.SourceId
                ? collector.ReadHistoryAsync(batch, timeframe, before, limit, ct)
                : api.GetHistoryAsync(batch, timeframe, before, limit, ct));
        _history.StatusChanged += (name, status) => HistoryStatusChanged?.Invoke(name, status);
        _history.Error += message => Error?.Invoke(message);
        // While connected, only collector batches whose BatchId starts with this connection's id
        // plus a colon are accepted, so a batch from an earlier connection fails. While
        // disconnected, only non-collector batches are accepted.
        _isCurrentSource = batch => collector.IsConnected
            ? batch.SourceId == EaMarketDataCollector.SourceId
              && batch.BatchId.StartsWith(collector.ConnectionId + ":", StringComparison.Ordinal)
            : batch.SourceId != EaMarketDataCollector.SourceId;
        _historyEnabled = !deferHistory;
    }

    /// <summary>
    /// Injectable constructor with a fixed interval and clock, and with no history or source
    /// filter.
    /// </summary>
    internal MarketDataSyncService(
        Func<string, CancellationToken, Task<MarketDataSnapshotDto>> fetch,
        ServerMarketCache cache,
        CurrentMarketSymbol symbol,
        TimeSpan interval,
        Func<DateTime> utcNow)
        : this(
            async (requested, ct) =>
                await fetch(requested, ct).ConfigureAwait(false),
            cache,
            symbol,
            interval,
            utcNow,
            null)
    {
    }

    private MarketDataSyncService(
        Func<string, CancellationToken, Task<MarketDataSnapshotDto>> fetch,
        ServerMarketCache cache,
        CurrentMarketSymbol symbol,
        TimeSpan interval,
        Func<DateTime> utcNow,
        Func<string, TimeSpan>? intervalForSymbol)
    {
        _fetch = fetch;
        _cache = cache;
        _symbol = symbol;
        // A zero period would make the modulo in RunAsync divide by zero.
        _interval = interval > TimeSpan.Zero
            ? interval
            : throw new ArgumentOutOfRangeException(nameof(interval));
        _utcNow = utcNow;
        _intervalForSymbol = intervalForSymbol;
        // The handler clears readiness on every selection change for as long as the service
        // exists.
        _symbol.Changed += OnSymbolChanged;
    }

    public void Start()
    {
        lock (_lifecycleLock)
        {
            // A running loop makes Start a no-op, while a completed loop is replaced.
            if (_loop is { IsCompleted: false })
                return;
            // Drops readiness from an earlier run so that waiters only accept batches fetched by
            // this run.
            _readyVersion = -1;
            _readyBatch = null;
            _cancellation?.Dispose();
            _cancellation = new CancellationTokenSource();
            // Captured locally so that the loop owns this exact source even if a later Start
            // replaces the field.
            var cancellation = _cancellation;
            _loop = Task.Run(() => RunAsync(cancellation));
        }
    }

    public void Stop()
    {
        Task[] running;
        lock (_lifecycleLock)
        {
            _cancellation?.Cancel();
            _activeFetch?.Cancel();
            _historyCancellation?.Cancel();
            _readyVersion = -1;
            _readyBatch = null;
            // Leaves out the calling task, so a Stop issued from inside the loop or the history
            // task does not wait on itself.
            running = new[] { _loop, _historyTask }
                .Where(task => task is not null && task.Id != Task.CurrentId)
                .Cast<Task>()
                .ToArray();
        }
        // Waits at most two seconds; faulted or cancelled tasks raise AggregateException, which is
        // swallowed.
        try { Task.WaitAll(running, TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
    }

    public void EnableHistory()
    {
        lock (_lifecycleLock)
        {
            // The flag is set even when nothing can be queued yet, so the next ready snapshot in
            // RunAsync queues history.
            _historyEnabled = true;
            var current = _symbol.Capture();
            // Queues at once only if the ready batch still matches the current selection and the
            // loop is running.
            if (_history is null || current.Symbol is not { } symbol ||
                _readyBatch is not { } batch ||
                !IsReady(symbol, current.Version) ||
                _cancellation is not { IsCancellationRequested: false })
                return;
            QueueHistory(symbol, current.Version, batch, _cancellation.Token);
        }
    }

    public async Task WaitForFreshBatchAsync(
        string symbol, CancellationToken ct)
    {
        CancellationToken stopping;
        lock (_lifecycleLock)
        {
            // Linking to the loop token lets Stop end the wait. With no loop, only ct and the
            // timeout bound it.
            stopping = _cancellation?.Token ?? CancellationToken.None;
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping);
        timeout.CancelAfter(ReadinessTimeout);
        // Selection version at entry; a later change of symbol or connection aborts the wait
        // instead of accepting data for the new selection.
        var selection = _symbol.Capture();
        try
        {
            // Wakes the loop so it fetches now instead of finishing its idle delay.
            try { _wake.Release(); }
            catch (SemaphoreFullException) { }

            while (true)
            {
                timeout.Token.ThrowIfCancellationRequested();
                if (!_symbol.IsCurrent(symbol, selection.Version))
                    throw new InvalidOperationException(
                        "等待 K 线期间品种或连接已切换，本次请求已取消");
                if (IsReady(symbol, selection.Version))
                    return;
                // Polls every 100 ms because readiness has no event to await.
                await Task.Delay(100, timeout.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
            when (!ct.IsCancellationRequested && !stopping.IsCancellationRequested)
        {
            // Only expiry of ReadinessTimeout arrives here; cancellation by the caller or by Stop
            // propagates as OperationCanceledException.
            throw new MarketDataUnavailableException(
                "等待最新 K 线超时，本次分析未执行；行情仍在后台重试，请检查网络或 MT5/EA 状态");
        }
    }

    public bool IsReady(string symbol)
    {
        // Uses the current selection version, so a batch that became ready before a switch reports
        // false.
        return IsReady(symbol, _symbol.Capture().Version);
    }

    /// <summary>原子判定：服务器数据 + 当前版本 + 未失效的最近刷新共同构成唯一屏障。</summary>
    private bool IsReady(string symbol, long version)
    {
        lock (_lifecycleLock)
        {
            // Everything is read under the lock so that a concurrent change or failure cannot be
            // seen half-applied. The last check rejects a batch that ends more than five seconds
            // ahead of the clock: at 12:00:00, a CapturedToUtc of 12:00:06 fails.
            return _symbol.IsCurrent(symbol, version)
                && _readyVersion == version
                && _readyBatch is { } batch
                && (_isCurrentSource?.Invoke(batch) ?? true)
                && batch.CapturedToUtc <= _utcNow().AddSeconds(5);
        }
    }

    private void OnSymbolChanged(string symbol)
    {
        lock (_lifecycleLock)
        {
            // Cancels the old symbol's fetch and history; the loop treats this as a request
            // cancellation and moves on.
            _activeFetch?.Cancel();
            _historyCancellation?.Cancel();
            // Drops queued history so that the history task exits instead of backfilling the old
            // symbol.
            _pendingHistory = null;
            _readyVersion = -1;
            _readyBatch = null;
        }
        // Released outside the lock, so the loop fetches the new symbol at once.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    private async Task RunAsync(CancellationTokenSource cancellation)
    {
        var ct = cancellation.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var symbolSnapshot = _symbol.Capture();
                var requestedSymbol = symbolSnapshot.Symbol;
                if (requestedSymbol is null)
                {
                    // With no symbol selected, the loop idles until a symbol change or a waiter
                    // releases the semaphore.
                    await _wake.WaitAsync(ct).ConfigureAwait(false);
                    continue;
                }

                long started = Stopwatch.GetTimestamp();
                CancellationTokenSource requestCancellation;
                lock (_lifecycleLock)
                {
                    // Per-request source linked to the loop token and published so that
                    // OnSymbolChanged and Stop can cancel this fetch only.
                    requestCancellation = CancellationTokenSource
                        .CreateLinkedTokenSource(ct);
                    _activeFetch = requestCancellation;
                }

                try
                {
                    var snapshot = await _fetch(
                        requestedSymbol, requestCancellation.Token)
                        .ConfigureAwait(false);
                    // Either token may have fired after the fetch returned; these throws route
                    // that case to the catches below.
                    ct.ThrowIfCancellationRequested();
                    requestCancellation.Token.ThrowIfCancellationRequested();
                    // A result for a selection that has since changed is dropped unsaved. The
                    // continue still runs finally but skips the delay, so the next fetch starts at
                    // once.
                    if (!_symbol.IsCurrent(requestedSymbol, symbolSnapshot.Version))
                        continue;

                    if (snapshot is not null)
                    {
                        // A batch from a source that is no longer active is dropped the same way,
                        // without a delay.
                        if (snapshot.Batch is not null &&
                            _isCurrentSource?.Invoke(snapshot.Batch) == false)
                            continue;
                        // A mismatch throws, and the general catch turns it into cleared readiness
                        // plus an Error event.
                        ValidateAssociation(snapshot, requestedSymbol);
                        _cache.Save(snapshot, _utcNow(), requestedSymbol);
                        lock (_lifecycleLock)
                        {
                            // Checked again under the lock because the selection may have changed
                            // during Save.
                            if (!ct.IsCancellationRequested &&
                                _symbol.IsCurrent(
                                    requestedSymbol, symbolSnapshot.Version))
                            {
                                _readyVersion = symbolSnapshot.Version;
                                _readyBatch = snapshot.Batch;
                            }
                        }
                        if (_symbol.IsCurrent(requestedSymbol, symbolSnapshot.Version))
                            Updated?.Invoke(requestedSymbol);
                        // IsReady also applies the freshness check, so a batch that fails it is
                        // cached but queues no history.
                        if (_history is not null && snapshot.Batch is not null &&
                            IsReady(requestedSymbol, symbolSnapshot.Version))
                            QueueHistory(
                                requestedSymbol,
                                symbolSnapshot.Version,
                                snapshot.Batch,
                                ct);
                    }
                }
                catch (OperationCanceledException) when (requestCancellation.IsCancellationRequested) { }
                catch (Exception exception)
                {
                    // Any other failure clears readiness so that waiters cannot accept an older
                    // batch after an error.
                    lock (_lifecycleLock)
                    {
                        _readyVersion = -1;
                        _readyBatch = null;
                    }
                    Error?.Invoke($"行情同步失败: {exception.Message}");
                }
                finally
                {
                    // Clears the field only while it still holds this request's source, then
                    // disposes that source.
                    lock (_lifecycleLock)
                        if (ReferenceEquals(_activeFetch, requestCancellation))
                            _activeFetch = null;
                    requestCancellation.Dispose();
                }

                // Aligns waits to the period by subtracting the elapsed time modulo the delay.
                // With a 2 s delay, a 0.5 s fetch leaves 1.5 s, and a 2.5 s fetch also leaves 1.5
                // s.
                var delay = _intervalForSymbol?.Invoke(requestedSymbol) ?? _interval;
                var remaining = delay -
                    TimeSpan.FromTicks(Stopwatch.GetElapsedTime(started).Ticks %
                        delay.Ticks);
                // Returns early when _wake is released.
                await _wake.WaitAsync(remaining, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            // Clears the shared fields only if no later Start has replaced them with its own
            // source.
            lock (_lifecycleLock)
            {
                if (ReferenceEquals(_cancellation, cancellation))
                {
                    _loop = null;
                    _cancellation = null;
                }
            }
            cancellation.Dispose();
        }
    }

    private void QueueHistory(
        string symbol, long version, MarketBarBatchDto batch,
        CancellationToken stopping)
    {
        CancellationToken token;
        lock (_lifecycleLock)
        {
            // Nothing is recorded while history is deferred or the loop is stopping.
            if (!_historyEnabled || stopping.IsCancellationRequested)
                return;
            // Stored before the running-task check, so a task already running picks up this newest
            // batch on its next iteration.
            _pendingHistory = (symbol, version, batch);
            if (_historyTask is { IsCompleted: false })
                return;
            _historyCancellation?.Dispose();
            _historyCancellation = CancellationTokenSource
                .CreateLinkedTokenSource(stopping);
            token = _historyCancellation.Token;
            // Passing CancellationToken.None means Task.Run always starts the delegate, which then
            // observes cancellation itself.
            _historyTask = Task.Run(() => RunHistoryAsync(token),
                CancellationToken.None);
        }
    }

    private async Task RunHistoryAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                (string Symbol, long Version, MarketBarBatchDto Batch) item;
                lock (_lifecycleLock)
                {
                    // An empty slot ends the task; the finally block restarts it if a batch
                    // arrived in the meantime.
                    if (_pendingHistory is not { } pending)
                        return;
                    _pendingHistory = null;
                    item = pending;
                }
                try
                {
                    // Each step fetches at most one page, so backfill only advances while new
                    // batches keep being queued.
                    await _history!.StepAsync(
                        item.Symbol, item.Version, item.Batch, ct)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    // Other failures are reported, and the loop moves on to the next pending
                    // batch.
                    Error?.Invoke($"历史 K 线补抓失败: {exception.Message}");
                }
            }
        }
        finally
        {
            bool restart = false;
            lock (_lifecycleLock)
            {
                _historyTask = null;
                _historyCancellation?.Dispose();
                _historyCancellation = null;
                // A batch queued after the slot was found empty, but before _historyTask was
                // cleared, saw a running task and started none, so it is restarted from here.
                restart = _pendingHistory is not null
                    && !ct.IsCancellationRequested
                    && _cancellation is { IsCancellationRequested: false };
            }
            if (restart && _pendingHistory is { } item)
                QueueHistory(
                    item.Symbol, item.Version, item.Batch, _cancellation!.Token);
        }
    }

    private static void ValidateAssociation(
        MarketDataSnapshotDto snapshot, string requestedSymbol)
    {
        // When the response names its requested symbol, that name must match exactly, including
        // case.
        if (!string.IsNullOrWhiteSpace(snapshot.RequestedSymbol))
        {
            if (!string.Equals(
                snapshot.RequestedSymbol, requestedSymbol, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "行情服务器返回了不属于当前请求品种的数据");
        }
        else if (snapshot.Batch is null ||
                 !string.Equals(snapshot.Batch.Symbol, requestedSymbol,
                     StringComparison.OrdinalIgnoreCase))
        {
            // Without RequestedSymbol, the batch symbol must match ignoring case, and a missing
            // batch is rejected.
            throw new InvalidDataException(
                "旧版行情响应无法证明属于当前请求品种");
        }
    }
}

/// <summary>
/// Maps symbols to the names sent to the server and checks that server responses match them.
/// </summary>
internal static class MarketSymbolCompatibility
{
    /// <summary>
    /// Any symbol that starts with XAUUSD, ignoring case, is requested as plain XAUUSD; for
    /// example, 'xauusd.m' becomes XAUUSD. Other symbols pass through unchanged.
    /// </summary>
    public static string RequestSymbol(string symbol) =>
        symbol.StartsWith("XAUUSD", StringComparison.OrdinalIgnoreCase)
            ? "XAUUSD"
            : symbol;

    /// <summary>
    /// Only BTCUSD, in any case, has an alternative name; every other symbol returns null.
    /// </summary>
    public static string? FallbackFor(string symbol) =>
        symbol.ToUpperInvariant() == "BTCUSD" ? "BTCUSD.c" : null;

    public static void EnsureRequestAssociation(
        string expected, string? requested, string? source = null)
    {
        // For an expected XAUUSD, a source of XAUUSD or a requested name with that prefix, such as
        // 'XAUUSDm', counts as a match.
        bool alias = string.Equals(
            expected, "XAUUSD", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(source, "XAUUSD", StringComparison.OrdinalIgnoreCase) ||
             (!string.IsNullOrWhiteSpace(requested) &&
              requested.StartsWith("XAUUSD", StringComparison.OrdinalIgnoreCase)));
        // Otherwise the requested name, or the source when no name is given, must equal the
        // expected symbol ignoring case; if both are null, this throws.
        if (!alias && !string.Equals(
                requested ?? source, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("服务器行情响应无法匹配当前请求品种");
    }

    public static void EnsureFallbackSource(
        string expected, string source, string? requested)
    {
        // The source must equal the expected symbol, and so must a requested name when one is
        // present.
        if (!string.Equals(source, expected, StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrWhiteSpace(requested) &&
             !string.Equals(requested, expected, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("服务器品种映射返回了不匹配的数据");
    }
}
