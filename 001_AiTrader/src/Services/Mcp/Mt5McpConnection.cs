/*
 * Owns one MCP client session to MT5 and decides whether its data and commands still belong to the
 * live connection. Connecting validates the config and then checks the account, the market-watch
 * symbols, the status and the H1 bars before it publishes a connected state. Every invalidation
 * (reconnect, disconnect, failure, dispose) bumps a generation counter, and each read, write,
 * snapshot and client callback is tied to the generation it started under, so work from an older
 * generation is rejected. Reads and writes go through ExecuteCore, which takes the client and the
 * lifetime token under the lock. Snapshot refreshes recompute ATR at most once per interval, and a
 * trading-setup repair blocks execution and always ends in a disconnect.
 */
namespace AiTrader.Services.Mcp;

using AiTrader.Models;

/// <summary>
/// 进程内 MCP 信任边界。所有读写都携带连接代数，任何配置变化都会令旧代数失效。
/// </summary>
public sealed class Mt5McpConnection(
    Func<Mt5McpClient>? clientFactory = null,
    TimeProvider? clock = null) : IDisposable
{
    private readonly Func<Mt5McpClient> _clientFactory = clientFactory ?? (() => new Mt5McpClient(null));
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    /// <summary>
    /// Guards the connection fields and the generation changes. Changed and Error are raised only
    /// after this lock is released.
    /// </summary>
    private readonly object _sync = new();
    private static readonly TimeSpan AtrRefreshInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Replaced and cancelled on every invalidation, so any in-flight call linked to the old token
    /// stops.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private Mt5McpClient? _client;
    /// <summary>
    /// Set by Disconnect and Dispose. It blocks background reconnects until a foreground
    /// ConnectAsync clears it.
    /// </summary>
    private bool _manual;
    private bool _disposed;
    private DateTimeOffset _atrCapturedAt;
    /// <summary>
    /// Incremented only in InvalidateLocked. A captured value stays valid only until the next
    /// invalidation.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Volatile because RefreshAsync and the client CanExecute and mutation checks read it without
    /// taking the lock.
    /// </summary>
    private volatile bool _repairingTradingSetup;

    public McpConfig? Config { get; private set; }
    public bool IsConnected { get; private set; }
    public bool IsConnecting { get; private set; }
    public bool ManualDisconnect => this._manual;
    public long Generation => Interlocked.Read(ref this._generation);
    public string? ConnectionId { get; private set; }
    public StatusSnapshot? Snapshot { get; private set; }
    public IReadOnlyList<Mt5McpClient.SymbolInfo> Symbols { get; private set; } = [];
    /// <summary>
    /// Returns null while a connect is still validating, even though _client is already set.
    /// </summary>
    public Mt5McpClient? Client { get { lock (this._sync) return this.IsConnected ? this._client : null; } }
    public Mt5TradingSetupCheck? TradingSetup => this.Client?.TradingSetup;
    public Func<bool>? CanExecute { get; set; }
    public event Action? Changed;
    public event Action<string>? Error;

    public Task<bool> ConnectAsync(McpConfig config, CancellationToken ct = default)
        => this.ConnectCoreAsync(config, background: false, ct);

    /// <summary>
    /// Reuses the last accepted config and returns false if no connect has ever been attempted.
    /// </summary>
    public Task<bool> TryReconnectAsync(CancellationToken ct = default)
    {
        McpConfig? config = this.Config;
        return config is null ? Task.FromResult(false) : this.ConnectCoreAsync(config, background: true, ct);
    }

    private async Task<bool> ConnectCoreAsync(McpConfig config, bool background, CancellationToken ct)
    {
        if (!Validate(config))
            return false;
        // Copies the config so that filling in Symbol later does not change the caller's object;
        // the copy becomes Config.
        var saved = new McpConfig { Endpoint = config.Endpoint, Key = config.Key, Symbol = config.Symbol };
        long generation;
        CancellationToken lifetime;
        Mt5McpClient client;
        lock (this._sync)
        {
            // A background attempt gives up after a manual disconnect or while connecting or
            // connected. A foreground call always proceeds and tears down the current connection.
            if (this._disposed || (background && (this._manual || this.IsConnecting || this.IsConnected)))
                return false;
            // Bumps the generation, cancels the old lifetime and disposes the old client, so any
            // earlier connect attempt fails its generation check below.
            this.InvalidateLocked();
            if (!background)
                this._manual = false;
            this.IsConnecting = true;
            this.Config = saved;
            generation = this.Generation;
            lifetime = this._lifetime.Token;
            client = this._clientFactory();
            this._client = client;
            client.Configure(saved, saved.Key);
        }
        this.Changed?.Invoke();
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
        // One 20-second budget covers every validation call below.
        linked.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            long account = await client.GetAccountLoginAsync(linked.Token).ConfigureAwait(false);
            if (account <= 0)
                throw new InvalidOperationException("MCP 未返回有效 MT5 账户");
            IReadOnlyList<Mt5McpClient.SymbolInfo> rawSymbols =
                await client.GetMarketWatchSymbolsAsync(linked.Token).ConfigureAwait(false);

            Mt5McpClient.SymbolInfo[] symbols = [.. rawSymbols
                .Where(s => !string.IsNullOrWhiteSpace(s.Symbol))
                .DistinctBy(s => s.Symbol, StringComparer.Ordinal)];
            if (symbols.Length == 0)
            {
                throw new InvalidOperationException("MT5 品种列表为空，请在市场报价中添加品种");
            }
            // With no configured symbol, this picks the first symbol whose TradeMode is 4,
            // otherwise the first symbol. A configured symbol must match exactly or connecting
            // fails. Example: [A mode 0, B mode 4] with an empty symbol gives B.
            saved.Symbol = string.IsNullOrWhiteSpace(saved.Symbol)
                ? symbols.FirstOrDefault(s => s.TradeMode == 4)?.Symbol ?? symbols[0].Symbol
                : symbols.FirstOrDefault(s => s.Symbol == saved.Symbol)?.Symbol
                  ?? throw new InvalidOperationException("所选品种不在 MT5 市场报价列表中");
            client.SetSymbol(saved.Symbol);

            StatusSnapshot snapshot = await client.GetStatusAsync(linked.Token).ConfigureAwait(false);
            // The status must report the same login read at the start; otherwise the account
            // changed mid-validation.
            if (snapshot.Account.Login != account)
                throw new InvalidOperationException("MT5 在连接验证期间切换了账户");

            DateTime now = await client.GetBrokerNowAsync(linked.Token).ConfigureAwait(false);
            // Fetches H1 bars from 14 days before broker time to one day after it, the same window
            // RefreshAsync uses for ATR.
            IReadOnlyList<BarDto> bars = await client.GetChartHistoryAsync(
                saved.Symbol, "H1", now.AddDays(-14), now.AddDays(1), 32, linked.Token).ConfigureAwait(false);
            // At least one bar must have a positive open time, finite open and close values, and a
            // high no lower than its low.
            if (!bars.Any(bar => bar.OpenTime > 0 && double.IsFinite(bar.Open) && double.IsFinite(bar.Close)
                                 && bar.High >= bar.Low))
            {
                throw new InvalidOperationException("MCP 未返回有效 H1 K 线");
            }
            // Reads the login again, because bars fetched after an account switch would give a
            // wrong ATR.
            if (await client.GetAccountLoginAsync(linked.Token).ConfigureAwait(false) != account)
                throw new InvalidOperationException("MT5 在 K 线验证期间切换了账户");

            lock (this._sync)
            {
                // A newer connect or a disconnect has taken over. The method leaves that state
                // alone and returns false without raising Error.
                if (generation != this.Generation || this._manual)
                    return false;
                // If the timeout fired after the last await, this throws, and the catch below
                // invalidates the connection.
                linked.Token.ThrowIfCancellationRequested();
                this.IsConnected = true;
                this.IsConnecting = false;
                snapshot.AtrH1 = ComputeAtr(bars);
                this._atrCapturedAt = this._clock.GetUtcNow();
                this.Snapshot = snapshot;
                this.Symbols = symbols;
                this.ConnectionId = $"mcp-{Guid.NewGuid():N}";
                // The client may run commands only while this generation is live, no repair is
                // running, the latest snapshot allows trading and the external CanExecute agrees.
                client.CanExecute = () => this.IsCurrent(generation) && !this._repairingTradingSetup
                                           && this.Snapshot?.TradingAllowed == true
                                           && (this.CanExecute?.Invoke() ?? true);
                // Before each mutation the client re-reads status through VerifyForMutationAsync,
                // bound to this generation.
                client.BeforeMutation = token => this.VerifyForMutationAsync(client, generation, token);
            }
            this.Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            // Invalidates only if this attempt is still current. The error message is suppressed
            // when the caller's own token was cancelled.
            this.InvalidateIfCurrent(generation, ct.IsCancellationRequested ? null : ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns false, without throwing, during a repair or on any failure. Failures other than
    /// rejections and tool errors also invalidate the connection through ExecuteCore.
    /// </summary>
    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        if (this._repairingTradingSetup)
            return false;
        try
        {
            await this.ReadAsync(async (client, token) =>
            {
                long generation = this.Generation;
                StatusSnapshot snapshot = await client.GetStatusAsync(token).ConfigureAwait(false);
                double? atr = null;
                bool atrWasDue;
                lock (this._sync)
                    atrWasDue = this._clock.GetUtcNow() - this._atrCapturedAt >= AtrRefreshInterval;
                if (atrWasDue)
                {
                    DateTime now = await client.GetBrokerNowAsync(token).ConfigureAwait(false);
                    IReadOnlyList<BarDto> bars = await client.GetChartHistoryAsync(
                        snapshot.Symbol, "H1", now.AddDays(-14), now.AddDays(1), 32, token).ConfigureAwait(false);
                    // 若期间切户，放弃这一批 K 线。
                    if (await client.GetAccountLoginAsync(token).ConfigureAwait(false)
                        != snapshot.Account.Login)
                    {
                        throw new InvalidOperationException("MT5 在 ATR 更新期间切换了账户");
                    }
                    atr = ComputeAtr(bars);
                }
                // Throws if the generation, account or symbol changed, and the ReadAsync call
                // fails with it.
                this.PublishSnapshot(generation, snapshot, atr);
                return true;
            }, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Accepts a snapshot only for the current generation with the same login and symbol as the
    /// published one. A null atr keeps the existing ATR, and a value resets the capture time.
    /// </summary>
    private void PublishSnapshot(long generation, StatusSnapshot snapshot, double? atr = null)
    {
        lock (this._sync)
        {
            if (!this.IsCurrent(generation))
                throw new OperationCanceledException("MCP 连接已变更");
            if (this.Snapshot is null || snapshot.Account.Login != this.Snapshot.Account.Login
                || snapshot.Symbol != this.Snapshot.Symbol)
            {
                throw new InvalidOperationException("MT5 账户或品种已切换");
            }
            snapshot.AtrH1 = atr ?? this.Snapshot.AtrH1;
            if (atr.HasValue)
                this._atrCapturedAt = this._clock.GetUtcNow();
            this.Snapshot = snapshot;
        }
        this.Changed?.Invoke();
    }

    /// <summary>
    /// Checks locally first, then fetches fresh status. PublishSnapshot rejects an account or
    /// symbol switch, and the fresh TradingAllowed flag decides the final check.
    /// </summary>
    private async Task VerifyForMutationAsync(Mt5McpClient client, long generation, CancellationToken ct)
    {
        if (!this.IsCurrent(generation) || this._repairingTradingSetup || !(this.CanExecute?.Invoke() ?? true))
            throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止");
        StatusSnapshot snapshot = await client.GetStatusAsync(ct).ConfigureAwait(false);
        // Only a current account/symbol may authorize a mutation. Preserve the
        // fresh trading flags but keep the current ATR.
        this.PublishSnapshot(generation, snapshot, null);
        if (!snapshot.TradingAllowed || !(this.CanExecute?.Invoke() ?? true))
            throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止");
    }

    /// <summary>
    /// Marks the disconnect as manual, so TryReconnectAsync will not revive it.
    /// </summary>
    public void Disconnect()
    {
        lock (this._sync) { this._manual = true; this.InvalidateLocked(); }
        this.Changed?.Invoke();
    }

    /// <summary>
    /// Unlike Disconnect, this leaves the manual flag unset, so a background reconnect is still
    /// allowed.
    /// </summary>
    public void MarkUnavailable(string reason)
    {
        lock (this._sync) this.InvalidateLocked();
        this.Error?.Invoke(reason);
        this.Changed?.Invoke();
    }

    public Task<T> ReadAsync<T>(Func<Mt5McpClient, CancellationToken, Task<T>> read,
        CancellationToken ct = default)
        => this.ExecuteCore(read, ct, write: false, null);

    public Task<T> ExecuteAsync<T>(Func<Mt5McpClient, CancellationToken, Task<T>> execute,
        CancellationToken ct = default, Func<bool>? beforeExecute = null)
        => this.ExecuteCore(execute, ct, write: true, beforeExecute);

    public Task<Mt5TradingSetupCheck> CheckTradingSetupAsync(CancellationToken ct = default)
        => this.ReadAsync(async (client, token) =>
        {
            long generation = this.Generation;
            var check = await client.CheckTradingSetupAsync(token).ConfigureAwait(false);
            StatusSnapshot snapshot = await client.GetStatusAsync(token).ConfigureAwait(false);
            this.PublishSnapshot(generation, snapshot);
            return client.TradingSetup ?? check;
        }, ct);

    /// <summary>
    /// Requires a connected client whose setup reports CanRepair and no repair already running. The
    /// flag set under the lock blocks refreshes and all command execution until the finally block.
    /// </summary>
    public async Task RepairTradingSetupAsync(CancellationToken ct = default)
    {
        Mt5McpClient? client;
        lock (this._sync)
        {
            if (!this.IsConnected || this._client?.TradingSetup?.CanRepair != true || this._repairingTradingSetup)
                throw new McpOperationRejectedException("MT5 当前无法一键修复，请先检查下单环境");
            client = this._client;
            this._repairingTradingSetup = true;
        }
        try
        {
            // Runs as a read, so no write guard is installed, and the captured client is used
            // directly.
            await this.ReadAsync(async (_, token) =>
            {
                await client.RepairTradingSetupAsync(token).ConfigureAwait(false);
                return true;
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            lock (this._sync) this._repairingTradingSetup = false;
            // Always disconnects, even on success, and manually, so only a foreground ConnectAsync
            // restores the session.
            this.Disconnect();
        }
    }

    private async Task<T> ExecuteCore<T>(Func<Mt5McpClient, CancellationToken, Task<T>> fn, CancellationToken ct,
        bool write, Func<bool>? guard)
    {
        long generation;
        Mt5McpClient? client;
        CancellationToken connectionToken;
        lock (this._sync)
        {
            if (!this.IsConnected || this._client is null)
                throw new InvalidOperationException("MCP 未连接");
            client = this._client;
            generation = this.Generation;
            connectionToken = this._lifetime.Token;
        }
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, connectionToken);
        // The previous guard is saved and restored in finally, so nested write calls give back the
        // outer guard.
        Func<bool>? previous = client.OperationGuard.Value;
        if (write)
        {
            // The client consults this guard during the write, and it fails as soon as this
            // generation is invalidated.
            client.OperationGuard.Value = () => this.IsCurrent(generation) && (guard?.Invoke() ?? true);
        }
        try
        {
            // A write is rejected before it runs if the external CanExecute or the per-call guard
            // says no.
            if (write && (!(this.CanExecute?.Invoke() ?? true) || !(guard?.Invoke() ?? true)))
                throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止");
            T result = await fn(client, linked.Token).ConfigureAwait(false);
            // The result is discarded if cancellation happened or the connection changed while the
            // call ran.
            linked.Token.ThrowIfCancellationRequested();
            if (!this.IsCurrent(generation))
                throw new OperationCanceledException("MCP 连接已变更");
            return result;
        }
        catch (McpOperationRejectedException)
        {
            throw;
        }
        catch (McpToolException)
        {
            throw;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !write)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A no-op if the generation already moved on, as when the lifetime token was cancelled
            // by an invalidation.
            this.InvalidateIfCurrent(generation, ex.Message);
            throw;
        }
        finally
        {
            if (write)
                client.OperationGuard.Value = previous;
        }
    }

    private bool IsCurrent(long generation)
    {
        lock (this._sync) return this.IsConnected && !this._disposed && generation == this.Generation;
    }

    /// <summary>
    /// ATR over the fetched bars with a period of 14, mapping each bar's tick volume into the Bar
    /// volume field.
    /// </summary>
    private static double ComputeAtr(IReadOnlyList<BarDto> bars)
        => AtrSeries.Compute([.. bars.Select(b => new Bar(b.OpenTime, b.Open, b.High, b.Low, b.Close, b.TickVolume))],
            14);

    /// <summary>
    /// Skips the teardown and the events when the given generation is already stale.
    /// </summary>
    private void InvalidateIfCurrent(long generation, string? reason)
    {
        lock (this._sync)
        {
            if (generation != this.Generation)
                return;
            this.InvalidateLocked();
        }
        if (reason is not null) this.Error?.Invoke(reason);
        this.Changed?.Invoke();
    }

    /// <summary>
    /// The caller must hold _sync. The new lifetime is installed before the old one is cancelled
    /// and disposed, then the generation is bumped and the client is disposed and cleared.
    /// </summary>
    private void InvalidateLocked()
    {
        CancellationTokenSource old = this._lifetime;
        this._lifetime = new CancellationTokenSource();
        this.IsConnected = false;
        this.IsConnecting = false;
        this.Snapshot = null;
        this.ConnectionId = null;
        this.Symbols = [];
        this._atrCapturedAt = default;
        Interlocked.Increment(ref this._generation);
        old.Cancel();
        old.Dispose();
        this._client?.Dispose();
        this._client = null;
    }

    /// <summary>
    /// Requires an absolute http or https endpoint and a non-blank key.
    /// </summary>
    private static bool Validate(McpConfig? c)
        => c is not null && Uri.TryCreate(c.Endpoint, UriKind.Absolute, out Uri? endpoint)
           && endpoint.Scheme is "http" or "https" && !string.IsNullOrWhiteSpace(c.Key);

    public void Dispose()
    {
        // Idempotent. It also disposes the fresh lifetime source that InvalidateLocked just
        // created.
        lock (this._sync)
        {
            if (this._disposed)
                return;
            this._disposed = true;
            this._manual = true;
            this.InvalidateLocked();
            this._lifetime.Dispose();
        }
    }
}
