/*
 * Posts the public position snapshot from MT5 status updates to the copy-trading server, and while
 * copying is enabled also sends a heartbeat and runs an hourly history sync. StatusPoller updates
 * reach OnStatusUpdated, which resets per-session state on an account or identity switch and then
 * calls PublishIfChangedAsync. That method diffs against the last successful snapshot and posts
 * only on a difference. Each async path captures _operationVersion and the identity first and
 * rechecks them after every await, so work from a session that was toggled, switched or
 * re-filtered is dropped.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

/// <summary>
/// 带单发布器：仅在 MT5 桥接可读的公开持仓 diff 变化时把公开持仓快照
/// POST 到发布端服务器。本类只发布快照。
///
/// 触发逻辑：
/// - 与上次成功发布的快照相比有变化 ⇒ 发布一次
/// - 开启带单后的首次发布单独标记
/// - 发布失败不清空 _lastPublished，下一轮仍据真实差异重试
/// - 带单开关开启后每 10 秒发送一次独立心跳
/// 额外：
/// - 历史成交每小时定时同步一次（RefreshHistoryAsync）
/// </summary>
public sealed class CopyPublisher : System.IDisposable
{
    /// <summary>
    /// A single slot: publishes never queue, and a call that finds it held just returns, since the
    /// unchanged baseline lets a later update retry.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CopyTradingApiClient _api;
    private readonly StatusPoller _poller;
    private readonly DispatcherTimer _heartbeat;
    private readonly DispatcherTimer _historyRefresh;
    private System.Func<CancellationToken, Task>? _refreshHistoryAsync;
    /// <summary>
    /// Replaced only after a successful publish in a still-current session, and reset together with
    /// _hasPublished whenever the session changes.
    /// </summary>
    private List<CopyPublishDiff.Snapshot> _lastPublished = new();
    private bool _hasPublished;
    /// <summary>
    /// Handed to ToRequest to flag the first publish after enabling; cleared on disable and on
    /// OnUnavailable.
    /// </summary>
    private bool _hasPublishedSinceEnabled;
    private bool _enabled;
    private string _symbolWhitelist = "";
    /// <summary>
    /// Bumped by whitelist changes, real Enabled toggles and OnUnavailable; IsCurrent discards work
    /// captured under an older value.
    /// </summary>
    private long _operationVersion;
    private AnalysisIdentity? _lastIdentity;
    private long _lastAccount;
    private string? _notifiedReason;
    /// <summary>
    /// Starts at the unknown sentinel, so the first response carrying a different count raises
    /// FollowerCountChanged.
    /// </summary>
    private int _followerCount = PublishingSignalStats.FollowerCountUnknown;
    private readonly SignalSpreadSampler _spreads = new();

    /// <summary>每 10 秒独立心跳。</summary>
    private static readonly System.TimeSpan HeartbeatInterval =
        System.TimeSpan.FromSeconds(10);

    /// <summary>主动读取 MT5 历史并递交服务端的时间间隔。</summary>
    private static readonly System.TimeSpan HistoryRefreshInterval =
        System.TimeSpan.FromHours(1);
    public string SymbolWhitelist { get => _symbolWhitelist;
        // The comparison is ordinal, so a change of case alone also bumps the version and discards
        // the baseline, because Extract filters by this list.
        set { if (!string.Equals(_symbolWhitelist, value, System.StringComparison.Ordinal))
                { _symbolWhitelist = value ?? ""; _operationVersion++; _lastPublished = new(); _hasPublished = false; } } }

    /// <summary>按 MT5 账号返回需从公开快照中排除的持仓 ticket。</summary>
    public System.Func<long, IReadOnlySet<long>?>? ActiveMirrorTickets { get; set; }

    /// <summary>读取标的报价，供点差采样。</summary>
    public System.Func<CancellationToken, Task<IReadOnlyList<Mt5McpClient.SymbolInfo>>>? ReadSymbolQuotesAsync { get; set; }

    /// <summary>读取并递交 MT5 历史成交，供定时同步使用。</summary>
    public System.Func<CancellationToken, Task>? RefreshHistoryAsync
    {
        get => _refreshHistoryAsync;
        set
        {
            _refreshHistoryAsync = value;
            // Assigning a delegate while enabled starts the timer; assigning null leaves it
            // running, and the tick then returns early.
            if (_enabled && value != null) _historyRefresh.Start();
        }
    }

    public event System.Action<int>? FollowerCountChanged;

    public bool Enabled { get => _enabled;
        // The version bump and spread reset happen only on a real change, but _notifiedReason
        // clears on every assignment, so the next rejection is announced again.
        set { if (_enabled != value) { _operationVersion++; _spreads.Reset(); } _enabled = value; _notifiedReason = null;
            if (value) { _heartbeat.Start(); if (_refreshHistoryAsync != null) _historyRefresh.Start(); }
            else { _heartbeat.Stop(); _historyRefresh.Stop(); _lastPublished = new(); _hasPublished = false; _hasPublishedSinceEnabled = false; } } }
    public System.Func<bool>? CanOperate { get; set; }
    public System.Func<AnalysisIdentity?>? CurrentIdentity { get; set; }
    public event System.Action<string>? Log;
        public event System.Action<string>? RejectedFirstSeen;

    public CopyPublisher(CopyTradingApiClient api, StatusPoller poller)
    {
        _api = api;
        _poller = poller;
        _heartbeat = new DispatcherTimer { Interval = HeartbeatInterval };
        _heartbeat.Tick += async (_, _) => await SendHeartbeatAsync().ConfigureAwait(true);
        _historyRefresh = new DispatcherTimer { Interval = HistoryRefreshInterval };
        _historyRefresh.Tick += async (_, _) =>
        {
            var refresh = RefreshHistoryAsync;
            // Both are rechecked at tick time, and failures are logged rather than thrown from the
            // timer tick.
            if (refresh == null || !Enabled) return;
            try { await refresh(CancellationToken.None).ConfigureAwait(true); }
            catch (System.Exception ex) { Log?.Invoke("MT5 历史成交定时同步异常: " + ex.Message); }
        };
        _poller.Updated += OnStatusUpdated;
        _poller.Unavailable += OnUnavailable;
    }

    /// <summary>
    /// Also used for account or identity switches; forgetting the last pair forces OnStatusUpdated
    /// to record it again.
    /// </summary>
    private void OnUnavailable(string _)
    {
        _spreads.Reset(); _operationVersion++;
        _lastAccount = 0; _lastIdentity = null;
        _lastPublished = new(); _hasPublished = false; _hasPublishedSinceEnabled = false;
    }

    /// <summary>
    /// Needs the session guard to accept the current state and no version bump since the caller
    /// captured version.
    /// </summary>
    private bool IsCurrent(AnalysisIdentity? identity, long version) =>
        CopySessionGuard.IsCurrent(_enabled, CanOperate?.Invoke() != false,
            CurrentIdentity != null, identity, CurrentIdentity?.Invoke()) &&
        version == _operationVersion;

    private void OnStatusUpdated(StatusSnapshot snap)
    {
        if (CanOperate?.Invoke() == false || !snap.PositionsAvailable) return;
        var identity = CurrentIdentity?.Invoke();
        // With an identity source, updates for any other MT5 account are ignored without touching
        // state.
        if (CurrentIdentity != null && (identity == null || identity.Mt5Account != snap.Account.Login)) return;
        // The pair is recorded even while disabled, and SendHeartbeatAsync refuses to run until it
        // matches.
        if (_lastAccount != snap.Account.Login || _lastIdentity != identity)
        { OnUnavailable(""); _lastIdentity = identity; }
        _lastAccount = snap.Account.Login;
        if (!_enabled) return;
        if (ReadSymbolQuotesAsync is { } reader)
            _spreads.RefreshAsync(reader);
        _ = PublishIfChangedAsync(snap);
    }

    private async Task PublishIfChangedAsync(StatusSnapshot snap)
    {
        var identity = CurrentIdentity?.Invoke();
        // Captured once here and compared again after taking the gate and after the server call.
        var version = _operationVersion;
        if (!IsCurrent(identity, version) || !snap.PositionsAvailable ||
            (identity != null && identity.Mt5Account != snap.Account.Login)) return;
        if (!await _gate.WaitAsync(0).ConfigureAwait(true))
            return;
        try
        {
            if (!IsCurrent(identity, version)) return;
            // Extract applies the whitelist and drops the tickets ActiveMirrorTickets returns for
            // this login.
            var current = CopyPublishDiff.Extract(snap.Positions, _symbolWhitelist, ActiveMirrorTickets?.Invoke(snap.Account.Login));
            if (!CopyPublishDiff.NeedsPublish(_hasPublished, _lastPublished, current))
                return;
            var login = snap.Account.Login;
            if (login <= 0)
            {
                Log?.Invoke("MT5 账号未就绪，本轮跳过带单发布");
                return;
            }
            var request = CopyPublishDiff.ToRequest(current, login,
                snap.Account.Balance, snap.Account.Equity, _hasPublishedSinceEnabled, AccountStatistics(snap));
            var res = await _api.PublishAsync(request).ConfigureAwait(true);
            // A late response from an outdated session changes neither the baseline nor the
            // reported state.
            if (!IsCurrent(identity, version)) return;
            if (!res.Ok)
            {
                ReportResult(res, "带单快照发布失败，稍后重试");
                return;
            }
            ReportResult(res);
            // 记录刚发布的快照作为后续 diff 的基线。
            _lastPublished = current;
            _hasPublished = true;
            _hasPublishedSinceEnabled = true;
            Log?.Invoke($"带单快照已发布，公开持仓 {current.Count} 笔");
        }
        catch (System.Exception ex)
        {
            Log?.Invoke("带单快照发布异常: " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SendHeartbeatAsync()
    {
        var identity = CurrentIdentity?.Invoke();
        var version = _operationVersion;
        if (!IsCurrent(identity, version)) return;
        var snap = _poller.ReadNow();
        // Heartbeats go only for a positive login whose account and identity match the pair
        // OnStatusUpdated last recorded.
        if (snap == null || !snap.PositionsAvailable || snap.Account.Login <= 0 ||
            snap.Account.Login != _lastAccount || _lastIdentity != identity ||
            (identity != null && identity.Mt5Account != snap.Account.Login)) return;
        try
        {
            var response = await _api.HeartbeatAsync(new(
                snap.Account.Login, snap.Account.Balance, snap.Account.Equity)
            { AccountStatistics = AccountStatistics(snap) }).ConfigureAwait(true);
            // No fallback text is given, so plain heartbeat failures stay silent; rejections are
            // still logged.
            if (IsCurrent(identity, version))
                ReportResult(response);
        }
        catch (System.Exception ex) { Log?.Invoke("带单心跳异常: " + ex.Message); }
    }

    private CopyAccountStatisticsDto AccountStatistics(StatusSnapshot snapshot)
    {
        var account = snapshot.Account;
        // With MCP evidence the reported figures are sent, including floating profit and credit;
        // otherwise the basic account fields are used and those two stay null.
        var hasReported = account.HasMcpStatisticsEvidence;
        return new CopyAccountStatisticsDto
        {
            Balance = hasReported ? account.ReportedBalance : account.Balance,
            Equity = hasReported ? account.ReportedEquity : account.Equity,
            FloatingProfit = hasReported ? account.ReportedProfit : null,
            Credit = hasReported ? account.ReportedCredit : null,
            Margin = hasReported ? account.ReportedMargin : account.Margin,
            FreeMargin = hasReported ? account.ReportedFreeMargin : account.FreeMargin,
            Currency = hasReported ? account.ReportedCurrency : account.Currency,
            Server = account.Server,
            Broker = account.Broker,
            AccountType = account.Type,
            Leverage = account.Leverage,
            SymbolSpreads = _spreads.Snapshot
        };
    }

    private void ReportResult(CopyPublishResult res, string fallbackLog = "")
    {
        if (res.HasFollowerCount && _followerCount != res.FollowerCount)
        {
            _followerCount = res.FollowerCount;
            FollowerCountChanged?.Invoke(_followerCount);
        }
        if (res.Ok)
        {
            if (_notifiedReason != null)
            {
                _notifiedReason = null;
                Log?.Invoke("带单上行已恢复正常");
            }
            return;
        }
        // A failure that is not a rejection logs only the caller's fallback text, if any.
        if (!res.IsRejected)
        {
            if (fallbackLog.Length > 0) Log?.Invoke(fallbackLog);
            return;
        }
        var reason = res.Reason;
        Log?.Invoke("带单发布被拒：" + reason);
        // Every rejection is logged, but RejectedFirstSeen fires only for a reason different from
        // the last one announced.
        if (_notifiedReason != reason) { _notifiedReason = reason; RejectedFirstSeen?.Invoke(reason); }
    }

    /// <summary>清空 diff 基线后立即上行一次当前快照。</summary>
    public async Task ForcePublishAsync()
    {
        // Clearing first means that even if the gate is busy, the next status update diffs against
        // an empty baseline.
        _lastPublished = new();
        _hasPublished = false;
        var snap = _poller.ReadNow();
        if (snap == null) return;
        var identity = CurrentIdentity?.Invoke();
        if (_lastAccount != snap.Account.Login || _lastIdentity != identity)
        { OnUnavailable(""); _lastIdentity = identity; _lastAccount = snap.Account.Login; }
        await PublishIfChangedAsync(snap).ConfigureAwait(true);
    }

    public void Dispose()
    {
        _spreads.Reset();
        _heartbeat.Stop();
        _historyRefresh.Stop();
        _poller.Updated -= OnStatusUpdated;
        _poller.Unavailable -= OnUnavailable;
        _gate.Dispose();
    }
}
