/*
 * Builds an analysis market snapshot for a symbol from one of three sources, tried in order: bars
 * pulled frame by frame over a connected MT5 bridge, a placeholder snapshot when the server API
 * supports the symbol, or a locally cached bar batch. Between awaits, each capture path checks
 * again that the account, symbol and connection are still the selected ones, and throws
 * `InvalidOperationException` to abandon the round if they are not. The same bridge and API also
 * answer market-status queries, which become a notice string for manual analysis.
 */
using System.Collections.Immutable;
using System.IO;
using System.Threading;
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

public sealed class AnalysisMarketDataSource : IAnalysisMarketDataSource
{
    /// <summary>
    /// Maps a symbol to its cached batch; the parameterless-delegate constructor ignores the symbol
    /// and always reads the same batch.
    /// </summary>
    private readonly Func<string, MarketBarBatchDto?> _readBatch;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Optional hook awaited before the local cache is read, only on the cache path of either
    /// capture method.
    /// </summary>
    private readonly Func<string, CancellationToken, Task>? _ensureReady;
    private readonly MarketDataApiClient? _api;
    private readonly Mt5Bridge? _bridge;

    public AnalysisMarketDataSource(ServerMarketCache cache, TimeProvider? clock = null,
        Func<string, CancellationToken, Task>? ensureReady = null,
        MarketDataApiClient? api = null,
        Mt5Bridge? bridge = null)
        : this(symbol => cache.ReadBatch(symbol), clock)
    {
        // Only this constructor sets the API, bridge and readiness hook; the other two leave them
        // null, so their instances always read the local cache.
        _ensureReady = ensureReady;
        _api = api;
        _bridge = bridge;
    }

    public AnalysisMarketDataSource(Func<MarketBarBatchDto?> readBatch, TimeProvider? clock = null)
        : this(_ => readBatch(), clock)
    {
    }

    public AnalysisMarketDataSource(Func<string, MarketBarBatchDto?> readBatch, TimeProvider? clock = null)
    {
        _readBatch = readBatch;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Without an API client the `??` yields a faulted task rather than throwing synchronously, so
    /// callers see the failure when they await.
    /// </summary>
    public Task<DateTimeOffset?> EnsureAnalysisScheduleOpenAsync(string symbol, bool localMarket, CancellationToken ct)
        => _api?.EnsureAnalysisScheduleOpenAsync(symbol, localMarket, ct)
           ?? Task.FromException<DateTimeOffset?>(new AnalysisMarketUnavailableException(
               "服务器分析时段暂不可用，跳过本轮分析"));

    public async Task<Mt5AnalysisMarketStatus?> ReadMt5StatusAsync(AnalysisIdentity identity, CancellationToken ct)
    {
        var mcp = _bridge?.Mcp;
        if (mcp is null) return null;
        // A disconnected bridge, or one attached to a different files directory than the
        // identity's, reports no status rather than another terminal's.
        if (!mcp.IsConnected || mcp.ConnectionId != identity.FilesDir) return default(Mt5AnalysisMarketStatus);
        var status = await mcp.ReadAsync(
            (client, token) => client.ReadAnalysisMarketStatusAsync(identity.Mt5Account, identity.Symbol, _clock, token),
            ct).ConfigureAwait(false);
        // The connection id is checked again after the await, so a status read before a reconnect
        // to another terminal is discarded.
        return mcp.ConnectionId == identity.FilesDir ? status : default;
    }

    public async Task<string?> GetManualMarketNoticeAsync(string symbol, AnalysisIdentity? identity, CancellationToken ct)
    {
        try
        {
            // With an identity, only the live MT5 status is used; its absence yields the "not yet
            // confirmed" notice rather than a server lookup.
            if (identity is not null)
            {
                var live = await ReadMt5StatusAsync(identity, ct).ConfigureAwait(false);
                return live is { } liveStatus ? liveStatus.UseLastQuoteNotice : "市场状态尚未确认";
            }
            // A connected bridge without an identity also gives "not yet confirmed", so server
            // hours are consulted only when no MCP connection is live.
            if (_api is null || _bridge?.Mcp?.IsConnected == true) return "市场状态尚未确认";
            var current = await _api.GetCurrentAsync(symbol, ct).ConfigureAwait(false);
            if (!current.HoursPublished || current.Batch is null) return "市场状态尚未确认";
            // A `null` result means the market is open and no notice is shown.
            return MarketHours.IsClosed(current.Hours, current.ServerTimeUtc)
                ? "当前休市，使用收市前行情" : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception) { return "市场状态尚未确认"; }
    }

    /// <summary>采集前把本地身份固定，采集期间一旦账号/品种变更就立即中断本轮。</summary>
    public static void EnsureIdentity(AnalysisIdentity expected, AnalysisIdentity? current)
    {
        // Directories compare as full paths with trailing separators trimmed and case ignored, so
        // `C:\Files\` and `c:\files` match; a non-positive account or blank symbol or directory
        // always fails.
        if (current is null || expected.Mt5Account <= 0 || string.IsNullOrWhiteSpace(expected.Symbol)
            || string.IsNullOrWhiteSpace(expected.FilesDir) || string.IsNullOrWhiteSpace(current.FilesDir)
            || current.Mt5Account != expected.Mt5Account
            || !string.Equals(current.Symbol, expected.Symbol, StringComparison.Ordinal)
            || !string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(current.FilesDir)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(expected.FilesDir)),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("行情采集期间 MT5 账号、品种或连接已切换，本轮已取消");
    }

    public async Task<AnalysisMarketSnapshot> CaptureAsync(string? csv, AnalysisIdentity expected,
        Func<AnalysisIdentity?> currentIdentity, CancellationToken ct)
    {
        // Checked once up front, and again through the callback after each await, because the
        // selection can change while data is being fetched.
        EnsureIdentity(expected, currentIdentity());
        if (_bridge is not null)
            return await CaptureFromSelectedConnectionAsync(
                csv,
                expected.Symbol,
                () => EnsureIdentity(expected, currentIdentity()),
                ct).ConfigureAwait(false);
        // The server path returns a snapshot with no bars; the identity is checked after resolving
        // because that call awaits.
        if (_api is not null && (await _api.ResolveSourceAsync(expected.Symbol, ct).ConfigureAwait(false)).Supported)
        {
            EnsureIdentity(expected, currentIdentity());
            return ServerRequest(expected.Mt5Account, expected.Symbol);
        }
        if (_ensureReady is not null)
            await _ensureReady(expected.Symbol, ct).ConfigureAwait(false);
        return ReadSnapshot(csv, expected.Mt5Account, expected.Symbol,
            () => EnsureIdentity(expected, currentIdentity()), ct);
    }

    /// <summary>
    /// Same source order as `CaptureAsync`, but it checks only that the symbol is still current,
    /// and snapshots carry account 0.
    /// </summary>
    public async Task<AnalysisMarketSnapshot> CaptureReadOnlyAsync(string? csv, string symbol,
        Func<bool> isCurrent, CancellationToken ct)
    {
        if (!isCurrent()) throw new InvalidOperationException("分析品种已切换，本轮已取消");
        if (_bridge is not null)
            return await CaptureFromSelectedConnectionAsync(
                csv,
                symbol,
                () => { if (!isCurrent()) throw new InvalidOperationException("分析品种已切换，本轮已取消"); },
                ct).ConfigureAwait(false);
        if (_api is not null && (await _api.ResolveSourceAsync(symbol, ct).ConfigureAwait(false)).Supported)
        {
            if (!isCurrent()) throw new InvalidOperationException("分析品种已切换，本轮已取消");
            return ServerRequest(0, symbol);
        }
        if (_ensureReady is not null)
            await _ensureReady(symbol, ct).ConfigureAwait(false);
        return ReadSnapshot(csv, 0, symbol, () =>
        {
            if (string.IsNullOrWhiteSpace(symbol) || !isCurrent())
                throw new InvalidOperationException("分析品种已切换，本轮已取消");
        }, ct);
    }

    /// <summary>
    /// Stamped with the wall clock rather than `_clock`, with no timeframes and the
    /// `server-request` source id.
    /// </summary>
    private static AnalysisMarketSnapshot ServerRequest(long account, string symbol)
        => new(account, symbol, 2, DateTime.UtcNow, DateTime.UtcNow, ImmutableArray<AnalysisTimeframe>.Empty)
        {
            SourceId = "server-request"
        };

    private async Task<AnalysisMarketSnapshot> CaptureFromSelectedConnectionAsync(
        string? csv,
        string symbol,
        Action ensureSelection,
        CancellationToken ct)
    {
        var connection = _bridge!.Mcp;
        // With no live connection, this falls back to the server-request placeholder with account
        // 0, even when called from `CaptureAsync` with a known account.
        if (connection is not { IsConnected: true, ConnectionId: { } connectionId })
            return ServerRequest(0, symbol);
        // The generation is captured so that a reconnect reusing the same connection id is still
        // detected after each frame.
        var connectionGeneration = connection.Generation;
        var status = connection.Snapshot
            ?? throw new InvalidOperationException("MT5 状态尚未就绪");
        // The identity comes from the connection's own status, and later payloads are checked
        // against it.
        var identity = new AnalysisIdentity(status.Account.Login, status.Symbol, connectionId);
        if (!string.Equals(status.Symbol, symbol, StringComparison.Ordinal))
            throw new InvalidOperationException("分析品种与已连接 MT5 品种不一致，请重新配置 MT5 品种");

        var started = _clock.GetUtcNow().UtcDateTime;
        var frames = new List<MarketBarFrameDto>();
        int? digits = null;
        foreach (var timeframe in MarketBarTimeframes.All)
        {
            var payload = await _bridge.RequestAnalysisBarsAsync(
                    connectionId,
                    timeframe,
                    MarketBarTimeframes.RequiredCount(timeframe),
                    EaMarketDataCollector.BridgeTimeout,
                    ct)
                .ConfigureAwait(false);
            // Every frame must carry the connected account, symbol and requested timeframe, and
            // the same digits as earlier frames.
            if (payload.Mt5Account != identity.Mt5Account || payload.Symbol != identity.Symbol
                || payload.Timeframe != timeframe || (digits is not null && digits != payload.Digits))
                throw new InvalidOperationException("MT5 K 线身份或周期不匹配，本轮已取消");
            digits = payload.Digits;
            frames.Add(new MarketBarFrameDto(
                timeframe,
                [.. payload.Bars.Select(b => new MarketCandleDto(
                    b.OpenTime, b.Open, b.High, b.Low, b.Close, b.Volume))]));
            // Both the caller's selection and the connection are rechecked after every frame, so
            // no batch mixes bars from two terminals or generations.
            ensureSelection();
            if (!connection.IsConnected || connection.Generation != connectionGeneration
                || connection.ConnectionId != connectionId)
                throw new InvalidOperationException("MT5 连接已切换，本轮已取消");
        }

        var completed = _clock.GetUtcNow().UtcDateTime;
        // `Single` needs exactly one H1 frame among the collected timeframes, or it throws.
        var atr = AtrSeries.Compute(
            frames.Single(f => f.Timeframe == "H1").Bars.Select(bar => new Bar(
                bar.OpenTime, bar.Open, bar.High, bar.Low, bar.Close, bar.TickVolume)).ToArray(), 14);
        // The bid and ask come from the status read before collection and are stamped with the
        // start time; an ATR of zero or less is passed as `null`.
        var quote = new MarketQuoteDto(
            status.Quote.Bid, status.Quote.Ask, atr is > 0 ? atr : null, started);
        if (!quote.IsValid)
            throw new InvalidOperationException("MT5 当前报价无效，本轮已取消");
        // Tagged `mcp-local`, the same id that `ReadSnapshot` requires of cached batches when an
        // API client is configured.
        var batch = new MarketBarBatchDto(
            1, "mcp-local", Guid.NewGuid().ToString("N"), identity.Symbol, digits!.Value,
            "broker_server_time", started, completed, frames, quote);
        return AnalysisMarketSnapshot.Create(
            batch, identity.Mt5Account, symbol, csv, completed);
    }

    private AnalysisMarketSnapshot ReadSnapshot(string? csv, long account, string symbol,
        Action ensureCurrent, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ensureCurrent();
        // A null csv becomes "", which splits to a single empty entry; that entry is not a server
        // timeframe, so the check below rejects it. "M5, H1" trims to ["M5","H1"], while "H1,H1"
        // fails the distinct-count check.
        var timeframes = (csv ?? "").Split(',', StringSplitOptions.TrimEntries);
        if (timeframes.Length == 0
            || timeframes.Any(tf => !MarketBarTimeframes.Server.Contains(tf, StringComparer.Ordinal))
            || timeframes.Distinct(StringComparer.Ordinal).Count() != timeframes.Length)
            throw new InvalidOperationException("K 线周期配置为空、重复或不支持；请选择 M5/M15/M30/H1/H4/D1");
        var batch = _readBatch(symbol) ?? throw new InvalidOperationException("本地尚无 " + symbol + " 的完整 K 线批次，跳过本轮分析");
        // With an API configured, only batches produced by the bridge path are accepted, with the
        // symbol compared case-insensitively.
        if (_api is not null && (batch.SourceId != "mcp-local" || !string.Equals(batch.Symbol, symbol, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("本地 K 线来源或品种不匹配，请等待本地行情就绪");

        AnalysisMarketSnapshot snapshot;
        try
        {
            snapshot = AnalysisMarketSnapshot.Create(batch, account, symbol, csv ?? "", _clock.GetUtcNow().UtcDateTime);
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException)
        {
            throw new InvalidOperationException("本地 K 线批次校验失败：" + e.Message, e);
        }
        // Checked again after building, since the selection may have changed while the batch was
        // read and validated.
        ensureCurrent();
        return snapshot;
    }
}
