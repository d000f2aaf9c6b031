/*
 * Turns raw deal JSON into a day-by-day balance series. Each deal becomes one signed amount keyed
 * by its ticket, and the deals are ordered by time. The amounts are summed per calendar day and
 * accumulated from the first deal's date through the cutoff date. Any malformed or conflicting
 * deal makes the whole result null rather than being skipped.
 */
using System.Globalization;
using System.Text.Json;

namespace AiTrader.Protocol;

public sealed record Mt5DailyBalance(DateOnly Date, double OpeningBalance, double ClosingBalance);

public sealed record Mt5BalanceHistory(DateTime ThroughBrokerTime, List<Mt5DailyBalance> Days)
{
    public static Mt5BalanceHistory? FromDeals(IEnumerable<JsonElement> deals, DateTime through,
        bool excludeCosts = false)
    {
        var rows = new Dictionary<long, (DateTime OpenTime, string Action, double Amount)>();
        foreach (var deal in deals)
        {
            // The trailing Z is stripped and the time is parsed as-is, with no time-zone
            // conversion.
            if (!deal.TryGetProperty("deal_id", out var id) || !long.TryParse(id.ToString(), out var ticket) || ticket <= 0 ||
                !deal.TryGetProperty("open_time", out var time) ||
                !DateTime.TryParseExact(time.ToString().Trim().TrimEnd('Z'),
                    ["yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy.MM.dd HH:mm:ss", "yyyy-MM-dd"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var openTime) || !deal.TryGetProperty("action", out var actionElement))
                return null;
            if (openTime < DateTime.UnixEpoch) return null;
            var action = actionElement.ToString().Trim().ToLowerInvariant();
            if (action.Length == 0) return null;

            var amount = 0d;
            // Profit is required. Commission, swap (read from "swaps" when that key exists) and
            // fee are optional, and are read only when excludeCosts is false.
            foreach (var cash in excludeCosts ? new[] { "profit" } : new[] { "profit", "commission", deal.TryGetProperty("swaps", out _) ? "swaps" : "swap", "fee" })
            {
                if (!deal.TryGetProperty(cash, out var value)) { if (cash == "profit") return null; continue; }
                if (!double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var resolvedAmount) ||
                    !double.IsFinite(resolvedAmount)) return null;
                // Credit deals never add their profit field, so they contribute only their cost
                // fields.
                if (action != "credit" || cash != "profit") amount += resolvedAmount;
            }
            // With excludeCosts set, cost-type actions contribute nothing.
            if (excludeCosts && (action.StartsWith("commission", StringComparison.Ordinal) ||
                action is "charge" or "swap" or "fee" or "interest")) amount = 0;
            if (!double.IsFinite(amount)) return null;
            var resolved = (DateTime.SpecifyKind(openTime, DateTimeKind.Unspecified), action, amount);
            // A repeated ticket must match exactly: identical copies collapse into one, and
            // differing ones void the result.
            if (rows.TryGetValue(ticket, out var existing) && (existing.OpenTime != resolved.Item1 ||
                existing.Action != resolved.Item2 || existing.Amount != resolved.Item3)) return null;
            rows[ticket] = resolved;
        }
        var ordered = rows.OrderBy(x => x.Value.OpenTime).ThenBy(x => x.Key).Select(x => x.Value).ToArray();
        // Every deal must fall strictly before the cutoff, and the earliest deal must be a
        // positive balance deposit.
        if (ordered.Length == 0 || ordered.Any(x => x.OpenTime >= through) || ordered[0].Action != "balance" ||
            ordered[0].Amount <= 0) return null;
        var first = DateOnly.FromDateTime(ordered[0].OpenTime);
        var last = DateOnly.FromDateTime(through);
        // The span is capped at 30000 days.
        if (last < first || last.DayNumber - first.DayNumber > 30000) return null;
        var daily = ordered.GroupBy(x => DateOnly.FromDateTime(x.OpenTime))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        var days = new List<Mt5DailyBalance>();
        var balance = 0d;
        // A deposit of 1000 on day 1, -50 on day 2 and a cutoff on day 3 give the rows (0, 1000),
        // (1000, 950) and (950, 950).
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            var opening = balance;
            balance += daily.GetValueOrDefault(day);
            if (!double.IsFinite(balance)) return null;
            days.Add(new(day, opening, balance));
        }
        return new(through, days);
    }
}
