/*
 * Builds a list of closed MT5 positions for one account, together with statistics and balance
 * history, from tool-server reads. Positions are read first, then orders and deals, through
 * windowed reads that share one checkpoint cache, and any gap from those reads returns an empty
 * batch. Each position is then checked against the current open positions, its order mapping and
 * its deals. A position that fails a check becomes a gap message instead of a trade. Accepted
 * trades get a calendar-follow comment, their order tickets and summed costs, and are sorted by
 * close time before the statistics are derived from the same deals.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiTrader.Protocol;

namespace AiTrader.Services.Mcp;

public sealed partial class Mt5McpClient : IDisposable
{
    /// <summary>
    /// resultFrom limits which trades are returned, queryFrom limits what is read and cached, and
    /// wanted filters by position id or by any mapped order ticket.
    /// </summary>
    public async Task<Mt5HistoryBatch> CallHistoryRawAsync(long account, DateTime? resultFrom, DateTime to, string? checkpointPath,
        DateTime? queryFrom, HashSet<long>? wanted, CancellationToken ct)
    {
        if (account <= 0) throw new ArgumentOutOfRangeException(nameof(account));
        // A null resultFrom makes the lifted comparison false, so only `to` is checked in that
        // case.
        if (to <= DateTime.UnixEpoch || resultFrom >= to) throw new ArgumentOutOfRangeException(nameof(to));

        var gaps = new List<string>();
        var positions = new List<JsonElement>();
        var orders = new List<JsonElement>();
        var deals = new List<JsonElement>();
        // The same cache feeds both window reads below, so they share one checkpoint for this
        // account and range.
        var cache = HistoryReadCache.Open(checkpointPath, account, queryFrom, to);
        await ReadHistoryWindowsAsync("get_trading_history_positions", ["positions"], account, cache, [positions], gaps, ct).ConfigureAwait(false);
        await ReadHistoryWindowsAsync("get_trading_history_orders", ["orders", "deals"], account, cache, [orders, deals], gaps, ct).ConfigureAwait(false);
        // Partial raw history cannot be cross-checked, so any read gap discards every trade.
        if (gaps.Count > 0)
            return new Mt5HistoryBatch([], gaps, null);

        var openedText = await ReadHistoryToolAsync(
            "get_trading_open_positions",
            account,
            new Dictionary<string, object?>
            {
                ["include_orders"] = false
            },
            ct).ConfigureAwait(false);
        using var open = JsonDocument.Parse(openedText);
        if (!open.RootElement.TryGetProperty("positions", out var openPositions)
            || openPositions.ValueKind != JsonValueKind.Array)
            return new Mt5HistoryBatch([], ["当前持仓应答缺少 positions，无法核实完整平仓"], null);
        var openIds = new HashSet<long>();
        foreach (var p in openPositions.EnumerateArray())
        {
            var id = Integer(p, "identifier", "position_identifier", "position_id");
            // One open position without an identifier rejects the whole batch, because openIds
            // must be complete to tell closed positions from open ones.
            if (id <= 0) return new Mt5HistoryBatch([], ["当前持仓缺少仓位身份，无法核实完整平仓"], null);
            openIds.Add(id);
        }
        // Collects order ids seen on close-by deals, then removes any id that also appears on
        // another deal. For example, order 7 with both a close-by deal and an "in" deal stays
        // mappable.
        var closingByOrders = deals
            .Where(d => IsCloseByEntry(Str(d, "entry")))
            .Select(d => Integer(d, "order_id")).ToHashSet();
        closingByOrders.ExceptWith(deals.Where(d => !IsCloseByEntry(Str(d, "entry"))).Select(d => Integer(d, "order_id")));
        var ordersByPosition = new Dictionary<long, HashSet<long>>();
        var conflictedOrders = new HashSet<long>();
        var latestPositionByOrder = new Dictionary<long, long>();
        // Cost deals are left out, so only orders and trade deals link an order to a position.
        foreach (var d in orders.Concat(deals.Where(d => !Mt5TradingCosts.IsCost(Str(d, "action").Trim().ToLowerInvariant()))))
        {
            var pid = Integer(d, "position_id");
            var oid = Integer(d, "order_id");
            if (pid <= 0 || oid <= 0 || closingByOrders.Contains(oid)) continue;

            // An order seen under two different position ids marks both position ids, which are
            // what this set holds, as conflicted.
            if (latestPositionByOrder.TryGetValue(oid, out var earlier) && earlier != pid)
            {
                conflictedOrders.Add(earlier);
                conflictedOrders.Add(pid);
            }
            latestPositionByOrder[oid] = pid;
            if (!ordersByPosition.TryGetValue(pid, out var ids))
                ordersByPosition[pid] = ids = [];
            ids.Add(oid);
        }
        // Groups every deal with a positive position id, cost deals included. This is used for the
        // date check, the deal evidence, the magic tags and the costs.
        var closeByIndex = deals
            .Where(d => Integer(d, "position_id") > 0)
            .GroupBy(d => Integer(d, "position_id"))
            .ToDictionary(g => g.Key, g => g.ToArray());
        List<Mt5HistoryTrade> list = [];

        // Positions come from overlapping windows, so one id can appear in several rows, which are
        // grouped here.
        foreach (var group in positions.GroupBy(p => Integer(p, "position_id")))
        {
            ct.ThrowIfCancellationRequested();
            var positionId = group.Key;
            ordersByPosition.TryGetValue(positionId, out var orderTickets);
            if (wanted is not null && !wanted.Contains(positionId)
                && orderTickets?.Overlaps(wanted) != true)
                continue;
            var row = group.First();
            var rowClose = HistoryTime(Str(row, "close_time"));
            // The position is skipped when it closed at or after the exclusive upper bound.
            if (rowClose >= to) continue;
            if (resultFrom is { } since && rowClose < since)
            {
                // A position closed before the requested start is kept only when one of its
                // cost deals opened inside the requested range.
                if (!closeByIndex.TryGetValue(positionId, out var adjacent)
                    || !adjacent.Any(d => Mt5TradingCosts.IsCost(Str(d, "action").Trim().ToLowerInvariant())
                        && HistoryTime(Str(d, "open_time")) is { } opened && opened >= since))
                    continue;
            }
            // Duplicate rows of one position must agree. Otherwise none of them can be trusted.
            if (group.Skip(1).Any(other => !SameHistoryAggregate(row, other)))
            {
                gaps.Add($"仓位 {positionId} 跨时间窗聚合不一致");
                continue;
            }
            if (!TryReadCompleteHistory(row, account, openIds, out var trade, out var why))
            {
                gaps.Add($"仓位 {positionId}：{why}");
                continue;
            }
            if (conflictedOrders.Contains(positionId))
            {
                gaps.Add($"仓位 {positionId} 的订单映射冲突");
                continue;
            }
            if (!closeByIndex.TryGetValue(positionId, out var closeBy) || !HasCompleteDealEvidence(trade, closeBy))
            {
                gaps.Add($"仓位 {positionId} 缺少完整开平成交证据或存在反手/未知成交");
                continue;
            }
            // Keeps comments only from entry "in" deals that carry the calendar-follow magic and a
            // recognised tag. Exactly one distinct tag replaces the trade comment.
            var magicTags = closeBy
                .Where(d => Str(d, "entry").Equals("in", StringComparison.OrdinalIgnoreCase)
                    && Integer(d, "magic", "magic_number", "magicNumber") == CalendarFollowMagic)
                .Select(d => Str(d, "comment")).Where(OrderSourceClassifier.IsCalendarFollowTag).Distinct(StringComparer.Ordinal)
                .ToArray();
            // Deals are de-duplicated by deal_id before summing. For example, two copies of deal
            // 42 with fee -1 add -1, not -2.
            var costs = closeBy.GroupBy(d => Integer(d, "deal_id")).Select(g => g.First()).Select(d =>
                Mt5TradingCosts.FromDeal(d, Str(d, "action").Trim().ToLowerInvariant())).ToArray();
            list.Add(trade with
            {
                Comment = magicTags.Length == 1 ? magicTags[0] : trade.Comment,
                OrderTickets = orderTickets?.Order().ToArray() ?? [],
                Costs = new Mt5TradingCosts(costs.Sum(c => c.Fees), costs.Sum(c => c.Swap),
                    costs.Any(c => c.HasFees), costs.Any(c => c.HasSwap))
            });
        }

        await VerifyHistoryAccountAsync(account, ct).ConfigureAwait(false);
        // Close time first, then position id, gives a stable order for trades that close at the
        // same moment.
        var ordered = list.OrderBy(t => t.ClosedAtUtc).ThenBy(t => t.PositionId).ToArray();
        Mt5StatisticsBatch? statistics = null;
        Mt5BalanceHistory? localBalance = null;
        string? statisticsError = null;
        try
        {
            // Parse and the account-evidence read can throw InvalidDataException. The catch below
            // turns that into StatisticsError and keeps the trades.
            statistics = Mt5StatisticsParser.Parse(account, deals, DateTime.SpecifyKind(to, DateTimeKind.Unspecified), openIds);
            var (currency, accountingUnit, finalBalance) = await ReadAccountEvidenceAsync(account, ct).ConfigureAwait(false);
            // A balance chart is derived only when history was read from the start. It is kept
            // only if its last closing balance is within 0.01 of the server's final balance:
            // 1000.004 against 1000.00 passes, and a missing final balance rejects it.
            var balance = queryFrom is null ? Mt5BalanceHistory.FromDeals(deals, to, false) : null;
            if (balance is not null)
            {
                // A derived balance chart that disagrees with the server's final balance is stale evidence.
                var accepted = finalBalance.HasValue
                    && Math.Abs(balance.Days[^1].ClosingBalance - finalBalance.Value) <= .01;
                if (!accepted) balance = null;
            }
            // The local variant is built with the flag set and is not compared against the server
            // balance.
            localBalance = queryFrom is null ? Mt5BalanceHistory.FromDeals(deals, to, true) : null;
            statistics = statistics with
            {
                Currency = currency,
                AccountingUnit = accountingUnit,
                BalanceHistory = balance
            };
        }
        catch (InvalidDataException ex) { statisticsError = "统计证据：" + ex.Message; }
        await VerifyHistoryAccountAsync(account, ct).ConfigureAwait(false);
            // FirstOpenedAtUtc-style value is the earliest open time among the returned trades, or
            // null when none were accepted.
            return new Mt5HistoryBatch(ordered, gaps, ordered.Length == 0 ? null : ordered.Min(t => t.OpenedAtUtc))
            {
                Statistics = statistics,
                LocalBalanceHistory = localBalance,
                StatisticsError = statisticsError
            };
    }
}
/// <summary>
/// A price bar holding a numeric open time, OHLC prices as doubles and a tick volume.
/// </summary>
public sealed class BarDto
{
    public long OpenTime { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public long TickVolume { get; set; }
}
