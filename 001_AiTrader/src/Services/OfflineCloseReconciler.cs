/*
 * Runs a one-time reconciliation of closes made while the desktop was offline. ArmOnce subscribes
 * to StatusPoller.Updated. The first update with a non-zero account login unsubscribes the handler
 * and starts ReconcileAsync on the thread pool. ReconcileAsync asks the EA about locally open
 * tickets and writes an "OFFLINE" close record for each one the EA reports as closed with usable
 * values. Skips and errors are reported only through the Log event, and onReconciled runs after at
 * least one record is written.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;

namespace AiTrader.Services;

/// <summary>
/// 离线平仓对账。定点查询只查本地未平仓的工单，不用全量查询：EA 可能还持有别的策略的
/// 交易，全量会把这些无关单全灌进桌面本地库。
/// </summary>
public sealed class OfflineCloseReconciler
{
    /// <summary>
    /// At most this many tickets are sent in the single query. Any others are not checked in this
    /// run.
    /// </summary>
    private const int MaxTicketsPerQuery = 200;
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(8);

    private readonly Mt5Bridge _bridge;
    private readonly AnalysisLogRepository _repo;
    private readonly StatusPoller _poller;
    private readonly Func<Task>? _onReconciled;
    /// <summary>
    /// Set to 1 by the first qualifying update and never reset.
    /// </summary>
    private int _ran;

    public event Action<string>? Log;

    public OfflineCloseReconciler(Mt5Bridge bridge, AnalysisLogRepository repo, StatusPoller poller,
        Func<Task>? onReconciled = null)
    {
        _bridge = bridge;
        _repo = repo;
        _poller = poller;
        _onReconciled = onReconciled;
    }

    /// <summary>挂载 StatusPoller：第一次拿到账户登录时触发一次对账。</summary>
    public void ArmOnce()
    {
        _poller.Updated += OnStatusUpdated;
    }

    private void OnStatusUpdated(StatusSnapshot snap)
    {
        long account = snap.Account?.Login ?? 0;
        if (account == 0) return;
        // Exchange returns the previous value, so only the first caller sees 0. Concurrent updates
        // therefore cannot start a second run.
        if (Interlocked.Exchange(ref _ran, 1) != 0) return;
        _poller.Updated -= OnStatusUpdated;
        // Fire-and-forget is safe here because ReconcileAsync catches and logs its own exceptions.
        _ = Task.Run(() => ReconcileAsync(account));
    }

    private async Task ReconcileAsync(long account)
    {
        try
        {
            var open = _repo.OpenTradesWithoutClose(account);
            if (open.Count == 0) return;

            // 单次 EA 查询最多带 MaxTicketsPerQuery 张工单。
            var tickets = open.Select(t => t.Ticket)
                              .Where(t => t > 0)
                              .Distinct()
                              .Take(MaxTicketsPerQuery)
                              .ToList();
            if (tickets.Count == 0) return;

            // The query has an 8-second timeout and cannot be cancelled, and a null reply means
            // the EA did not answer.
            var qr = await _bridge.QueryClosedAsync(tickets, QueryTimeout, CancellationToken.None);
            if (qr is null) { Log?.Invoke("离线平仓对账：EA 无响应或超时，跳过"); return; }

            // EA 返回的 Account 必须与本地当前账户一致才吃它的数据：
            // 换账后 EA 配置可能还指向旧账户，账户消失时双方都为 0。
            if (qr.Account <= 0 || qr.Account != account)
            {
                Log?.Invoke($"离线平仓对账：账户不匹配（本地={account} EA={qr.Account}），跳过");
                return;
            }

            int n = 0;
            foreach (var r in qr.Results)
            {
                // A result is used only if the ticket was found and closed and has a positive
                // close time and price and a finite profit.
                if (!r.Found || !r.Closed || r.CloseTime <= 0 || r.ClosePrice <= 0 || !double.IsFinite(r.Profit)) continue;
                // The GUID may be null when no local trade row matches this ticket and account.
                string? guid = _repo.FindTradeGuidByTicket(r.Ticket, account);
                _repo.InsertClose(new CloseRecord
                {
                    Mt5Account   = account,
                    Ticket       = r.Ticket,
                    TradeGuid    = guid,
                    ClosePrice   = r.ClosePrice > 0 ? r.ClosePrice : null,
                    RealizedProfit = r.Profit,
                    CloseReason  = "OFFLINE",
                    ClosedAtUtc  = FromUnix(r.CloseTime),
                });
                n++;
            }
            if (n > 0)
            {
                Log?.Invoke($"离线平仓对账：补写 {n} 条真实平仓记录");
                // The callback is awaited so that its own exceptions are caught and logged below.
                if (_onReconciled != null) await _onReconciled();
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke("离线平仓对账异常: " + ex.Message);
        }
    }

    /// <summary>
    /// Converts positive Unix seconds to UTC and falls back to the current UTC time otherwise.
    /// </summary>
    private static DateTime FromUnix(long seconds) =>
        seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime : DateTime.UtcNow;
}
