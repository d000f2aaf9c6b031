using System.Globalization;
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// Fills opening balance and Profit % for day/month profit/loss rows from the
/// locally held MT5 daily balance history. The opening balance of each broker day
/// is the funding base; days after the last known broker day, or days missing from
/// the ledger, return null opening balance/Profit % instead of borrowing another day.
/// </summary>
public sealed class ProfitLossLocalCalculator(
    Func<long, DateOnly, CancellationToken, Task<Mt5LocalBalanceHistory>> getBalances,
    Func<long, string, DateOnly, DateOnly, CancellationToken, Task<ProfitLossResponseDto>> getAccountStats)
{
    public async Task FillAsync(ProfitLossResponseDto data, IReadOnlyList<ProfitLossAccountDto> accounts,
        CancellationToken ct)
    {
        // Only day and month rows map onto broker-day opening balances. Rows for other periods are
        // returned exactly as they came in.
        if (data.Period is not ("day" or "month"))
            return;

        // A currency that could not be matched to any MT5 ledger stays null. Never
        // carry a value from another account, currency, running total or
        // server-issued figure into that row.
        foreach (var r in data.Groups.SelectMany(g => g.Rows))
        {
            r.OpeningBalance = null;
            r.ProfitPercent = null;
        }

        var local = new Dictionary<long, Mt5LocalBalanceHistory>();
        var serverPeriods = new Dictionary<long, ProfitLossResponseDto>();

        foreach (var group in data.Groups)
        {
            ct.ThrowIfCancellationRequested();
            if (group.Rows.Count == 0)
                continue;

            long[] members;
            // When the response is scoped to one account, groups tagged with a different account
            // are left with null values.
            if (data.Mt5Account is > 0)
            {
                if (group.Mt5Account is > 0 && group.Mt5Account != data.Mt5Account)
                    continue;
                members = [data.Mt5Account.Value];
            }
            else if (group.Mt5Account is > 0)
            {
                members = [group.Mt5Account.Value];
            }
            else
            {
                if (string.IsNullOrWhiteSpace(group.Currency) || string.IsNullOrWhiteSpace(group.AccountingUnit))
                    continue;
                // Historical rows predate mt5_account; reconstruct with the same
                // server ledger path only when its whole-currency composition
                // matches this row. Otherwise keep the row unadjusted instead of
                // tying P/L% to the newly selected account's balance.
                var candidates = new List<(long account, ProfitLossGroupDto group)>();
                var complete = true;
                foreach (var account in accounts
                    .Where(a => a.Mt5Account > 0 && SameMoney(group.Currency, group.AccountingUnit, a.Currency, a.AccountingUnit))
                    .DistinctBy(a => a.Mt5Account))
                {
                    // Server stats are cached per account, so an account shared by several
                    // currency groups is requested only once.
                    if (!serverPeriods.TryGetValue(account.Mt5Account, out var accountData))
                    {
                        accountData = await getAccountStats(account.Mt5Account, data.Period, data.From, data.To, ct).ConfigureAwait(false);
                        serverPeriods[account.Mt5Account] = accountData;
                    }
                    // The reply must echo the account, period and range that were requested. If
                    // any account's reply fails this check, the whole candidate set is abandoned
                    // and the match is not tried on part of the data.
                    if (accountData is null ||
                        accountData.Mt5Account != account.Mt5Account ||
                        accountData.Period != data.Period ||
                        accountData.From != data.From ||
                        accountData.To != data.To)
                    {
                        complete = false;
                        break;
                    }
                    candidates.AddRange(accountData.Groups
                        .Where(g => SameMoney(group.Currency, group.AccountingUnit, g.Currency, g.AccountingUnit)
                            && (g.Mt5Account is null || g.Mt5Account == account.Mt5Account)
                            && g.Rows.Count > 0)
                        .Select(g => (account.Mt5Account, g)));
                }
                if (!complete || !Matches(group, candidates.SelectMany(p => p.group.Rows)))
                    continue;
                // A row counts only if every one of these accounts has the day, so the opening
                // balance is the combined funding of them all.
                members = candidates.Select(p => p.account).Distinct().ToArray();
            }

            if (members.Length == 0)
                continue;

            // Keys are the dates each row starts on, for example "2024-03" becomes the first of
            // March and a day key is read as it stands. If any key fails to parse, the row-to-date
            // mapping cannot be trusted, so the whole group is skipped.
            var keys = group.Rows.Select(r => PeriodStart(r.Period, data.Period)).ToArray();
            if (keys.Any(d => d is null))
                continue;

            // The latest period start is passed as the date for the balance fetch. Each account is
            // fetched once per call and reused by later groups from the local dictionary.
            var latest = keys.Max();
            foreach (var account in members)
            {
                if (local.ContainsKey(account))
                    continue;
                local[account] = await getBalances(account, latest!.Value, ct).ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();

            var histories = members.Select(a => local[a]).ToArray();
            // Each history must belong to one of the members, be stored under the account it was
            // fetched for, and be kept in the group's currency and unit. If any check fails, the
            // group keeps its null values.
            if (histories.Any(h =>
                    h == null ||
                    !members.Contains(h.Mt5Account) ||
                    !SameMoney(group.Currency, group.AccountingUnit, h.Currency, h.AccountingUnit)) ||
                members.Any(a => local[a].Mt5Account != a))
                continue;

            // A date that appears more than once in a ledger maps to null rather than one of its
            // values being picked, so that day is unusable for the row.
            var dayMaps = histories.Select(h =>
                h.History.Days.GroupBy(d => d.Date)
                    .ToDictionary(g => g.Key, g => g.Count() == 1 ? (double?)g.Single().OpeningBalance : null)).ToArray();

            for (var i = 0; i < group.Rows.Count; i++)
            {
                var row = group.Rows[i];
                var date = keys[i]!.Value;
                double total = 0;
                var usable = true;
                for (var h = 0; h < histories.Length; h++)
                {
                    // The day's opening balance is the profit's funding balance;
                    // after the last known broker day it is unavailable rather
                    // than carried forward.
                    if (date > DateOnly.FromDateTime(histories[h].History.ThroughBrokerTime) ||
                        !dayMaps[h].TryGetValue(date, out var contribution) ||
                        contribution is not { } funding || !double.IsFinite(funding))
                    {
                        usable = false;
                        break;
                    }
                    total += funding;
                }
                if (!usable || !double.IsFinite(total))
                    continue;
                row.OpeningBalance = total;
                // The percentage is left null when the base is zero or negative, and also when the
                // result is not finite. For example, a profit of 50 on an opening balance of 2000
                // gives 2.5.
                var ratio = total > 0 ? row.Profit / total * 100 : (double?)null;
                row.ProfitPercent = ratio is { } value && double.IsFinite(value) ? value : null;
            }
        }
    }

    private static DateOnly? PeriodStart(string key, string period) =>
        DateOnly.TryParseExact(period == "month" ? key + "-01" : key, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var start)
            ? start
            : null;

    /// <summary>
    /// The current server row must be reconstructable from the account-period
    /// MT5 ledger for the same currency/unit. Without this equality proof, a
    /// historical account_number-only group must not inherit a newly selected
    /// account's local balance merely because its currency string matches.
    /// </summary>
    private static bool Matches(ProfitLossGroupDto group, IEnumerable<ProfitLossRowDto> parts)
    {
        var rows = parts.GroupBy(r => r.Period, StringComparer.Ordinal).ToDictionary(
            g => g.Key, g => (trades: g.Sum(r => r.TradeCount), volume: g.Sum(r => r.Volume),
                profit: g.Sum(r => r.Profit)));
        // Counts must agree so that no candidate period goes unaccounted for. Trade counts must be
        // equal, volume may differ by up to 1e-8 and profit by up to half a cent, which allows for
        // rounding across the summed accounts.
        return rows.Count == group.Rows.Count && group.Rows.All(r => rows.TryGetValue(r.Period, out var a) &&
            a.trades == r.TradeCount && Math.Abs(a.volume - r.Volume) <= 0.00000001 &&
            Math.Abs(a.profit - r.Profit) <= 0.005);
    }

    /// <summary>
    /// The comparison trims whitespace and ignores case, so "usd " and "USD" are treated as the
    /// same money.
    /// </summary>
    private static bool SameMoney(string currency, string unit, string otherCurrency, string otherUnit) =>
        string.Equals(currency.Trim(), otherCurrency.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(unit.Trim(), otherUnit.Trim(), StringComparison.OrdinalIgnoreCase);
}
