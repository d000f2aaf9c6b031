/*
 * Keeps the local analysis log in step with three event sources: the analysis scheduler, the fill
 * detector and the status poller. Each analysis round opens a run, and risk results, sent trades,
 * errors and close results are attached to it. Fills become trade records keyed by ticket, and
 * they are credited to the current run only when they match it closely in time and side. Each
 * usable poll snapshot registers positions that have no local record and tracks their original
 * volume. When a position shrinks or disappears, a detached read-back writes a close record and
 * then invokes OnClosePersisted. The current run id, the ticket maps and the close-reason hint are
 * shared by all of these paths.
 */
using AiTrader.Models;
using AiTrader.Models.Logs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AiTrader.Services.Data;

/// <summary>把分析调度、下单与持仓生命周期映射到日志 Repository。</summary>
public sealed class AnalysisLogAdapter
{
    private readonly AnalysisLogRepository _repo;
    private readonly StatusPoller _poller;
    private readonly AppSettings _settings;
    private readonly Mt5Bridge _bridge;
    /// <summary>
    /// Set only when a BUY or SELL command is sent, so CLOSE commands do not reopen the window in
    /// which fills can be credited to the current run.
    /// </summary>
    private DateTime _lastAiOrderSentUtc;

    // ---- 持仓跟踪 ----
    private readonly Dictionary<long, TrackedPosition> _openPositions = new();
    /// <summary>
    /// Each CLOSE command sent overwrites this hint, and partial-close read-backs also receive it.
    /// Partial closes do not reset it.
    /// </summary>
    private string _lastCloseReasonHint = "MANUAL";

    // ---- 成交↔本地分析映射 ----
    private readonly Dictionary<long, string> _ticketToTradeGuid = new();
    /// <summary>
    /// Set only by fill events. A value of 0 means the fill was not credited to a run.
    /// </summary>
    private readonly Dictionary<long, int> _ticketToRunId = new();

    // ---- 当前分析运行上下文 ----
    private int _currentRunId;
    /// <summary>
    /// Stamped on trade records for fills that are credited to the current run.
    /// </summary>
    private string? _currentRunGuid;
    /// <summary>
    /// Account from the last usable snapshot. A different login clears all per-ticket state.
    /// </summary>
    private long _mt5Account;
    /// <summary>
    /// Compared case-insensitively with each fill's action to decide whether the fill belongs to
    /// the current run.
    /// </summary>
    private string? _lastTradeAction;
    private string? _lastTradeSource;
    private string? _lastTradeComment;

    /// <summary>按魔术号反解跟单方 code；返回 null 表示查询不到。</summary>
    public Func<long, string>? ResolveLeaderCode { get; set; }

    /// <summary>
    /// 按（ticket, comment）反解跟单方 code；返回 null 时回退到 ResolveLeaderCode（按魔术号）。
    /// </summary>
    public Func<long, string?, string?>? ResolveLeaderCodeByTicket { get; set; }

    /// <summary>判定魔术号是不是本程序自己的策略魔术号。</summary>
    public Func<long, bool>? IsStrategyMagic { get; set; }

    /// <summary>某一笔平仓记录落库之后触发。</summary>
    public Func<Task>? OnClosePersisted { get; set; }

    /// <summary>单笔平仓回读的超时。</summary>
    private static readonly TimeSpan CloseQueryTimeout = TimeSpan.FromSeconds(6);

    /// <summary>每个已知持仓 ticket 的运行时跟踪状态。</summary>
    private sealed class TrackedPosition
    {
        public int RunId;                // 开仓时的本地 run id（0=无关联）
        /// <summary>
        /// Takes the larger of the snapshot volume and the stored original volume. A position first
        /// seen after a partial close still measures closures from its full size.
        /// </summary>
        public double OriginalVolume;
        public double RecordedVolume;    // 已落库的累计平仓量
        public bool Recording;           // 单次平仓回读进行中（不可重入）
        public DateTime RetryAfterUtc;   // 最早下次允许的回读时间
    }

    /// <summary>有关联的分析运行或本地成交记录时才需要记录平仓。</summary>
    public static bool ShouldRecordClose(int runId, string? tradeGuid)
        => runId > 0 || !string.IsNullOrEmpty(tradeGuid);

    /// <summary>纯关联计算，便于测试：返回本次快照中消失的 ticket 列表。</summary>
    public static IReadOnlyList<long> DetectClosedTickets(
        IEnumerable<long> previousTickets, ISet<long> currentTickets)
    {
        // Keeps the order of previousTickets. For example, previous {1,2,3} and current {2} give
        // [1,3].
        var closed = new List<long>();
        foreach (var t in previousTickets)
            if (!currentTickets.Contains(t))
                closed.Add(t);
        return closed;
    }

    /// <summary>
    /// 平仓原因：本工具发起的平仓（AI-3、RISK 自动风控）按来源与备注归类，
    /// 其余平仓统一记为 MANUAL。
    /// </summary>
    private static string ResolveCloseReason(TradeCommand cmd)
    {
        // An AI-3 close keeps its own reason whatever its comment says.
        if (string.Equals(cmd.Source, "AI-3", StringComparison.OrdinalIgnoreCase)) return "AI-3";
        if (string.Equals(cmd.Source, "RISK", StringComparison.OrdinalIgnoreCase))
        {
            // RISK comments are checked in this order, so a comment containing both FRIDAY and
            // DAILY_LOSS yields FRIDAY. A null or unmatched comment yields RISK.
            var c = cmd.Comment ?? "";
            if (c.Contains("FRIDAY", StringComparison.OrdinalIgnoreCase)) return "FRIDAY";
            if (c.Contains("DAILY_TARGET", StringComparison.OrdinalIgnoreCase)) return "DAILY_TARGET";
            if (c.Contains("DAILY_LOSS", StringComparison.OrdinalIgnoreCase)) return "DAILY_LOSS";
            return "RISK";
        }
        return "MANUAL";
    }

    /// <summary>
    /// Chains to the internal constructor first, so the fields and the poller subscription exist
    /// before the scheduler and fill handlers are attached.
    /// </summary>
    public AnalysisLogAdapter(AnalysisScheduler scheduler, AnalysisLogRepository repo, StatusPoller poller, AppSettings settings, TradeFillDetector fillDetector, Mt5Bridge bridge) : this(repo, poller, settings, bridge)
    {
        // Resetting before each round means any risk, trade or error event that arrives before
        // AnalysisRecorded sees run id 0.
        scheduler.AnalysisStarting += () => { _currentRunId = 0; _currentRunGuid = null; };

        scheduler.AnalysisRecorded += (d, input) =>
        {
            // A throw here propagates out of the scheduler's event invocation. Per its message,
            // review and ordering stop when the run cannot be stored.
            _currentRunId = _repo.BeginRun(d, input.Market.Symbol, "server-issued", input.Market.Mt5Account, input);
            if (_currentRunId <= 0)
                throw new InvalidOperationException("本轮分析结果与 K 线留档失败，已停止后续审核及下单");
            // Cached so that fill handling can stamp trade records with the run's GUID without
            // another lookup.
            _currentRunGuid = _repo.GetRunGuid(_currentRunId);
        };

        scheduler.RiskCompleted += r => _repo.AttachRisk(_currentRunId, r);
        scheduler.RiskSkipped += msg => _repo.AttachRiskSkipped(_currentRunId, msg);

        scheduler.MonitorRecorded += (a, input) =>
        {
            // Monitor runs do not change _currentRunId. A failed write throws to stop automatic
            // closing.
            if (_repo.BeginMonitorRun(a, input.Market.Symbol, input.Market.Mt5Account, input) <= 0)
                throw new InvalidOperationException("本轮持仓监控与 K 线留档失败，已停止自动平仓");
        };
        scheduler.MonitorSkipped += _ => { };
        scheduler.TradeSent += cmd =>
        {
            if (cmd.Action is "BUY" or "SELL") _lastAiOrderSentUtc = DateTime.UtcNow;
            _repo.AttachTrade(_currentRunId, cmd);

            // Track the last trade sent for matching
            _lastTradeAction = cmd.Action;
            _lastTradeSource = cmd.Source;
            _lastTradeComment = cmd.Comment;
            // The action is upper-cased for this check, so a lower-case close still sets the hint.
            // The BUY/SELL check above compares exactly.
            if (cmd.Action?.ToUpperInvariant() == "CLOSE")
                _lastCloseReasonHint = ResolveCloseReason(cmd);
        };
        scheduler.TradeFailed += (cmd, outcome, reason) =>
        {
            // Only AI-1 failures are recorded, and only while a run exists. Unknown outcomes are
            // worded as unconfirmed rather than failed.
            if (_currentRunId > 0 && cmd.Source.Equals("AI-1", StringComparison.OrdinalIgnoreCase))
                _repo.AttachError(_currentRunId, (outcome == TradeWriteOutcome.Unknown ? "交易结果未确认" : "下单失败") + "：" + reason);
        };
        scheduler.Error += msg =>
        {
            if (msg == null || msg.StartsWith("[下单]", StringComparison.Ordinal)) return;
            if (_currentRunId > 0) _repo.AttachError(_currentRunId, msg);
        };

        fillDetector.Filled += fill =>
        {
            // Fills are ignored until a snapshot with a positive login exists, because every trade
            // record is keyed by account and ticket.
            var account = _poller.LastSnapshot?.Account.Login ?? 0;
            if (account <= 0) return;
            // 先按（ticket, comment）反解跟单方 code，查不到再按魔术号反解。
            var copyLeader = ResolveLeaderCodeByTicket?.Invoke(fill.Ticket, fill.Comment)
                             ?? ResolveLeaderCode?.Invoke(fill.Magic);

            // Match against pending AI decision
            var isAiMagic = fill.Magic == TradeFlagWriter.DefaultAiMagic;
            // A fill is credited to the current run only if it carries the AI magic, a run
            // is active, an AI BUY or SELL went out less than 60 seconds ago, and the side matches
            // the last command sent.
            bool isFromCurrentRun = isAiMagic
                && _currentRunId > 0
                && (DateTime.UtcNow - _lastAiOrderSentUtc) < TimeSpan.FromSeconds(60)
                && string.Equals(fill.Action, _lastTradeAction, StringComparison.OrdinalIgnoreCase);

            if (isFromCurrentRun)
                _repo.ConfirmTrade(_currentRunId);

            // 从最近一次持仓快照取 OpenTime。
            var openTimeUnix = _poller.LastSnapshot?.Positions
                .FirstOrDefault(p => p.Ticket == fill.Ticket)?.OpenTime;
            // The returned GUID is cached below so that later snapshots and closes can skip the
            // repository lookup.
            var tradeGuid = _repo.UpsertTradeByTicket(new TradeRecord
            {
                Mt5Account = account,
                Symbol = fill.Symbol,
                Ticket = fill.Ticket,
                Side = string.IsNullOrWhiteSpace(fill.Action) ? "" : fill.Action.ToUpperInvariant(),
                Volume = fill.Volume,
                OpenPrice = fill.OpenPrice,
                Sl = fill.SlPrice,
                Tp = fill.TpPrice,
                OpenedAtUtc = openTimeUnix is > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(openTimeUnix.Value).UtcDateTime
                    : fill.FilledAt.ToUniversalTime(),
                AnalysisGuid = isFromCurrentRun ? _currentRunGuid : null,
                Comment = fill.Comment,
                CopyLeaderCode = copyLeader,
            });

            // Update mapping
            _ticketToTradeGuid[fill.Ticket] = tradeGuid;
            // This run id is copied into tracking only when a snapshot first sees the ticket. A
            // fill handled after that first sighting does not change the tracked run.
            _ticketToRunId[fill.Ticket] = isFromCurrentRun ? _currentRunId : 0;
        };
    }

    /// <summary>
    /// Subscribes only to poller updates. Scheduler and fill events are wired by the public
    /// constructor.
    /// </summary>
    internal AnalysisLogAdapter(AnalysisLogRepository repo, StatusPoller poller, AppSettings settings, Mt5Bridge bridge)
    {
        _repo = repo;
        _poller = poller;
        _settings = settings;
        _bridge = bridge;
        _poller.Updated += OnStatusUpdated;
    }

    /// <summary>
    /// 按持仓快照跟踪持仓：登记尚无本地记录的持仓，发现持仓量减少时回读部分平仓并落库，
    /// 快照中消失的持仓按平仓处理。
    /// </summary>
    internal void OnStatusUpdated(StatusSnapshot snap)
    {
        if (!snap.PositionsAvailable || snap.Account.Login <= 0) return;   // MT5 未链接或查询失败：不推断

        // Reset state if account changed between polls
        if (_mt5Account > 0 && snap.Account.Login != _mt5Account)
        {
            _openPositions.Clear();
            _ticketToTradeGuid.Clear();
            _ticketToRunId.Clear();
            _currentRunId = 0;
            _currentRunGuid = null;
        }

        if (snap.Account.Login != 0) _mt5Account = snap.Account.Login;
        var accountForPositions = _mt5Account;

        var currentTickets = new HashSet<long>();
        foreach (var p in snap.Positions)
        {
            // Ticket 0 is never tracked.
            if (p.Ticket == 0) continue;
            currentTickets.Add(p.Ticket);

            // Covers positions that never passed through a fill event. If the repository has no
            // record, one is built from the snapshot.
            if (!_ticketToTradeGuid.ContainsKey(p.Ticket))
            {
                var guid = _repo.FindTradeGuidByTicket(p.Ticket, accountForPositions);
                if (guid == null)
                {
                    _repo.UpsertTradeByTicket(new TradeRecord
                    {
                        Mt5Account = accountForPositions,
                        Ticket = p.Ticket,
                        Symbol = p.Symbol,
                        Side = p.Type.ToUpperInvariant(),
                        Volume = p.Volume,
                        OpenPrice = p.PriceOpen,
                        Sl = p.Sl,
                        Tp = p.Tp,
                        OpenedAtUtc = p.OpenTime > 0
                            ? DateTimeOffset.FromUnixTimeSeconds(p.OpenTime).UtcDateTime
                            : DateTime.UtcNow,
                        Comment = p.Comment,
                        CopyLeaderCode = ResolveLeaderCodeByTicket?.Invoke(p.Ticket, p.Comment)
                                         ?? ResolveLeaderCode?.Invoke(p.Magic),
                    });
                    // The GUID is read again after the write. If it is still null, the ticket
                    // stays unmapped and is looked up again on the next poll.
                    guid = _repo.FindTradeGuidByTicket(p.Ticket, accountForPositions);
                }
                if (guid != null) _ticketToTradeGuid[p.Ticket] = guid;
            }

            if (!_openPositions.ContainsKey(p.Ticket))
            {
                _openPositions[p.Ticket] = new TrackedPosition
                {
                    RunId = _ticketToRunId.TryGetValue(p.Ticket, out var knownRunId) ? knownRunId : 0,
                    OriginalVolume = Math.Max(p.Volume, _repo.FindOriginalVolume(p.Ticket, accountForPositions)),
                };
            }

            var position = _openPositions[p.Ticket];
            // Example: original 1.0, snapshot 0.6 and recorded 0 give 0.4 > 1e-9, so a read-back
            // starts. Once 0.4 is recorded, 0.4 > 0.4 + 1e-9 is false and no new read-back starts.
            // The epsilon absorbs floating-point noise in lot sizes.
            if (position.OriginalVolume - p.Volume > position.RecordedVolume + 1e-9
                && !position.Recording
                && DateTime.UtcNow >= position.RetryAfterUtc)
            {
                // This amount only gates the read-back. The stored volume comes from the server's
                // progress result.
                var closedVolume = Math.Max(0, position.OriginalVolume - p.Volume);
                var partialGuid = _ticketToTradeGuid.TryGetValue(p.Ticket, out var mappedGuid) ? mappedGuid : _repo.FindTradeGuidByTicket(p.Ticket, accountForPositions);
                // Set before the detached call, so later polls skip this ticket until the
                // read-back's finally block clears the flag.
                position.Recording = true;
                _ = RecordPartialCloseAsync(p.Ticket, position.RunId, _lastCloseReasonHint, partialGuid, accountForPositions, closedVolume, position);
            }
        }

        if (_openPositions.Count == 0) return;
        var closed = DetectClosedTickets(_openPositions.Keys, currentTickets);
        if (closed.Count == 0) return;

        foreach (var ticket in closed)
        {
            // Removing the entry first means that if a later snapshot shows this ticket again, it
            // is registered anew.
            var tracked = _openPositions[ticket];
            _openPositions.Remove(ticket);
            var runId = tracked.RunId;
            // The reason is the hint from the most recent CLOSE command sent, whatever ticket it
            // targeted. It is MANUAL until one is sent, and returns to MANUAL once applied.
            var reason = _lastCloseReasonHint;
            var tradeGuid = _ticketToTradeGuid.TryGetValue(ticket, out var knownGuid) ? knownGuid : _repo.FindTradeGuidByTicket(ticket, accountForPositions);
            _ticketToTradeGuid.Remove(ticket);
            _ticketToRunId.Remove(ticket);

            // Not awaited, so the poll handler returns without waiting for the read-back.
            // Exceptions from the query are caught inside.
            _ = FinalizeCloseAsync(ticket, runId, reason, tradeGuid, accountForPositions);
        }
        _lastCloseReasonHint = "MANUAL";
    }

    private async Task FinalizeCloseAsync(long ticket, int runId, string reason, string? tradeGuid, long account)
    {
        QueryTicketResult? ticketResult = null;
        // The generation is captured before the query. The result is used only if both the
        // connection generation and the tracked account are unchanged afterwards, so a reconnect
        // or account switch during the query discards it.
        var generation = _bridge.Mcp?.Generation;
        try
        {
            var result = await _bridge.QueryClosedAsync(new[] { ticket }, CloseQueryTimeout, CancellationToken.None).ConfigureAwait(false);
            if (result is { Account: var queryAccount } && queryAccount == account
                && generation == _bridge.Mcp?.Generation && _mt5Account == account)
            {
                ticketResult = result.Results.FirstOrDefault(x => x.Ticket == ticket);
                if (ticketResult is { Found: true, Closed: true, CloseTime: > 0, ClosePrice: > 0, Profit: var p } && double.IsFinite(p))
                {
                    DateTime? open = ticketResult.OpenTime > 0 ? DateTimeOffset.FromUnixTimeSeconds(ticketResult.OpenTime).UtcDateTime : null;
                    _repo.UpdateTradeOpenInfo(tradeGuid, open, ticketResult.OpenPrice > 0 ? ticketResult.OpenPrice : null);
                }
            }
        }
        catch { return; }

        DateTime closedAtUtc;
        double? closePrice;
        double profit;
        // Nothing is written unless the ticket is found and closed, with a positive close time and
        // price and a finite profit. A failed or discarded read-back leaves the close unrecorded.
        if (ticketResult is not { Found: true, Closed: true, CloseTime: > 0, ClosePrice: > 0, Profit: var profitValue } || !double.IsFinite(profitValue))
            return;
        if (ticketResult.ClosePrice > 0) closePrice = ticketResult.ClosePrice;
        else return;
        profit = ticketResult.Profit;
        closedAtUtc = ticketResult.CloseTime > 0 ? DateTimeOffset.FromUnixTimeSeconds(ticketResult.CloseTime).UtcDateTime : default;

        // 本地没有 TradeRecord 时按回读结果补录。
        if (tradeGuid == null && ticketResult is { Found: true, Closed: true })
        {
            // Created from the read-back when the ticket never got a local trade record, so the
            // close record has a trade to reference.
            tradeGuid = _repo.UpsertTradeByTicket(new TradeRecord
            {
                Mt5Account = account,
                Ticket = ticket,
                Symbol = ticketResult.Symbol ?? "",
                Side = (ticketResult.Side ?? "").ToUpperInvariant(),
                Volume = ticketResult.Volume,
                OpenPrice = ticketResult.OpenPrice,
                OpenedAtUtc = DateTimeOffset.FromUnixTimeSeconds(ticketResult.OpenTime).UtcDateTime,
                Comment = null,
            });
        }
        // Called whatever the run id is, including 0 for tickets not linked to a run, and before
        // the close record is inserted.
        _repo.AttachClose(runId, profit, reason);
        double? dealVolume = ticketResult?.Volume;
        _repo.InsertClose(new CloseRecord
        {
            Mt5Account = account,
            Ticket = ticket,
            TradeGuid = tradeGuid,
            CloseReason = reason,
            ClosePrice = closePrice,
            RealizedProfit = profit,
            ClosedVolume = dealVolume ?? 0,   // 回读不到成交量时记 0
            Status = CloseRecordStatus.Closed,
            ClosedAtUtc = closedAtUtc
        });
        var cb = OnClosePersisted;
        // Callback failures are swallowed so they cannot fault this detached task.
        if (cb != null) { try { await cb().ConfigureAwait(false); } catch { } }
    }

    private async Task RecordPartialCloseAsync(long ticket, int runId, string reason, string? tradeGuid, long account, double closedVolume, TrackedPosition tracked)
    {
        // A non-positive difference means there is nothing new to read.
        if (closedVolume <= 0) return;
        try
        {
            var mcp = _bridge.Mcp;
            // Returning here still runs the finally block, which sets the 5-second retry delay.
            if (mcp == null || !mcp.IsConnected) return;
            var generation = mcp.Generation;
            // The timeout cancels the read through the token passed to ReadAsync.
            using var deadline = new CancellationTokenSource(CloseQueryTimeout);
            var progress = await mcp.ReadAsync<QueryTicketResult>(
                (client, token) => client.QueryCloseProgressAsync(account, ticket, token),
                deadline.Token).ConfigureAwait(false);
            // The result is discarded when nothing has closed yet, or when the account or
            // connection generation changed during the read.
            if (progress == null || !progress.Found || progress.ClosedVolume <= 0
                || _mt5Account != account || _bridge.Mcp?.Generation != generation)
                return;

            var record = _repo.InsertClose(new CloseRecord
            {
                Mt5Account = account,
                Ticket = ticket,
                TradeGuid = tradeGuid,
                CloseReason = reason,
                ClosePrice = progress.ClosePrice,
                RealizedProfit = progress.Profit,
                ClosedVolume = progress.ClosedVolume,
                Status = progress.Closed ? CloseRecordStatus.Closed : CloseRecordStatus.PartiallyClosed,
                ClosedAtUtc = DateTimeOffset.FromUnixTimeSeconds(progress.CloseTime).UtcDateTime
            });
            // Only a stored record with a positive id advances RecordedVolume. Otherwise the next
            // eligible poll retries.
            if (record.Id <= 0) return;
            // Takes the server's closed volume. For example, with original 1.0 and 0.4 recorded, a
            // snapshot showing 0.3 gives 0.7 > 0.4 and starts a new read-back.
            tracked.RecordedVolume = record.ClosedVolume;
            var cb = OnClosePersisted;
            if (cb != null) await cb().ConfigureAwait(false);
        }
        catch
        {
            return;
        }
        finally
        {
            // Every attempt, successful or not, blocks the next read-back for this ticket for 5
            // seconds.
            tracked.RetryAfterUtc = DateTime.UtcNow.AddSeconds(5);
            tracked.Recording = false;
        }
    }
}
