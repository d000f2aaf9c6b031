/*
 * Synchronizes one MT5 account's closed-trade history and statistics to a server, keeping
 * resumable progress in a per-account JSON file. FirstConnectedAsync, RefreshAsync and
 * GetLocalBalancesAsync all funnel into StartRunAsync, which deduplicates or chains run tasks,
 * while RunAsync takes a one-slot gate so runs execute one at a time. A run loads progress, saves
 * pending trades locally, uploads them and statistics, then does one or two bounded scans up to a
 * broker-clock cutoff, merging each batch into pending and uploading again. Progress is written
 * atomically after most steps, and a session check aborts the run once the account or connection
 * generation changes.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AiTrader.Protocol;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

public sealed class Mt5HistorySyncService : IDisposable
{
    /// <summary>
    /// One-slot gate taken by RunAsync, so a chained run started early by StartRunAsync still waits
    /// until the previous run releases it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    private readonly object _sync = new();
    /// <summary>
    /// Accounts that already received their first-connection run in this process.
    /// </summary>
    private readonly HashSet<long> _startedAccounts = [];
    /// <summary>
    /// Cancelled by Stop; each run links its token to it, so shutdown interrupts both waiting and
    /// running work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly string _user;
    /// <summary>
    /// Yields the current account and connection generation, or null when no usable connection
    /// exists; runs compare it with their own session to detect a switch.
    /// </summary>
    private readonly Func<Mt5HistorySession?> _session;
    private readonly Func<Mt5HistorySession, DateTime?, DateTime, string, CancellationToken, Task<Mt5HistoryReadResult>> _read;
    private readonly Func<Mt5HistorySession, CancellationToken, Task<DateTime>> _cutoff;
    private readonly Func<List<Mt5HistoryTrade>, CancellationToken, Task<Mt5HistoryUploadResponse?>> _upload;
    private readonly Mt5HistoryRepository _repository;
    private readonly Func<Mt5StatisticsBatch, CancellationToken, Task<bool>>? _uploadStatistics;
    private readonly string _stateRoot;
    /// <summary>
    /// Token source of the run holding the gate; Stop, StartRunAsync and CancelStaleSession cancel
    /// it, and RunAsync clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Latest task handed out by StartRunAsync, paired with _scheduledSession so repeated requests
    /// for the same session share one task.
    /// </summary>
    private Task? _scheduledTask;
    private Mt5HistorySession? _scheduledSession;
    private bool _shuttingDown;
    private Mt5HistorySession? _activeSession;
    /// <summary>
    /// Adapts a live connection: a session exists only while connected with a positive login, reads
    /// go through connection.ReadAsync, and the cutoff is one second after the broker's current
    /// time.
    /// </summary>
    public Mt5HistorySyncService(string user, Mt5McpConnection connection, SyncApiClient api) : this(user, () => connection.IsConnected && connection.Snapshot?.Account.Login is > 0 ? new Mt5HistorySession(
        connection.Snapshot.Account.Login, connection.Generation) : null,
    (session, from, through, checkpoint, ct) => connection.ReadAsync(async (client, token) => new Mt5HistoryReadResult(
        await client.ReadHistoryAsync(session.Account, from, through, token, checkpoint).ConfigureAwait(false),
        through), ct), api.UploadMt5HistoryAsync,
    cutoff: (session, ct) => connection.ReadAsync(async (client, token) =>
        (await client.GetBrokerNowAsync(token).ConfigureAwait(false)).AddSeconds(1), ct),
    uploadStatistics: api.UploadMt5StatisticsAsync)
    {
        // A connection change cancels a run whose session no longer matches; _detach removes this
        // handler in Dispose.
        connection.Changed += CancelStaleSession;
        _detach = () => connection.Changed -= CancelStaleSession;
    }
    private readonly Action? _detach;
    public event Action<Mt5HistorySyncStatus>? Changed;
    /// <summary>
    /// Core constructor built on delegates; without a cutoff delegate UTC now is used, without
    /// stateRoot AppPaths.AccountsRoot, and without uploadStatistics statistics are kept locally
    /// but never sent.
    /// </summary>
    public Mt5HistorySyncService(string user, Func<Mt5HistorySession?> session,
        Func<Mt5HistorySession, DateTime?, DateTime, string, CancellationToken, Task<Mt5HistoryReadResult>> read,
        Func<List<Mt5HistoryTrade>, CancellationToken, Task<Mt5HistoryUploadResponse?>> upload,
        string? stateRoot = null,
        Func<Mt5HistorySession, CancellationToken, Task<DateTime>>? cutoff = null,
        Func<Mt5StatisticsBatch, CancellationToken, Task<bool>>? uploadStatistics = null)
    {
        _user = user;
        _session = session;
        _read = read;
        _upload = upload;
        _uploadStatistics = uploadStatistics;
        _repository = new Mt5HistoryRepository();
        _stateRoot = stateRoot ?? AppPaths.AccountsRoot;
        _cutoff = cutoff ?? ((_, _) => Task.FromResult(DateTime.UtcNow));
    }
    /// <summary>Starts a sync only for the first connection of each account.</summary>
    public Task FirstConnectedAsync()
    {
        if (_session() is not { } session) return Task.CompletedTask;
        lock (_sync)
        {
            // Because || short-circuits, a shutdown records nothing; otherwise Add returning false
            // means this account already had its first run.
            if (_shuttingDown || !_startedAccounts.Add(session.Account)) return Task.CompletedTask;
        }
        return StartRunAsync(session);
    }
    /// <summary>
    /// Starts a run whenever a session exists, with no first-connection check.
    /// </summary>
    public Task RefreshAsync() => _session() is { } session ? StartRunAsync(session) : Task.CompletedTask;
    /// <summary>
    /// Returns the cached balance distribution; when the account is the connected one and the cache
    /// is missing or ends before the requested day, it waits for a refresh and rereads. Example: a
    /// cache through day D-1 with through set to D triggers the refresh. Cancelling ct ends only
    /// the wait, not the run.
    /// </summary>
    public async Task<Mt5LocalBalanceHistory?> GetLocalBalancesAsync(long account, DateOnly through, CancellationToken ct)
    {
        var local = await ReadLocalBalancesAsync(account, ct).ConfigureAwait(false);
        if (_session()?.Account == account && (local is null ||
            DateOnly.FromDateTime(local.History.ThroughBrokerTime) < through))
        {
            // Cached distribution is never considered authoritative by itself; bounded incremental sync is the single corrective path.
            await RefreshAsync().WaitAsync(ct).ConfigureAwait(false);
            local = await ReadLocalBalancesAsync(account, ct).ConfigureAwait(false);
        }
        return local;
    }
    private async Task<Mt5LocalBalanceHistory?> ReadLocalBalancesAsync(long account, CancellationToken ct)
    {
        // Non-positive accounts return null before StatePath would create a directory for them.
        if (account <= 0) return null;
        try
        {
            // A missing file throws FileNotFoundException, an IOException, so it also yields null.
            var local = JsonSerializer.Deserialize<HistoryState>(await File.ReadAllTextAsync(StatePath(account), ct).ConfigureAwait(false))
                ?.LocalBalances;
            // The cache counts only if it names this account, carries the basis tag RunAsync
            // writes, and holds at least one day.
            return local?.Mt5Account == account && local.Basis == "cost-excluded-v1" &&
                local.History?.Days is { Count: > 0 } ? local : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Preserve the last verified snapshot; a later bounded refresh may repair unavailable evidence.
            return null;
        }
    }
    /// <summary>
    /// Same-session requests share the unfinished task. A different session cancels the active run
    /// and chains a task that awaits the old one before running. With nothing unfinished, a fresh
    /// run is started.
    /// </summary>
    private Task StartRunAsync(Mt5HistorySession session)
    {
        lock (_sync)
        {
            if (_shuttingDown) return Task.CompletedTask;
            var scheduled = _scheduledTask;
            if (scheduled is { IsCompleted: false })
            {
                if (_scheduledSession == session) return scheduled;
                _active?.Cancel();
                var refresh = Task.Run(async () =>
                {
                    // Only cancellation of the earlier run is swallowed, so the chained run still
                    // follows it.
                    try { await scheduled.ConfigureAwait(false); } catch (OperationCanceledException) { }
                    await RunAsync(session, _lifetime.Token).ConfigureAwait(false);
                });
                _scheduledTask = refresh;
                _scheduledSession = session;
                return refresh;
            }
            var created = Task.Run(() => RunAsync(session, _lifetime.Token));
            _scheduledTask = created;
            _scheduledSession = session;
            return created;
        }
    }
    /// <summary>
    /// The flag is set first so no new run can be scheduled, then the lifetime token and the active
    /// run are cancelled.
    /// </summary>
    public void Stop() { lock (_sync) _shuttingDown = true; _lifetime.Cancel(); lock (_sync) _active?.Cancel(); }
    private void CancelStaleSession()
    {
        lock (_sync)
            // A manual refresh already holds the witness active while reconnect delivery may race.
            if (_activeSession is not null && _session() != _activeSession) _active?.Cancel();
    }
    private async Task RunAsync(Mt5HistorySession session, CancellationToken ct)
    {
        // Cancellation while waiting returns without releasing the gate, which was never acquired.
        try { await _gate.WaitAsync(ct).ConfigureAwait(false); } catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        // A separate linked source lets others cancel just this run through _active without
        // cancelling _lifetime.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _lifetime.Token);
        try
        {
            lock (_sync)
            {
                _active = linked;
                _activeSession = session;
            }
            // An empty state exists so the catch blocks can record an error even if Checked fails
            // before Load.
            var state = new HistoryState();
            int readCount = 0, saved = 0, uploaded = 0;
            string? path = null;
            // Reports the first available error in priority order: LastError, then
            // StatisticsError, then the first gap.
            void PublishProgress(string phase) => Publish(new(phase, readCount, saved, uploaded, state.Gaps.Count,
                state.Earliest, state.LastError ?? state.StatisticsError ?? state.Gaps.FirstOrDefault()));
            // Both cancellation and a session switch throw OperationCanceledException, so both
            // reach the interruption handler.
            void Checked()
            {
                linked.Token.ThrowIfCancellationRequested();
                // Scan, dictionary and resume state belong only to one account; stop before boundary writes.
                if (_session() != session) throw new OperationCanceledException("MT5 账号或连接已切换");
            }
            try
            {
                Checked();
                path = StatePath(session.Account);
                state = Load(path);
                // Repository trades are merged in by PositionId, skipping ones already pending.
                foreach (var trade in _repository.Pending(_user, session.Account))
                    // Earlier local conversions are resumable even if their original exact scan is unavailable now.
                    if (state.Pending.All(t => t.PositionId != trade.PositionId)) state.Pending.Add(trade);
                PublishProgress("读取中");
                void PersistPending()
                {
                    for (var index = 0; index < state.Pending.Count; index++)
                    {
                        Checked();
                        // preserveExisting: true saves locally ahead of server confirmation without
                        // overwriting what is already stored or its upload flag; a trade
                        // the repository rejects becomes a gap and is dropped from pending, with
                        // index stepped back so the shifted element is not skipped.
                        try { state.Pending[index] = _repository.Save(_user, state.Pending[index], preserveExisting: true); saved++; }
                        catch (InvalidDataException ex) { state.Gaps.Add(ex.Message); state.Pending.RemoveAt(index--); }
                        // Publishes at 100, 200 and further multiples of successful saves.
                        if (saved % 100 == 0) PublishProgress("保存中");
                    }
                    Store(path!, state);
                }
                PersistPending();
                await UploadAsync().ConfigureAwait(false);
                await UploadStatisticsAsync().ConfigureAwait(false);
                Checked();
                // If this identity has no discovery cutoff yet, the MT5 client is forbidden from reading records
                // after the current broker clock.
                int scanCount = state.ScanCutoff.HasValue ? 2 : 1;
                for (int scan = 0; scan < scanCount; scan++)
                {
                    // The cutoff is stored before reading, so an interruption resumes against the
                    // same bound.
                    state.ScanCutoff ??= await _cutoff(session, linked.Token).ConfigureAwait(false);
                    Store(path, state);
                    // Reading starts one second before the last complete scan to overlap its
                    // boundary, or from the beginning when none exists. Example: scanned through
                    // 12:00:00 reads from 11:59:59; overlapping trades merge by PositionId. The
                    // checkpoint file sits beside the progress file.
                    var batch = await _read(session, state.ScannedThrough?.AddSeconds(-1), state.ScanCutoff.Value,
                        Path.Combine(Path.GetDirectoryName(path)!, "mt5-history-read.json"), linked.Token).ConfigureAwait(false);
                    Checked();
                    // Gaps are replaced by this batch's gaps, not accumulated across scans.
                    state.Gaps = [.. batch.Batch.Gaps];
                    state.StatisticsError = batch.Batch.StatisticsError;
                    if (batch.Batch.Statistics is { } current)
                    {
                        if (current.Mt5Account != session.Account) throw new InvalidDataException("统计历史账号不匹配");
                        if (batch.Batch.LocalBalanceHistory is { } distribution)
                        {
                            state.LocalBalances = new(session.Account, current.Currency, current.AccountingUnit, distribution)
                            { Basis = "cost-excluded-v1" };
                        }
                        else if (state.LocalBalances is { } cached && (!string.Equals(
                            cached.Currency, current.Currency, StringComparison.OrdinalIgnoreCase) ||
                            !string.Equals(cached.AccountingUnit, current.AccountingUnit, StringComparison.OrdinalIgnoreCase)))
                        {
                            // Evidence for the old identity must not be relabeled after a stale-session replacement.
                            state.LocalBalances = null;
                        }
                        // Cash events keep earlier rows first, deduplicated by DealId; origins put
                        // current rows first, so the newest row wins per PositionId. Example:
                        // previous deals 1 and 2 plus current 2 and 3 give 1, 2, 3 with previous
                        // deal 2. Balance history falls back to the previous one only when
                        // currency and unit match the kept context.
                        var previous = state.Statistics;
                        // Retain the previously verified context if permission/read repair returns exact but empty identity.
                        var exactContext = string.IsNullOrWhiteSpace(current.Currency) &&
                            string.IsNullOrWhiteSpace(current.AccountingUnit) ? previous ?? current : current;
                        state.Statistics = new(session.Account,
                            [.. (previous?.CashEvents ?? []).Concat(current.CashEvents).DistinctBy(e => e.DealId)],
                            [.. current.Origins.Concat(previous?.Origins ?? []).DistinctBy(e => e.PositionId)],
                            exactContext.Currency, exactContext.AccountingUnit,
                            current.BalanceHistory ?? (previous is not null &&
                                string.Equals(previous.Currency, exactContext.Currency, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(previous.AccountingUnit, exactContext.AccountingUnit, StringComparison.OrdinalIgnoreCase)
                                    ? previous.BalanceHistory : null));
                    }
                    // Counts only this batch, not a running total.
                    readCount = batch.Batch.Trades.Count;
                    state.Earliest = Min(state.Earliest, batch.Batch.Earliest);
                    // ToDictionary needs unique PositionIds; Load rejects duplicates and each
                    // merge keeps one entry per key.
                    var merged = state.Pending.ToDictionary(t => t.PositionId);
                    foreach (var trade in batch.Batch.Trades)
                    {
                        if (trade.Mt5Account != session.Account) throw new InvalidDataException("历史批次账号不匹配");
                        // A scanned trade replaces the pending entry with the same PositionId.
                        merged[trade.PositionId] = trade;
                    }
                    state.Pending = [.. merged.Values];
                    Store(path, state);
                    PersistPending();
                    // A cutoff/completeness barrier inside this same API has no valid advancing ticket and is not a gap.
                    if (batch.Batch.IsComplete && state.Gaps.Count == 0)
                    {
                        state.ScannedThrough = batch.Through;
                        state.ScansTradingCosts = true;
                    }
                    else state.ScannedThrough = null;
                    // Duplicate discovery is checked between each bounded sweep without reading outside our cutoff.
                    state.ScanCutoff = null;
                    Store(path, state);
                    // Upload the bounded frontier and persist its tickets before asking MT5 for the next frontier.
                    PublishProgress("上传中");
                    await UploadAsync().ConfigureAwait(false);
                    await UploadStatisticsAsync().ConfigureAwait(false);
                }
                // Statistics that are still present were not fully acknowledged, or no statistics
                // uploader exists; in either case the run ends awaiting resumption and LastError
                // is kept.
                bool statistics = state.Statistics is not null;
                if (state.Pending.Count == 0 && !statistics) state.LastError = null;
                Store(path, state);
                PublishProgress(state.Pending.Count > 0 || statistics ? "等待下次续传"
                    : state.StatisticsError is not null ? "交易已同步，统计证据不可用"
                    : state.Gaps.Count > 0 ? "已同步，存在缺口" : "已完成");
                async Task UploadAsync()
                {
                    // ToList materializes the chunks first, so RemoveAll on Pending inside the
                    // loop cannot disturb enumeration.
                    foreach (var group in state.Pending.Chunk(100).ToList())
                    {
                        var batch = group.ToList();
                        Checked();
                        var response = await _upload(batch, linked.Token).ConfigureAwait(false);
                        Checked();
                        // A null response ends the whole pass; this and later chunks stay pending.
                        if (response is null) { state.LastError = "服务器上传失败"; return; }
                        foreach (var trade in batch)
                        {
                            var result = response.Results.FirstOrDefault(r => r.PositionId == trade.PositionId);
                            if (result?.Error is { } error) { state.LastError = error; continue; }
                            // A trade with no result or without both server ids stays pending with
                            // no error recorded.
                            if (result?.TradeGuid is not { Length: > 0 } tradeGuid ||
                                result.CloseGuid is not { Length: > 0 } closeGuid) continue;
                            var synced = result.Trade ?? trade;
                            // The server's echoed trade may replace the local one, but only for
                            // the same account and position.
                            if (synced.Mt5Account != session.Account || synced.PositionId != trade.PositionId)
                                throw new InvalidDataException("服务器历史确认身份不匹配");
                            // A response that lacks the complete-cost witness leaves the original pending for its next pass.
                            if (trade.Costs is { } local && (local.HasFees || local.HasSwap) && result.Trade?.Costs is null)
                            { state.LastError = "服务器尚未确认交易费用，等待续传"; continue; }
                            // Saved with the server's ids before removal from pending, so the
                            // local copy records the confirmation.
                            _repository.Save(_user, synced, true, tradeGuid, closeGuid, true);
                            state.Pending.RemoveAll(p => p.PositionId == trade.PositionId);
                            uploaded++;
                        }
                        Store(path!, state);
                        PublishProgress("上传中");
                    }
                }
                // Resumable; cash rows are pruned only after the server acknowledges them.
                async Task UploadStatisticsAsync()
                {
                    // Sends up to 250 cash events and 250 origins per request, attaching balance
                    // history only when both remaining lists fit in one request. Example: 600
                    // events and 100 origins send 250/100, 250/0, then 100/0 with history. The
                    // do-while sends once even with both lists empty, delivering history alone.
                    if (_uploadStatistics is null || state.Statistics is not { } pending) return;
                    do
                    {
                        Checked();
                        var events = pending.CashEvents.Take(250).ToList();
                        var origins = pending.Origins.Take(250).ToList();
                        if (!await _uploadStatistics(new(session.Account, events, origins,
                            pending.Currency, pending.AccountingUnit,
                            pending.CashEvents.Count <= 250 && pending.Origins.Count <= 250 ? pending.BalanceHistory : null), linked.Token).ConfigureAwait(false))
                        { state.LastError = "统计证据上传失败，等待下次续传"; Store(path!, state); return; }
                        Checked();
                        // Rows are pruned and stored only after acknowledgement, so a failed
                        // request resends the same rows next time.
                        pending.CashEvents.RemoveRange(0, events.Count);
                        pending.Origins.RemoveRange(0, origins.Count);
                        Store(path!, state);
                    } while (pending.CashEvents.Count + pending.Origins.Count > 0);
                    // Cleared only after every row is acknowledged.
                    state.Statistics = null; Store(path!, state);
                }
            }
            catch (OperationCanceledException)
            { state.LastError = "同步已中断，余量下次续传"; if (path is not null) TryStore(path, state); PublishProgress("已中断"); }
            catch (Exception ex)
            { state.LastError = ex.Message; if (path is not null) TryStore(path, state); PublishProgress("失败，余量下次续传"); }
            finally { lock (_sync) { _active = null; _activeSession = null; if (_scheduledTask?.IsCompleted == true) { _scheduledTask = null; _scheduledSession = null; } } _gate.Release(); }
        }
        finally { linked?.Dispose(); }
    }
    private string StatePath(long account)
    {
        // One directory per user and account, created on demand.
        var dir = Path.Combine(_stateRoot, Mt5HistoryIdentity.Trade(_user, account, 0));
        Directory.CreateDirectory(dir); return Path.Combine(dir, "mt5-history.json");
    }
    /// <summary>
    /// Null means unknown: Min(null, t) is t, and Min(a, null) is a.
    /// </summary>
    private static DateTime? Min(DateTime? left, DateTime? right) => left is null || (right is not null && right < left) ? right : left;
    private static HistoryState Load(string path)
    {
        // No file yet means a fresh state, which scans from the beginning.
        if (!File.Exists(path)) return new();
        try
        {
            var restored = JsonSerializer.Deserialize<HistoryState>(File.ReadAllText(path))
                // A half-written pending array has the same recovery policy as malformed file bytes.
                ?? throw new JsonException("无效同步进度");
            // Missing lists, null items or duplicate PositionIds are treated like malformed JSON.
            if (restored.Pending is null || restored.Gaps is null ||
                restored.Statistics is { } stats && (stats.CashEvents is null || stats.Origins is null ||
                    stats.CashEvents.Any(e => e is null) || stats.Origins.Any(e => e is null)) ||
                restored.Pending.Any(t => t is null) ||
                restored.Pending.GroupBy(t => t.PositionId).Any(g => g.Count() > 1))
                throw new JsonException("无效同步进度");
            // Old progress may have scanned before fee/swap separation; force one read-only rescan for that generation only.
            if (!restored.ScansTradingCosts) { restored.ScannedThrough = null; restored.ScansTradingCosts = true; }
            return restored;
        }
        catch (JsonException)
        {
            // Never leave an indefinitely corrupt marker that can bypass recovery after a partial write.
            File.Copy(path, path + ".corrupt", true);
            return new() { LastError = "同步进度损坏，重新核对全部可得历史" };
        }
    }
    private static void Store(string path, HistoryState state)
    {
        // Writes a temp file, flushes it to disk and moves it over the target, so readers see
        // either the old or the new complete file.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        { stream.Write(bytes); stream.Flush(true); }
        File.Move(path + ".tmp", path, true);
    }
    /// <summary>
    /// Used in error paths, where a failed write must not hide the original failure.
    /// </summary>
    private static void TryStore(string path, HistoryState state) { try { Store(path, state); } catch { } }
    private void Publish(Mt5HistorySyncStatus status) => Changed?.Invoke(status);
    public void Dispose() { _detach?.Invoke(); Stop(); }
    /// <summary>
    /// Serialized as the progress file; ScannedThrough and ScanCutoff bound resumed reads, and
    /// Pending holds trades not yet acknowledged by the server.
    /// </summary>
    public sealed class HistoryState
    {
        public bool ScansTradingCosts { get; set; }
        public DateTime? ScannedThrough { get; set; }
        public DateTime? ScanCutoff { get; set; }
        public DateTime? Earliest { get; set; }
        public string? LastError { get; set; }
        public Mt5StatisticsBatch? Statistics { get; set; }
        public string? StatisticsError { get; set; }
        public Mt5LocalBalanceHistory? LocalBalances { get; set; }
        public List<string> Gaps { get; set; } = [];
        public List<Mt5HistoryTrade> Pending { get; set; } = [];
    }
}
