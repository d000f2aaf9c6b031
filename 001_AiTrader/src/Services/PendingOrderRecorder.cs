/*
 * After a pending order is sent, this waits for the order to appear in the status poller's latest
 * snapshot and stores it as a trade row. RecordAsync first notes the tickets already present. It
 * then polls every 200 ms for up to 20 seconds until PickNewOrder finds an unseen ticket that
 * matches symbol, magic and side and is nearest the entry price. The match is upserted through the
 * repository, with submitted values filling missing fields, and an optional upload callback runs
 * afterwards. Failures go to the Log event rather than to the caller.
 */
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;

namespace AiTrader.Services;

/// <summary>
/// 挂单提交后立刻用状态快照即时落库，
/// 不等待 MT5 EA 定时上传。
///
/// 匹配策略：等快照里出现 <em>提交前不存在</em> 且 Symbol/Magic/方向 对得上的订单，
/// 取入场价最近的一张写 <c>TradeRecord</c>；按 (Mt5Account, Ticket) upsert，
/// 之后补上传会覆盖现有行，不会重复记录。
/// </summary>
public sealed class PendingOrderRecorder
{
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromSeconds(20);

    private readonly StatusPoller _poller;
    private readonly AnalysisLogRepository _repo;
    private readonly Func<Task>? _triggerUpload;

    public event Action<string>? Log;

    public PendingOrderRecorder(StatusPoller poller, AnalysisLogRepository repo,
        Func<Task>? triggerUpload = null)
    {
        _poller = poller;
        _repo = repo;
        _triggerUpload = triggerUpload;
    }

    /// <summary>
    /// 挂单提交完成后调用；最多轮询 <see cref="WaitTimeout"/>，成功匹配到新订单就写一行。
    /// 不抛异常给调用方（提交已经成功，只是落库失败），通过 <see cref="Log"/> 上报。
    /// </summary>
    public async Task RecordAsync(
        string symbol, string action, double entry, double volume, double sl, double tp,
        long magic, string analysisGuid, CancellationToken ct)
    {
        try
        {
            // Known tickets come from whatever snapshot is current now, so a new order already
            // visible in it is treated as old and never matched.
            var known = SnapshotOrderTickets();
            var matched = await WaitForNewOrderAsync(symbol, action, entry, magic, known, ct).ConfigureAwait(false);
            if (matched == null)
            {
                Log?.Invoke("挂单已写入 pending.flag，但 status.json 未出现对应挂单，暂不落库");
                return;
            }

            // The account is 0 when no snapshot has been seen.
            var mt5Account = _poller.LastSnapshot?.Account.Login ?? 0;
            // Each numeric field uses the snapshot value when positive and the submitted value
            // otherwise; a blank symbol falls back to the submitted one, and side goes through
            // NormalizeSide.
            _repo.UpsertTradeByTicket(new TradeRecord
            {
                Mt5Account = mt5Account,
                Symbol = string.IsNullOrWhiteSpace(matched.Symbol) ? symbol : matched.Symbol,
                Ticket = matched.Ticket,
                Side = NormalizeSide(matched.Type, action),
                Volume = matched.Volume > 0 ? matched.Volume : volume,
                OpenPrice = matched.PriceOpen > 0 ? matched.PriceOpen : entry,
                Sl = matched.Sl > 0 ? matched.Sl : sl,
                Tp = matched.Tp > 0 ? matched.Tp : tp,
                OpenedAtUtc = FromUnix(matched.OpenTime),
                AnalysisGuid = analysisGuid,
                Comment = matched.Comment,
            });

            // 落库后触发一次上传
            if (_triggerUpload != null)
            {
                // An upload failure is logged separately and leaves the stored row in place.
                try { await _triggerUpload().ConfigureAwait(false); }
                catch (Exception ex) { Log?.Invoke("挂单记录上传失败: " + ex.Message); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log?.Invoke("挂单记录落库失败: " + ex.Message);
        }
    }

    /// <summary>提交前快照里已经存在的挂单票据集合，用于只认“提交之后新出现”的订单。</summary>
    private HashSet<long> SnapshotOrderTickets()
    {
        var known = new HashSet<long>();
        var snap = _poller.LastSnapshot;
        if (snap == null) return known;
        foreach (var o in snap.Orders)
            if (o.Ticket > 0) known.Add(o.Ticket);
        return known;
    }

    private async Task<PendingOrderInfo?> WaitForNewOrderAsync(
        string symbol, string action, double entry, long magic, HashSet<long> known, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + WaitTimeout;
        while (DateTime.UtcNow < deadline)
        {
            var snap = _poller.LastSnapshot;
            if (snap != null)
            {
                var hit = PickNewOrder(snap.Orders, known, symbol, action, entry, magic);
                if (hit != null) return hit;
            }
            // Cancellation makes this delay throw, and RecordAsync swallows that without logging.
            await Task.Delay(200, ct).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>
    /// 从快照的挂单列表里挑出“本次提交对应的那张单”：
    /// 票据未在提交前出现过、Symbol/Magic/方向与提交参数一致、价格离入场价最近。
    /// </summary>
    public static PendingOrderInfo? PickNewOrder(IEnumerable<PendingOrderInfo> orders,
        ISet<long> knownTickets, string symbol, string action, double entry, long magic)
    {
        PendingOrderInfo? best = null;
        var bestDelta = double.MaxValue;
        foreach (var o in orders)
        {
            if (o.Ticket <= 0) continue;
            if (knownTickets.Contains(o.Ticket)) continue;
            // A blank symbol disables this filter; otherwise both values pass through
            // RequestSymbol before a case-insensitive compare.
            if (!string.IsNullOrWhiteSpace(symbol) &&
                !string.Equals(MarketSymbolCompatibility.RequestSymbol(o.Symbol), MarketSymbolCompatibility.RequestSymbol(symbol), StringComparison.OrdinalIgnoreCase)) continue;
            // A zero magic on either side acts as a wildcard.
            if (magic != 0 && o.Magic != 0 && o.Magic != magic) continue;
            if (!SideMatches(o.Type, action)) continue;

            var delta = Math.Abs(o.PriceOpen - entry);
            // Strict less-than keeps the first of equal distances: for entry 1.2000, orders at
            // 1.1990 and 1.2015 give 0.0010 and 0.0015, so 1.1990 wins.
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = o;
            }
        }
        return best;
    }

    private static bool SideMatches(string? type, string action)
    {
        // If the order type is unrecognized, NormalizeSide falls back to the action itself, so the
        // comparison then succeeds.
        var sideFromType = NormalizeSide(type, action);
        var want = (action ?? "").Trim().ToUpperInvariant();
        if (want.StartsWith("BUY", StringComparison.Ordinal)) want = "BUY";
        else if (want.StartsWith("SELL", StringComparison.Ordinal)) want = "SELL";
        else return true; // 方向未知（如 AUTO）时只靠 Symbol/Magic/价格就近匹配
        return sideFromType == want;
    }

    /// <summary>buy_limit/buy_stop→BUY，sell_limit/sell_stop→SELL；拿不准就退回 action。</summary>
    public static string NormalizeSide(string? orderType, string? fallbackAction)
    {
        // Checks the order type first, then the fallback action, by prefix, so buy_stop and
        // BUY_LIMIT both give BUY; returns an empty string when neither starts with BUY or SELL.
        var t = (orderType ?? "").Trim().ToUpperInvariant();
        if (t.StartsWith("BUY", StringComparison.Ordinal)) return "BUY";
        if (t.StartsWith("SELL", StringComparison.Ordinal)) return "SELL";
        var a = (fallbackAction ?? "").Trim().ToUpperInvariant();
        if (a.StartsWith("BUY", StringComparison.Ordinal)) return "BUY";
        if (a.StartsWith("SELL", StringComparison.Ordinal)) return "SELL";
        return "";
    }

    /// <summary>
    /// A zero or negative open time is replaced by the current UTC time.
    /// </summary>
    private static DateTime FromUnix(long seconds) =>
        seconds <= 0 ? DateTime.UtcNow : DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
}
