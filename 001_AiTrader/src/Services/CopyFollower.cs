/*
 * Runs copy trading: on a 3-second background dispatcher timer it fetches the leader's position
 * mirror, checks that the session and MT5 state still fit, and asks MirrorReconciler for a plan of
 * actions. It then executes that plan through TradeFlagWriter and records each outcome in
 * CopyMirrorRepository. Each round snapshots the account key, target share code, operation version
 * and identity, and re-checks them after every await. Enabled, FollowShareCode and SetAccountKey
 * bump the version, so a round already in flight drops its remaining work. A one-permit semaphore
 * taken with zero wait keeps rounds from overlapping. Opens that need deviation confirmation show
 * a modal dialog, and later ticks push live prices into it.
 */
using System.Windows;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;
using AiTrader.ViewModels;
using AiTrader.Views;

namespace AiTrader.Services;

/// <summary>
/// 跟单对齐：对被跟随者每 3s 拉一次镜像，经 <see cref="MirrorReconciler"/>
/// 规划成动作，走现有 <see cref="TradeFlagWriter"/> 下发。
///
/// 设计纪律：
/// · 幂等：拉取/失败/拒绝都不推进状态，下 3s 按差额重试，绝不堆积；
/// · 跟单单号写进 comment，重启后能对上账无需额外建表。
/// </summary>
public sealed class CopyFollower : IDisposable
{
    /// <summary>
    /// Passed unchanged to MirrorReconciler.Reconcile on every round.
    /// </summary>
    private const bool SingleSymbolOnly = true;
    /// <summary>
    /// Used as the timer interval; the timer only runs while Enabled is true.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private readonly CopyTradingApiClient _api;
    private readonly CopyMirrorRepository _repo;
    private readonly CopySymbolMapRepository _symbolMapRepo;
    private readonly StatusPoller _poller;
    private readonly TradeFlagWriter _trader;
    private readonly SymbolTablePoller _symbols;
    private readonly Func<CopyTradingOptions> _options;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// One permit, taken with a zero timeout in TickAsync, so a tick that arrives while a round is
    /// still awaiting is dropped rather than queued. It is disposed either by Dispose or by the
    /// round that still holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set once by Dispose; the finally block of a running round reads it to choose between
    /// releasing and disposing the gate.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Cleared when copying is disabled, so re-enabling shows first-seen skip notices again.
    /// </summary>
    private readonly HashSet<MirrorSkipReason> _notified = [];     // 会话内「首次」提示去重
    private string _accountKey = "";
    private string _followShareCode = "";
    private string _leaderShareCode = "";
    /// <summary>
    /// Derived from the leader share code by StableScopeId; together with _accountKey it scopes
    /// every repository read and write.
    /// </summary>
    private int _leaderCustomerId;
    /// <summary>
    /// Incremented whenever enablement, follow target or account key really changes; rounds compare
    /// their captured copy against it to detect staleness.
    /// </summary>
    private long _operationVersion;
    private bool _enabled;
    /// <summary>
    /// Set only on an off-to-on transition; cleared only after a round finishes while still
    /// current, so an interrupted round leaves it for the next one.
    /// </summary>
    private bool _rebasePartialCloseOnNextTick;
    /// <summary>
    /// True while a confirmation dialog is open. TickAsync pushes prices while it is set, and
    /// ConfirmThenOpenAsync refuses to open a second dialog.
    /// </summary>
    private bool _confirmInFlight;
    /// <summary>
    /// Selects the price pushed to the dialog: ask for a buy, bid otherwise.
    /// </summary>
    private bool _confirmIsBuy;
    /// <summary>
    /// Reset to null once all preconditions pass, which logs a single recovery line.
    /// </summary>
    private string? _idleReason;   // 前置条件变化才打一行日志(去刷屏)

    /// <summary>最近一次镜像拉取解析出的「信号源实际交易品种」(忽略大小写去重)。
    /// 供主线程据此补订阅本机还没订阅的品种。</summary>
    public IReadOnlyList<string> LastLeaderSymbols { get; private set; } = [];

    /// <summary>外部判定当前是否允许执行跟单(未设置视为允许)。</summary>
    public Func<bool>? CanOperate { get; set; }

    /// <summary>当前登录身份；每轮开始时记下，身份变化则本轮作废。</summary>
    public Func<AnalysisIdentity>? CurrentIdentity { get; set; }

    public CopyFollower(
        CopyTradingApiClient api,
        CopyMirrorRepository repo,
        CopySymbolMapRepository symbolMapRepo,
        StatusPoller poller,
        TradeFlagWriter trader,
        SymbolTablePoller symbols,
        Func<CopyTradingOptions> options)
    {
        _api = api; _repo = repo; _symbolMapRepo = symbolMapRepo; _poller = poller;
        _trader = trader; _symbols = symbols; _options = options;
        // Background priority keeps ticks below input and rendering work on the UI dispatcher.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = PollInterval };
        // Async lambda handler; TickAsync catches its own exceptions, so none escape the timer
        // event.
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public event Action<string>? Log;
    /// <summary>新出现的跳过(原因首次出现，供首页横幅)。</summary>
    public event Action<MirrorSkip>? SkipFirstSeen;
    /// <summary>本轮全量跳过列表(供「仓位与跟单」表格)。</summary>
    public event Action<IReadOnlyList<MirrorSkip>>? SkipsUpdated;
    /// <summary>本轮拉到的订阅(可能为空)，供横幅提示。</summary>
    public event Action<CopySubscriptionDto?>? SubscriptionUpdated;
    /// <summary>本轮对齐计划含动作且已执行完毕。</summary>
    public event Action? MirrorApplied;

    /// <summary>开关：启用后每 3 秒对齐一次镜像。</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Only a real change invalidates in-flight rounds; setting the same value still logs
            // and starts or stops the timer again.
            if (_enabled != value) _operationVersion++;
            // Only the transition from disabled to enabled asks the next round to rebase its
            // partial-close baselines.
            if (value && !_enabled) _rebasePartialCloseOnNextTick = true;
            _enabled = value;
            Log?.Invoke(value ? "跟单已启用，开始每 3 秒对齐镜像" : "跟单已停用");
            if (value)
            {
                _timer.Start();
                // Fire-and-forget refresh of the broker symbol table; its result is read later
                // through _symbols.Cached.
                _ = _symbols.RequestAsync(CancellationToken.None);   // 先补齐信号源品种的规格，后续对齐才不会因缺规格跳过
            }
            else { _timer.Stop(); _notified.Clear(); }
        }
    }

    /// <summary>当前客户端跟随的注册跟单方短码。</summary>
    public string FollowShareCode
    {
        get => _followShareCode;
        set
        {
            // An unchanged value returns without bumping the version.
            if (_followShareCode == value) return;
            _followShareCode = value ?? "";
            _operationVersion++;
        }
    }

    public void SetAccountKey(string accountKey)
    {
        // The version bumps only when the key really differs, so repeated calls with the same key
        // leave running rounds valid.
        if (_accountKey != accountKey) _operationVersion++;
        _accountKey = accountKey ?? "";
    }

    /// <summary>
    /// CopySessionGuard.IsCurrent covers enablement, CanOperate (missing means allowed) and whether
    /// the identity captured at round start still matches. The account key and version must equal
    /// their captured values, and the captured target must match the trimmed current share code,
    /// ignoring case.
    /// </summary>
    private bool IsRoundCurrent(string accountKey, string target, long version, AnalysisIdentity? identity) =>
        CopySessionGuard.IsCurrent(_enabled, CanOperate?.Invoke() ?? true, CurrentIdentity is not null, identity, CurrentIdentity?.Invoke())
        && accountKey == _accountKey
        && version == _operationVersion
        && string.Equals(target, FollowShareCode.Trim(), StringComparison.OrdinalIgnoreCase);

    private async Task TickAsync()
    {
        // Checked before the gate, so a disabled or blocked follower does not even push dialog
        // prices.
        if (!_enabled || !(CanOperate?.Invoke() ?? true)) return;
        if (_confirmInFlight)
        {
            // Prices are pushed before the gate because the round holding the gate is the one
            // awaiting the dialog; later ticks feed the dialog and then fail WaitAsync(0).
            var quote = _poller.LastSnapshot?.Quote;
            if (quote is not null) PriceTick?.Invoke(_confirmIsBuy ? quote.Ask : quote.Bid);
        }
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            // Round snapshot: every later IsCurrent check compares the live state against these
            // captured values.
            var target = (FollowShareCode ?? "").Trim();
            var accountKey = _accountKey;
            var version = _operationVersion;
            var identity = CurrentIdentity?.Invoke();
            bool IsCurrent() => IsRoundCurrent(accountKey, target, version, identity);

            if (!IsCurrent()) return;
            if (target.Length == 0)
            {
                ReportIdle("未选择跟单对象，不执行任何跟单动作");
                return;
            }
            // A null result means the fetch failed; the round ends and the next tick retries.
            var mirror = await _api.GetMirrorAsync(target, CancellationToken.None);
            // Re-checked after the await, because the target, account or enablement may have
            // changed during the network call.
            if (!IsCurrent()) return;
            if (mirror is null)
            {
                ReportIdle("镜像拉取失败（网络或服务端），本轮跳过");
                return;
            }
            // Raised even when the subscription is null, so the banner can show that no
            // subscription is active.
            SubscriptionUpdated?.Invoke(mirror.Subscription);
            if (mirror.Subscription is null)
            {
                ReportIdle("当前没有生效的订阅，不执行任何跟单动作");
                return;
            }
            // For example, share code "ab" gives the same scope id as "AB", because StableScopeId
            // trims and upper-cases the code first.
            _leaderCustomerId = StableScopeId(mirror.Subscription.LeaderShareCode);
            _leaderShareCode = mirror.Subscription.LeaderShareCode ?? "";
            // An empty leader position list keeps the previously published symbols instead of
            // clearing them.
            if (mirror.Positions.Count > 0)
                LastLeaderSymbols = mirror.Positions
                    .Select(p => p.Symbol)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

            var snapshot = _poller.LastSnapshot;
            // The snapshot's login must equal the identity's MT5 account when an identity was
            // captured; this stops orders from landing on a different account after a switch.
            if (snapshot is null || !snapshot.PositionsAvailable || !IsCurrent() ||
                (identity is not null && snapshot.Account.Login != identity.Mt5Account))
            {
                ReportIdle("MT5 状态未就绪，本轮不执行跟单");
                return;
            }
            // A known netting account stops the round, with a reason text from
            // CopyAccountModeGate.
            if (CopyAccountModeGate.IsKnownNetting(snapshot.Account))
            {
                ReportIdle(CopyAccountModeGate.Reason(snapshot.Account));
                return;
            }
            if (_idleReason is not null)
            {
                _idleReason = null;
                Log?.Invoke("跟单前置条件已恢复，继续对齐镜像");
            }

            var options = _options();
            // Resolved at call time against whatever the symbol cache holds, taking the first
            // broker symbol that CopySymbolMatch treats as the same name.
            Func<string, BrokerSymbol?> symbolLookup = name =>
                _symbols.Cached.FirstOrDefault(s => CopySymbolMatch.IsSame(s.Name, name));
            var rows = _repo.List(_accountKey, _leaderCustomerId);
            // Priming may rewrite partial-close state, so the rows are listed again before
            // reconciling to keep the plan consistent with the repository.
            PrimePartialCloseState(rows, mirror.Positions, snapshot.Positions ?? new List<PositionInfo>(), _rebasePartialCloseOnNextTick);
            rows = _repo.List(_accountKey, _leaderCustomerId);
            var plan = MirrorReconciler.Reconcile(
                mirror, rows, snapshot.Positions ?? new List<PositionInfo>(),
                snapshot.Symbol ?? "",
                snapshot.Account?.FreeMargin ?? 0,
                snapshot.Account?.Equity ?? 0,
                symbolLookup,
                FollowSizing.From(options),
                name => _symbolMapRepo.Resolve(_accountKey, name),
                SingleSymbolOnly,
                GuardsFrom(options),
                snapshot.Quote?.Bid ?? 0,
                snapshot.Quote?.Ask ?? 0,
                _rebasePartialCloseOnNextTick);
            // Skips are reported every round, even when the plan has no actions.
            ReportSkips(plan.Skips);

            var ctx = new TickContext(
                mirror.Subscription.LeaderNickname, mirror.Positions,
                snapshot.Quote?.Bid ?? 0, snapshot.Quote?.Ask ?? 0,
                symbolLookup, accountKey, _leaderCustomerId, _leaderShareCode, IsCurrent);
            // Actions run sequentially in plan order; the first stale check stops all the
            // remaining ones.
            foreach (var action in plan.Actions)
            {
                if (!ctx.IsCurrent()) break;
                await ExecuteAsync(action, ctx);
            }
            if (IsCurrent()) _rebasePartialCloseOnNextTick = false;
            // Raised only when the plan contained actions and the round was still current at the
            // end.
            if (plan.Actions.Count > 0 && IsCurrent()) MirrorApplied?.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception ends only this round; nothing is rethrown, and the next tick starts
            // fresh.
            Log?.Invoke("跟单对齐异常: " + ex.Message);
        }
        finally
        {
            // If Dispose ran while this round held the gate, it could not dispose the gate, so the
            // round does it here instead of releasing.
            if (_disposed) _gate.Dispose();
            else _gate.Release();
        }
    }

    private static GuardConfig GuardsFrom(CopyTradingOptions o) =>
        new(o.DeviationAction, o.MaxVolumePerTrade, o.MinEquity);

    /// <summary>
    /// For each open leader position that has a Following row and a matching local position, this
    /// resets the partial-close baseline to the leader's current volume and the local volume. It
    /// does so only when rebasing, when leader auto-close is off, or when the row lacks a prior
    /// leader or target volume. The target and theoretical target are both set to the local volume,
    /// and the close-at-minimum flag to false.
    /// </summary>
    private void PrimePartialCloseState(
        IReadOnlyList<CopyMirrorRow> rows,
        IReadOnlyList<CopyPositionDto> leaderPositions,
        IReadOnlyList<PositionInfo> localPositions,
        bool rebase)
    {
        // Keyed by leader ticket; duplicate tickets in the rows would make ToDictionary throw,
        // which ends the round through TickAsync's catch.
        var localByTicket = rows.ToDictionary(row => row.LeaderTicket);
        // Only positions with a positive magic that CopyMagic recognises as mirrored are kept, and
        // the first position wins for each magic.
        var localByMagic = localPositions
            .Where(position => position.Magic > 0 && CopyMagic.IsMirrored(position.Magic))
            .GroupBy(position => position.Magic)
            .ToDictionary(group => group.Key, group => group.First());
        foreach (var leader in leaderPositions)
        {
            // 信号源已关闭的仓位不再同步部分平仓状态。
            if (leader.ClosedAtUtc.HasValue) continue;
            if (!localByTicket.TryGetValue(leader.Ticket, out var row)) continue;
            if (row.State != CopyMirrorState.Following) continue;
            // With a positive LocalTicket, only a ticket match counts, with no fallback. Otherwise
            // the stored magic is tried, then a unique match by comment, symbol and side.
            var local = row.LocalTicket > 0
                ? localPositions.FirstOrDefault(position => position.Ticket == row.LocalTicket)
                : (row.LocalMagic > 0 && localByMagic.TryGetValue(row.LocalMagic, out var magicMatch)
                    ? magicMatch
                    : null) ?? FindUniquePendingPosition(localPositions, row);
            if (local is null) continue;
            // Skips rows whose existing baseline should be kept: no rebase, auto-close on, and
            // both stored volumes positive.
            if (!(rebase || !leader.AutoCloseFollower || row.LastLeaderVolume <= 0 || row.FollowerTargetVolume <= 0)) continue;
            _repo.SyncPartialCloseState(
                _accountKey, _leaderCustomerId, leader.Ticket, leader.Volume,
                local.Volume, local.Volume, false);
        }
    }

    /// <summary>
    /// Returns a position only when exactly one candidate matches the leader identity in its
    /// comment, the symbol and the side. Zero or several matches give null, so an ambiguous
    /// position is never bound.
    /// </summary>
    private static PositionInfo? FindUniquePendingPosition(
        IReadOnlyList<PositionInfo> positions,
        CopyMirrorRow row)
    {
        var matches = positions.Where(position =>
            position.Ticket > 0 &&
            CopyOrderIdentity.Matches(position.Comment, row.LeaderShareCode, row.LeaderTicket) &&
            CopySymbolMatch.IsSame(position.Symbol, row.Symbol) &&
            string.Equals(position.Type, row.Side, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    private void ReportSkips(IReadOnlyList<MirrorSkip> skips)
    {
        foreach (var s in skips)
            if (_notified.Add(s.Reason))      // 同一会话同一原因只提示一次
            {
                SkipFirstSeen?.Invoke(s);
                Log?.Invoke($"跟单跳过[{s.Reason}] ticket={s.LeaderTicket}: {s.Detail}");
            }
        SkipsUpdated?.Invoke(skips);          // 每轮都刷
    }

    /// <summary>前置条件不满足时「为什么没有跟」的一行日志；原因变化才打，避免刷屏。</summary>
    private void ReportIdle(string reason)
    {
        // Repeating the same reason logs nothing; a different reason, or the reset after recovery,
        // allows the next line.
        if (_idleReason == reason) return;
        _idleReason = reason;
        Log?.Invoke(reason);
    }

    private async Task ExecuteAsync(MirrorAction a, TickContext ctx)
    {
        if (!ctx.IsCurrent()) return;   // 账户/跟踪目标已变：当前对账计划必须丢弃。
        switch (a.Kind)
        {
            case MirrorActionKind.Open:
                {
                    // Only the RequireConfirm verdict goes through the dialog; every other verdict
                    // opens directly.
                    if (a.Verdict == GuardVerdict.RequireConfirm)
                        await ConfirmThenOpenAsync(a, ctx);
                    else
                    {
                        // The mapping is written before sending, so a restart can match the
                        // position by its comment; if the insert fails, no order is sent.
                        if (!_repo.InsertFollowing(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket, a.Symbol, a.Side, a.LocalMagic, ctx.LeaderShareCode))
                        { Log?.Invoke($"跟单映射未能落库，本笔不下单: leaderTicket={a.LeaderTicket}"); break; }
                        await SendOpenAsync(a, ctx);
                    }
                    break;
                }
            case MirrorActionKind.SetSlTp:
                {
                    var mod = await _trader.WriteAsync(new TradeCommand
                    {
                        Action = "MODIFY", Symbol = a.Symbol, Source = "COPY", MagicNumber = null,
                        Ticket = a.LocalTicket <= 0 ? null : a.LocalTicket,
                        Sl = a.Sl, Tp = a.Tp, Comment = a.Reason ?? "跟单设置止损"
                    }, CancellationToken.None, "trade.flag", ctx.IsCurrent);
                    // A stale round writes nothing to the repository, even when the modification
                    // went through.
                    if (!ctx.IsCurrent()) break;
                    if (mod)
                    {
                        _repo.MarkSlTpApplied(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket, a.Sl, a.Tp);
                        Log?.Invoke($"跟单止损已下发: localTicket={a.LocalTicket} SL={a.Sl} TP={a.Tp}");
                    }
                    else
                        Log?.Invoke($"跟单止损下发失败，下轮重试: localTicket={a.LocalTicket}");
                    break;
                }
            case MirrorActionKind.Close:
                {   // 信号源平仓 → 本地平掉
                    var outcome = await _trader.WriteWithOutcomeAsync(new TradeCommand
                    {
                        Action = "CLOSE", Symbol = a.Symbol, Source = "COPY", MagicNumber = null,
                        Ticket = a.LocalTicket <= 0 ? null : a.LocalTicket, Comment = a.Reason ?? "信号源已平仓"
                    }, CancellationToken.None, "trade.flag", ctx.IsCurrent);
                    if (!ctx.IsCurrent()) break;
                    // Only Accepted marks the row closed; Rejected and Unknown leave it open, so
                    // the next round plans the close again.
                    if (ShouldMarkClosed(outcome))
                    {
                        _repo.MarkClosed(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket);
                        Log?.Invoke($"跟单平仓已下发: localTicket={a.LocalTicket}");
                    }
                    else
                        Log?.Invoke($"跟单平仓未确认，下轮重试: localTicket={a.LocalTicket} outcome={outcome}");
                    break;
                }
            case MirrorActionKind.PartialClose:
                {   // 信号源部分平仓 → 本地平掉对应手数
                    var outcome = await _trader.WriteWithOutcomeAsync(new TradeCommand
                    {
                        Action = "CLOSE", Symbol = a.Symbol, Source = "COPY", MagicNumber = null,
                        Ticket = a.LocalTicket <= 0 ? null : a.LocalTicket, Volume = a.Volume,
                        Comment = a.Reason ?? "信号源部分平仓"
                    }, CancellationToken.None, "trade.flag", ctx.IsCurrent);
                    if (!ctx.IsCurrent()) break;
                    // Unlike a full close, Unknown counts as submitted here: the row goes to
                    // pending, so the reconciler checks the actual volume instead of sending the
                    // same partial close again.
                    var submitted = outcome == TradeWriteOutcome.Accepted || outcome == TradeWriteOutcome.Unknown;
                    if (submitted)
                    {
                        _repo.MarkPartialClosePending(
                            ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket,
                            a.PartialLeaderVolume, a.PartialTargetVolume,
                            a.PartialTheoreticalTargetVolume, a.PartialCloseAtMinimum);
                        Log?.Invoke(
                            $"跟单部分平仓已提交，等待仓位核对: localTicket={a.LocalTicket} " +
                            $"平 {a.Volume:0.########} 手，目标剩余 {a.PartialTargetVolume:0.########} 手");
                    }
                    else
                    {
                        // Records the local volume observed at planning time, so a recalculation
                        // happens only after the position changes.
                        _repo.MarkPartialCloseRejected(
                            ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket, a.PartialObservedLocalVolume,
                            "券商拒绝部分平仓，等待仓位变化后重算");
                        Log?.Invoke($"跟单部分平仓被拒绝，等待重新核对: localTicket={a.LocalTicket}");
                    }
                    break;
                }
            case MirrorActionKind.SyncPartialCloseState:
                _repo.SyncPartialCloseState(ctx.AccountKey, ctx.LeaderScopeId,
                    a.LeaderTicket, a.PartialLeaderVolume, a.PartialTargetVolume,
                    a.PartialTheoreticalTargetVolume, a.PartialCloseAtMinimum);
                break;
            // Both kinds only mark the row closed and log the same line; no order is sent and the
            // local position stays open.
            case MirrorActionKind.SyncCloseState:
            case MirrorActionKind.MarkClosed:
                _repo.MarkClosed(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket);
                Log?.Invoke($"信号源离线期间仓位已平，本地仓位保留等待手动处理: localTicket={a.LocalTicket}");
                break;
            case MirrorActionKind.MarkAbandoned:
                _repo.MarkAbandoned(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket);
                Log?.Invoke($"跟单仓位已被手动平仓，记为放弃，不再补开: localTicket={a.LocalTicket}");
                break;
            case MirrorActionKind.BindTicket:
                _repo.BindLocalTicket(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket, a.LocalTicket);
                break;
        }
    }

    /// <summary>
    /// The order comment encodes the leader share code and ticket through CopyOrderIdentity, which
    /// is what FindUniquePendingPosition later matches. Rejected marks the row failed. Accepted
    /// binds the broker ticket when the writer filled one in. Unknown leaves the row as it is, so
    /// later rounds bind it from MT5 positions instead of opening again.
    /// </summary>
    private async Task SendOpenAsync(MirrorAction a, TickContext ctx)
    {
        if (!ctx.IsCurrent()) return;
        var cmd = new TradeCommand
        {
            Action = a.Side, Symbol = a.Symbol, Volume = a.Volume, Source = "COPY",
            MagicNumber = null,
            Comment = CopyOrderIdentity.CommentFor(ctx.LeaderShareCode, a.LeaderTicket)
        };
        var outcome = await _trader.WriteWithOutcomeAsync(cmd, CancellationToken.None, "trade.flag", ctx.IsCurrent);
        if (outcome == TradeWriteOutcome.Rejected)
        {
            _repo.MarkFailed(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket, "开仓指令被拒绝或未发送");
        }
        else if (outcome == TradeWriteOutcome.Accepted)
        {
            if (cmd.BrokerPositionTicket is > 0)
                _repo.BindLocalTicket(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket, cmd.BrokerPositionTicket.Value);
            Log?.Invoke($"跟单开仓已下发: {a.Side} {a.Symbol} {a.Volume} ticket待确认={a.LeaderTicket}");
        }
        else
            Log?.Invoke($"跟单开仓结果未确认，保留映射等待 MT5 持仓核对，不重复开仓: leaderTicket={a.LeaderTicket}");
    }

    // ---- 偏离确认 ------------

    /// <summary>偏离确认窗用的实时价流(在跟单轮询中推送)。</summary>
    private event Action<double>? PriceTick;

    /// <summary>开仓前置「弹窗确认」：先落库「待确认」行，主线程弹 30s 窗口，超时/放弃/异常
    /// 一律判不确认。同一时刻至多一个窗在进行(<see cref="_confirmInFlight"/>)，避免叠窗/确认串单。</summary>
    private async Task ConfirmThenOpenAsync(MirrorAction a, TickContext ctx)
    {
        if (!ctx.IsCurrent()) return;
        if (_confirmInFlight)
        {
            Log?.Invoke($"已有偏离确认窗在等待，本轮跳过: ticket={a.LeaderTicket}");
            // The awaiting row is not written yet, so the next round evaluates this leader ticket
            // again from scratch.
            return;                         // 待确认行尚未落库 → 下一轮再评估
        }
        if (!_repo.InsertAwaitingConfirm(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket, a.Symbol, a.Side,
            a.LocalMagic, ctx.LeaderShareCode))
        {
            Log?.Invoke($"跟单映射未能落库，不弹确认窗、本笔不下单: leaderTicket={a.LeaderTicket}");
            return;                         // 不弹窗不下单 → 下一轮按既有状态决策
        }

        // A leader position missing from this round's list gives an open price of 0 in the dialog;
        // a symbol missing from the cache gives a point size of 0.
        var leaderPos = ctx.LeaderPositions.FirstOrDefault(p => p.Ticket == a.LeaderTicket);
        var sym = ctx.SymbolLookup(a.Symbol);
        bool isBuy = string.Equals(a.Side, "BUY", StringComparison.OrdinalIgnoreCase);

        var dialogCtx = new DeviationConfirmContext(
            ctx.LeaderName, a.Symbol, a.Side,
            leaderPos?.OpenPrice ?? 0,
            isBuy ? ctx.Ask : ctx.Bid,
            a.Volume,
            sym?.Point ?? 0,
            a.DeviationLimitPoints);

        // isBuy 供 30s 期间实时价流推送(DeviationConfirmDialog.AttachPriceFeed)
        _confirmIsBuy = isBuy;
        // Set before dispatching, so ticks during the dialog push prices into it; the finally
        // block clears it on every exit path.
        _confirmInFlight = true;
        bool accepted;
        try
        {
            // Runs on the UI dispatcher with a 30-second countdown; ShowDialog returns a nullable
            // bool, and only true counts as acceptance.
            accepted = await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!ctx.IsCurrent()) return false;
                var dlg = new DeviationConfirmDialog(dialogCtx, 30)
                {
                    Owner = Application.Current.MainWindow
                };
                // The dialog subscribes to and unsubscribes from PriceTick through these
                // delegates, keeping the event private.
                dlg.AttachPriceFeed(h => PriceTick += h, h => PriceTick -= h);
                return dlg.ShowDialog() == true;
            });
        }
        catch (Exception ex)
        {
            _repo.MarkDeclined(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket,
                "确认窗异常: " + ex.Message);
            Log?.Invoke("偏离确认窗异常，按放弃处理: " + ex.Message);
            return;
        }
        finally { _confirmInFlight = false; }

        // Checked after the dialog closes; a change during those 30 seconds declines the row even
        // if the user accepted.
        if (!ctx.IsCurrent())
        {
            _repo.MarkDeclined(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket,
                "MT5 连接、账户或跟单目标已改变");
            return;
        }

        if (!accepted)
        {
            _repo.MarkDeclined(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket, "用户放弃或倒计时超时");
            Log?.Invoke($"偏离超限，用户未确认，不跟这一单: {a.Side} {a.Symbol} {a.Volume}");
            return;
        }
        // The row moves from awaiting-confirm to following before sending, matching the
        // direct-open path, where the row is inserted before sending.
        _repo.MarkFollowing(ctx.AccountKey, ctx.LeaderScopeId, a.LeaderTicket);
        await SendOpenAsync(a, ctx);
    }

    /// <summary>
    /// Shared rule for full closes: only a confirmed acceptance closes the mapping.
    /// </summary>
    internal static bool ShouldMarkClosed(TradeWriteOutcome outcome) =>
        outcome == TradeWriteOutcome.Accepted;

    /// <summary>
    /// Deterministic across runs, unlike string.GetHashCode. Blank or null input gives 0. For
    /// example, "ab" becomes "AB", then 23*31+65=778, then 778*31+66=24184. Overflow wraps in the
    /// default unchecked context, and masking with int.MaxValue clears the sign bit, so the result
    /// is never negative.
    /// </summary>
    public static int StableScopeId(string? shareCode)
    {
        var code = (shareCode ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0) return 0;
        var hash = 23;
        foreach (var ch in code)
            hash = hash * 31 + ch;
        return hash & int.MaxValue;
    }

    public void Dispose()
    {
        // The timer stops even on a repeated call, before the disposed check.
        _timer.Stop();
        if (_disposed) return;
        _disposed = true;
        // A round still holding the gate disposes it when it finishes.
        if (_gate.Wait(0)) _gate.Dispose();
    }

    /// <summary>
    /// Per-round snapshot handed to actions, so every repository write uses the account key and
    /// scope captured at round start rather than fields that may change mid-round.
    /// </summary>
    private sealed record TickContext(
        string LeaderName,
        IReadOnlyList<CopyPositionDto> LeaderPositions,
        double Bid,
        double Ask,
        Func<string, BrokerSymbol?> SymbolLookup,
        string AccountKey,
        int LeaderScopeId,
        string LeaderShareCode,
        Func<bool> IsCurrent);
}
