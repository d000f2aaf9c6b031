// Stands in for the vendor server's profit/loss and personal performance statistics
// (/api/copy/profit-loss*, /api/copy/performance*): computed from the MT5 history, balance, profile
// and cash events that the user uploaded through /api/sync.
using AiTrader.Protocol;
using static AiTraderServer.AiTraderServerHost;

namespace AiTraderServer;

internal static class StatsRoutes
{
    private static string Currency(Mt5Account a) => a.Balance?.Currency ?? a.Statistics?.Currency ?? "";
    // An empty accounting unit reads as the account currency.
    private static string Unit(Mt5Account a) => a.Statistics?.AccountingUnit is { Length: > 0 } unit ? unit : Currency(a);

    private static double Fees(Mt5HistoryTrade t) => t.Costs?.Fees ?? 0;
    private static double Swap(Mt5HistoryTrade t) => t.Costs?.Swap ?? 0;
    private static double Net(Mt5HistoryTrade t) => t.Profit + Fees(t) + Swap(t);

    public static void Map(RouteGroupBuilder copy, ServerState s)
    {
        object Accounts(User me, long current, Func<long, Mt5Account, object> row)
        {
            var logins = me.Accounts.Where(a => a.Value.History.Count > 0 || a.Value.Balance is not null).Select(a => a.Key).ToList();
            if (current > 0 && !logins.Contains(current)) logins.Insert(0, current);
            return logins.Select(login => row(login, s.Account(me, login))).ToList();
        }
        copy.MapGet("/profit-loss/accounts", (long current, HttpContext c) =>
        {
            lock (s.Sync)
                return Results.Json(Accounts(Me(c), current, (login, a) => new
                {
                    mt5Account = login, currency = Currency(a), accountingUnit = Unit(a),
                    isCurrent = login == current,
                }));
        });
        copy.MapGet("/profit-loss", (long? mt5Account, string? period, DateOnly from, DateOnly to, HttpContext c) =>
        {
            var monthly = period == "month";
            string Key(DateTime utc) => utc.ToString(monthly ? "yyyy-MM" : "yyyy-MM-dd");
            bool InRange(DateTime utc) => DateOnly.FromDateTime(utc) >= from && DateOnly.FromDateTime(utc) <= to;
            lock (s.Sync)
            {
                var groups = Me(c).Accounts.Where(a => mt5Account is null || a.Key == mt5Account).Select(a =>
                {
                    var trades = a.Value.History.Values.Where(t => InRange(t.ClosedAtUtc)).ToList();
                    // Account-level costs (fees not tied to a position) come from the uploaded cash events.
                    var costs = (a.Value.Statistics?.CashEvents ?? [])
                        .Where(e => e.Action.StartsWith(Mt5TradingCosts.AccountPrefix, StringComparison.Ordinal) && InRange(e.BrokerTime)).ToList();
                    var rows = trades.Select(t => Key(t.ClosedAtUtc)).Concat(costs.Select(e => Key(e.BrokerTime))).Distinct().Order().Select(key =>
                    {
                        var inRow = trades.Where(t => Key(t.ClosedAtUtc) == key).ToList();
                        var accountCosts = costs.Where(e => Key(e.BrokerTime) == key).Sum(e => e.Amount);
                        return new
                        {
                            period = key, tradeCount = inRow.Count, volume = inRow.Sum(t => t.Volume),
                            profit = inRow.Sum(Net) + accountCosts, tradeProfit = inRow.Sum(t => t.Profit), fees = inRow.Sum(Fees),
                            swap = inRow.Sum(Swap), accountCosts, openingBalance = (double?)null, profitPercent = (double?)null,
                        };
                    }).ToList();
                    return new
                    {
                        mt5Account = a.Key, currency = Currency(a.Value), accountingUnit = Unit(a.Value),
                        tradeCount = trades.Count, volume = trades.Sum(t => t.Volume), profit = rows.Sum(r => r.profit),
                        tradeProfit = trades.Sum(t => t.Profit), fees = trades.Sum(Fees), swap = trades.Sum(Swap),
                        accountCosts = costs.Sum(e => e.Amount), rows,
                    };
                }).Where(g => g.rows.Count > 0).ToList();
                return Results.Json(new { mt5Account, period = monthly ? "month" : "day", from, to, readAtUtc = s.Now, groups });
            }
        });

        copy.MapGet("/performance/accounts", (long current, HttpContext c) =>
        {
            lock (s.Sync)
                return Results.Json(Accounts(Me(c), current, (login, a) => new
                {
                    mt5Account = login, isCurrent = login == current, currency = Currency(a),
                    lastGeneratedAtUtc = a.History.Count > 0 ? s.Now : (DateTime?)null,
                }));
        });
        copy.MapGet("/performance", (long mt5Account, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var a = s.Account(Me(c), mt5Account);
                var trades = a.History.Values.OrderBy(t => t.ClosedAtUtc).ToList();
                var growth = new List<object>();
                double sum = 0, peak = 0, drawdown = 0, peakBase = 0;
                var initial = a.Statistics?.CashEvents.FirstOrDefault(e => e.Action == "balance" && e.Amount > 0)?.Amount;
                foreach (var t in trades)
                {
                    sum += Net(t);
                    growth.Add(new { closedAtUtc = t.ClosedAtUtc, cumulativeProfit = sum });
                    if (sum > peak) peak = sum;
                    if (peak - sum > drawdown) (drawdown, peakBase) = (peak - sum, (initial ?? 0) + peak);
                }
                var cash = a.Statistics?.CashEvents ?? [];
                var balances = cash.Where(e => e.Action == "balance").ToList();
                var deposits = balances.Where(e => e.Amount > 0).Select(e => e.Amount).ToList();
                return Results.Json(new
                {
                    mt5Account, cutoffUtc = s.Now, generatedAtUtc = s.Now, hasSnapshot = trades.Count > 0,
                    closedTrades = trades.Count, winningTrades = trades.Count(t => Net(t) > 0), losingTrades = trades.Count(t => Net(t) < 0),
                    breakevenTrades = trades.Count(t => Net(t) == 0), unknownProfitTrades = 0,
                    totalProfit = sum, tradeProfit = trades.Sum(t => t.Profit), fees = trades.Sum(Fees), swap = trades.Sum(Swap), accountCosts = 0.0,
                    grossProfit = trades.Where(t => Net(t) > 0).Sum(Net), grossLoss = trades.Where(t => Net(t) < 0).Sum(Net),
                    avgHoldMinutes = trades.Count > 0 ? trades.Average(t => (t.ClosedAtUtc - t.OpenedAtUtc).TotalMinutes) : 0,
                    currency = Currency(a), ordersTruncated = false, ordersSnapshotId = (Guid?)null, nextOrderOffset = (int?)null,
                    risk = new
                    {
                        bestTrade = trades.Count > 0 ? trades.Max(Net) : 0, worstTrade = trades.Count > 0 ? trades.Min(Net) : 0,
                        maxDrawdown = drawdown, maxDrawdownPercent = peakBase > 0 ? drawdown / peakBase * 100 : 0,
                    },
                    growth,
                    orders = trades.AsEnumerable().Reverse().Select(t => new
                    {
                        source = OrderSourceClassifier.Classify(t.TradeGuid, t.Comment, t.AnalysisGuid, t.CopyLeaderCode).ToString(), ticket = t.PositionId, symbol = t.Symbol, side = t.Side,
                        volume = t.Volume, openPrice = t.OpenPrice, closePrice = t.ClosePrice, openedAtUtc = t.OpenedAtUtc,
                        closedAtUtc = t.ClosedAtUtc, realizedProfit = Net(t), tradeProfit = t.Profit, fees = Fees(t), swap = Swap(t),
                    }).ToList(),
                    symbolDistribution = trades.GroupBy(t => t.Symbol).Select(g => new { symbol = g.Key, tradeCount = g.Count() }).ToList(),
                    funding = new
                    {
                        initialDeposit = deposits.Count > 0 ? deposits[0] : (double?)null,
                        deposits = deposits.Count > 1 ? deposits.Skip(1).Sum() : (double?)null,
                        withdrawals = balances.Any(e => e.Amount < 0) ? balances.Where(e => e.Amount < 0).Sum(e => -e.Amount) : (double?)null,
                        eventCount = cash.Count,
                        unclassifiedEventCount = cash.Count(e => e.Action != "balance" && !Mt5TradingCosts.IsCost(e.Action.Split(':')[^1])),
                    },
                    accountStatistics = a.Balance is null ? null : new
                    {
                        currency = a.Balance.Currency, balance = a.Balance.Balance, reportedAtUtc = a.Balance.CapturedAtUtc,
                        server = a.Profile?.Server ?? "", broker = a.Profile?.Broker ?? "", accountType = a.Profile?.AccountType ?? "",
                        leverage = a.Profile?.Leverage,
                    },
                    broker = a.Profile?.Broker ?? "", server = a.Profile?.Server ?? "", accountType = a.Profile?.AccountType ?? "",
                    leverage = a.Profile?.Leverage, scopeNote = "按上传的 MT5 历史计算",
                });
            }
        });
    }
}
