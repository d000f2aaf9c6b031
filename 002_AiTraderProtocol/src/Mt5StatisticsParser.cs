/*
 * Turns one account's MT5 deal rows, given as JSON, into a statistics batch. Parse reads fields
 * through Text and Long, builds cash events from non-trade deals and origins from position entry
 * rows, and summarises each position with OpeningReason and OpeningTime. Malformed or conflicting
 * cash rows throw InvalidDataException.
 */
using System.Globalization;
using System.Text.Json;

namespace AiTrader.Protocol;

public static class Mt5StatisticsParser
{
    public static Mt5StatisticsBatch Parse(
        long account,
        IEnumerable<JsonElement> deals,
        DateTime? observedThroughBrokerTime = null,
        IReadOnlySet<long>? activePositions = null)
    {
        // Materialised once because the rows are walked twice, for cash events and for origins.
        var rows = deals.ToArray();
        var events = new List<Mt5CashEvent>();
        // Rows sharing a deal id count as copies of one deal; a missing or unparseable deal_id
        // becomes 0 and is skipped below.
        foreach (var group in rows.GroupBy(r => Long(r, "deal_id")))
        {
            var row = group.First();
            var action = Text(row, "action").Trim().ToLowerInvariant();
            if (action is "buy" or "sell" or "") continue;
            if (group.Key <= 0) continue;
            var timeText = Text(row, "open_time");
            // A cash row without a parseable time or a finite profit aborts the whole parse.
            if (!DateTime.TryParse(timeText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var raw)
                || !double.TryParse(Text(row, "profit"), NumberStyles.Float, CultureInfo.InvariantCulture, out var profit)
                || !double.IsFinite(profit))
                throw new InvalidDataException("资金事件缺少可信时间或金额");
            var isCost = Mt5TradingCosts.IsCost(action);
            var costs = isCost ? Mt5TradingCosts.FromDeal(row, action) : null;
            // Each extra copy must match the first on time, profit, action ignoring case, comment
            // and currency, and for cost actions on position and costs; any mismatch throws.
            foreach (var duplicate in group.Skip(1))
                if (!DateTime.TryParse(Text(duplicate, "open_time"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var duplicateRaw)
                    || !double.TryParse(Text(duplicate, "profit"), NumberStyles.Float, CultureInfo.InvariantCulture, out var duplicateProfit)
                    || duplicateRaw != raw || duplicateProfit != profit
                    || !Text(duplicate, "action").Trim().Equals(action, StringComparison.OrdinalIgnoreCase)
                    || isCost && (Long(duplicate, "position_id") != Long(row, "position_id")
                        || Mt5TradingCosts.FromDeal(duplicate, action) != costs)
                    || Text(duplicate, "comment") != Text(row, "comment")
                    || Text(duplicate, "currency") != Text(row, "currency"))
                    throw new InvalidDataException("资金事件成交身份冲突");
            // A cost action gets a scope prefix, e.g. position_id 42 gives "position:" and 0 gives
            // "account:", and its amount is the costs total instead of profit.
            events.Add(new(
                group.Key,
                DateTime.SpecifyKind(raw, DateTimeKind.Unspecified), timeText,
                isCost ? $"{(Long(row, "position_id") > 0 ? "position:" : "account:")}{action}" : action,
                costs?.Total ?? profit, Text(row, "comment"), Text(row, "currency")));
        }
        // One origin per positive position id with entry-in buy or sell rows; IsOpen is true only
        // if activePositions contains that id.
        var origins = rows.Where(r => Text(r, "entry").Equals("in", StringComparison.OrdinalIgnoreCase)
            && Text(r, "action").ToLowerInvariant() is "buy" or "sell" && Long(r, "position_id") > 0)
            .GroupBy(r => Long(r, "position_id"))
            .Select(g => new Mt5TradeOrigin(g.Key, OpeningReason(g), OpeningTime(g), observedThroughBrokerTime,
                activePositions?.Contains(g.Key) == true))
            .ToList();
        // Ties on broker time are ordered by deal id.
        return new(account, events.OrderBy(e => e.BrokerTime).ThenBy(e => e.DealId).ToList(), origins);
    }

    private static DateTime? OpeningTime(IEnumerable<JsonElement> rows)
    {
        var times = rows.Select(r => DateTime.TryParse(Text(r, "open_time"), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var v) ? DateTime.SpecifyKind(v, DateTimeKind.Unspecified) : default(DateTime?))
            .ToArray();
        // One unparseable time makes the opening time unknown; otherwise the earliest wins, e.g.
        // 10:00 and 09:30 give 09:30.
        return times.Any(t => !t.HasValue) ? null : times.Min();
    }

    private static string OpeningReason(IEnumerable<JsonElement> rows)
    {
        var reasons = rows.Select(r => Text(r, "reason").Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Reasons compare trimmed and ignoring case, so Market and market count as one;
        // disagreement gives Unknown.
        return reasons.Length == 1 ? reasons[0] : "Unknown";
    }

    /// <summary>
    /// A missing property reads as an empty string instead of throwing.
    /// </summary>
    private static string Text(JsonElement row, string name)
    { if (!row.TryGetProperty(name, out var value)) return ""; return value.ToString(); }
    private static long Long(JsonElement row, string name)
    { return long.TryParse(Text(row, name), out var value) ? value : 0; }
}
