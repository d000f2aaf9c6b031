/*
 * Computes at most one trading action per call from an MT5 status snapshot. It keeps the positions
 * and pending orders that match the snapshot's symbol and the configured magic number, then splits
 * the positions into buy and sell groups. Rules are checked in a fixed priority: whole-book closes
 * on bias or stop-loss, then per-side take-profit closes, then first market entries, then grid
 * additions spaced by the interval table. A volume that normalizes to zero skips its rule and the
 * later rules are still tried. Null means no rule fired or the inputs are unusable.
 */
using System.Globalization;
using AiTrader.Models;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

/// <summary>
/// 根据最新 MT5 状态计算鹰眼单步动作：买/卖两组与挂单均由当前状态实时统计，不沿用本地组统计。
/// </summary>
public static class EagleEyeStrategyEngine
{
    /// <summary>
    /// Returns null before any rule runs if the snapshot or symbol data cannot support price and
    /// volume arithmetic.
    /// </summary>
    public static EagleEyeDecision? Decide(StatusSnapshot snapshot, EagleEyeOptions options, Mt5McpClient.SymbolInfo symbol)
    {
        if (!snapshot.PositionsAvailable || !snapshot.TradingAllowed ||
            snapshot.Account.Login <= 0 || snapshot.Symbol != symbol.Symbol ||
            symbol.Point <= 0 || !double.IsFinite(symbol.Point) || symbol.Digits is < 0 or > 10 ||
            snapshot.Quote.Bid <= 0 || snapshot.Quote.Ask <= 0) return null;

        PositionInfo[] own = snapshot.Positions.Where(p =>
            p.Ticket > 0 && OwnsTrade(options.MagicNumber, snapshot.Symbol, p.Symbol, p.Magic)).ToArray();
        PendingOrderInfo[] pending = snapshot.Orders.Where(p =>
            p.Ticket > 0 && OwnsTrade(options.MagicNumber, snapshot.Symbol, p.Symbol, p.Magic)).ToArray();
        // Positions of any other type join neither group but stay in own, so CloseOwn still closes
        // them.
        PositionInfo[] buys = own.Where(p => p.Type.Equals("BUY", StringComparison.OrdinalIgnoreCase)).ToArray();
        PositionInfo[] sells = own.Where(p => p.Type.Equals("SELL", StringComparison.OrdinalIgnoreCase)).ToArray();
        double buyLots = buys.Sum(p => p.Volume), sellLots = sells.Sum(p => p.Volume);
        EagleEyeDecision CloseSide(PositionInfo[] side, string why) => new("CLOSE", 0, why,
            side.Select(p => new EagleEyeCloseTarget(p.Ticket, false)).ToArray());
        // Closes every owned position and also deletes every owned pending order, which is flagged
        // by IsPending = true.
        EagleEyeDecision CloseOwn(string why) => new("CLOSE", 0, why,
            own.Select(p => new EagleEyeCloseTarget(p.Ticket, false))
                .Concat(pending.Select(p => new EagleEyeCloseTarget(p.Ticket, true)))
                .ToArray());
        static double? Normalized(double requested, Mt5McpClient.SymbolInfo info)
        {
            double volume = NormalizeVolume(requested, info.VolumeStep, info.VolumeMin, info.VolumeMax);
            return volume > 0 ? volume : null;
        }
        // Group profit is net of swap and commission, so a side can be underwater even when its
        // raw profit is positive.
        double buyProfit = buys.Sum(NetProfit), sellProfit = sells.Sum(NetProfit);
        // Averages are weighted by volume and rounded to the symbol's digits. For example, 1 lot
        // at 1.1000 and 3 lots at 1.1040 give 4.412 / 4 = 1.1030; an empty side gives 0.
        double buyAverage = Average(buys, symbol.Digits), sellAverage = Average(sells, symbol.Digits);
        double bid = snapshot.Quote.Bid, ask = snapshot.Quote.Ask;
        // A bias close needs the buy side to be profitable and to hold more lots than the sell
        // side, yet it closes the whole book.
        if (options.CloseBiasBuy != 0 && buyProfit > 0 && buyLots > sellLots && bid > buyAverage + options.CloseBiasBuy)
            return CloseOwn("Bid>Buy组均价+偏离值，全体平仓");
        if (options.CloseBiasSell != 0 && sellProfit > 0 && buyLots < sellLots && ask < sellAverage - options.CloseBiasSell)
            return CloseOwn("Ask<Sell组均价-偏离值，全体平仓");
        // The sign of SlAmount is ignored, so 50 and -50 both fire once combined net profit
        // reaches -50 or lower.
        if (options.SlAmount != 0 && buyProfit + sellProfit <= -Math.Abs(options.SlAmount) && own.Length + pending.Length > 0)
            return CloseOwn("持仓浮亏达标，当前品种全体平仓");
        // The required distance shrinks as the group grows. With Interval1 = 200, Point = 0.00001,
        // TpCoef = 1.5 and 3 buys, the threshold is 0.001.
        if (options.TpCoef != 0 && buyProfit > 0 && buys.Length > 0 &&
            bid - buyAverage >= options.Interval1 * symbol.Point * options.TpCoef / buys.Length)
            return CloseSide(buys, "buy组持仓浮盈达标，buy组全体平仓");
        if (options.TpCoef != 0 && sellProfit > 0 && sells.Length > 0 &&
            sellAverage - ask >= options.Interval1 * symbol.Point * options.TpCoef / sells.Length)
            return CloseSide(sells, "sell组持仓浮盈达标，sell组全体平仓");

        // Direction 0 or 2 permits buy entries and 1 or 2 permits sell entries; an entry is opened
        // only when its side is empty.
        if (sells.Length < options.NoBuySellCnt && buys.Length == 0 && options.Direction is 0 or 2)
            if (Normalized(options.InitLots, symbol) is { } o) return new("BUY", o, "buy单市价建仓", []);
        if (buys.Length < options.NoSellBuyCnt && sells.Length == 0 && options.Direction is 1 or 2)
            if (Normalized(options.InitLots, symbol) is { } o) return new("SELL", o, "sell单市价建仓", []);
        // An AddLotsBase of zero or less disables all additions, even when AddLotsFree lists
        // tiers.
        if (options.AddLotsBase <= 0) return null;
        double[] intervals = Intervals(options);
        // The next buy is added once the lowest buy is that far above the bid. One open buy uses
        // Interval1; the index is capped at 20, so from 21 buys on Interval21 repeats.
        if (sells.Length < options.NoBuySellCnt && buys.Length > 0 && buys.Length < options.MaxOrders && buyLots < options.MaxLots &&
            buys.Min(p => p.PriceOpen) - bid >= intervals[Math.Min(buys.Length - 1, 20)] * symbol.Point)
            if (Normalized(NextLots(options, buys.Length), symbol) is { } o) return new("BUY", o, "最低价buy单浮亏达标，市价加仓", []);
        if (buys.Length < options.NoSellBuyCnt && sells.Length > 0 && sells.Length < options.MaxOrders && sellLots < options.MaxLots &&
            ask - sells.Max(p => p.PriceOpen) >= intervals[Math.Min(sells.Length - 1, 20)] * symbol.Point)
            if (Normalized(NextLots(options, sells.Length), symbol) is { } o) return new("SELL", o, "最高价sell单浮亏达标，市价加仓", []);
        return null;
    }

    /// <summary>
    /// The symbol must match exactly; a magicNumber of -1 accepts positions and orders with any
    /// magic.
    /// </summary>
    private static bool OwnsTrade(long magicNumber, string symbol, string name, long magic)
        => name == symbol && (magicNumber == -1 || magic == magicNumber);

    private static double NetProfit(PositionInfo position) => position.Profit + position.Swap + position.Commission;
    private static double Average(PositionInfo[] positions, int digits) => positions.Sum(p => p.Volume) is { } lots && lots > 0
        ? Math.Round(positions.Sum(p => p.PriceOpen * p.Volume) / lots, digits, MidpointRounding.AwayFromZero) : 0;

    /// <summary>
    /// Rounds to the nearest step with midpoints going away from zero, so 0.137 with step 0.01
    /// becomes about 0.14. The result is 0 when it is non-positive, non-finite or outside [min,
    /// max].
    /// </summary>
    public static double NormalizeVolume(double requested, double step, double min, double max)
    {
        if (!double.IsFinite(requested) || !double.IsFinite(step) || step <= 0) return 0;
        var volume = Math.Round(requested / step, MidpointRounding.AwayFromZero) * step;
        return double.IsFinite(volume) && volume > 0 && volume >= min && volume <= max ? volume : 0;
    }

    /// <summary>
    /// MT5 AddLotsfree 不是增量，而是第 N 次加仓的完整手数档位；为 0 的档位沿用前一档，
    /// 首档沿用初始手数；首档不大于 0 时按 AddLotsBase 与次数平方计算。
    /// </summary>
    public static double NextLots(EagleEyeOptions options, int existingSideCount)
    {
        // The 21 tiers line up with the 21 interval entries. The array stays all zero when
        // AddLotsFree is null or empty.
        var lots = new double[21];
        if (!string.IsNullOrEmpty(options.AddLotsFree))
        {
            string[] source = options.AddLotsFree.Split(',');
            for (int index = 0; index < lots.Length; index++)
            {
                double value = index < source.Length && double.TryParse(source[index], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
                // Zero or unparseable entries inherit the previous tier, and the first tier falls
                // back to InitLots. For example, "0.02,0,0.05" gives 0.02, 0.02, 0.05, and then
                // 0.05 for every remaining tier.
                lots[index] = value != 0 ? value : index == 0 ? options.InitLots : lots[index - 1];
            }
        }
        // With no tiers, the quadratic fallback applies: AddLotsBase 0.01 with 2 existing
        // positions gives 0.01 × 3 × 3 = 0.09. Otherwise a count of 1 picks tier 0.
        return lots[0] <= 0
            ? options.AddLotsBase * (existingSideCount + 1) * (existingSideCount + 1)
            : lots[Math.Clamp(existingSideCount - 1, 0, 20)];
    }

    /// <summary>
    /// Index k holds Interval(k+1); Decide reads it with the side's count minus one.
    /// </summary>
    private static double[] Intervals(EagleEyeOptions o)
        => [o.Interval1, o.Interval2, o.Interval3, o.Interval4, o.Interval5, o.Interval6, o.Interval7, o.Interval8,
            o.Interval9, o.Interval10, o.Interval11, o.Interval12, o.Interval13, o.Interval14, o.Interval15,
            o.Interval16, o.Interval17, o.Interval18, o.Interval19, o.Interval20, o.Interval21];
}
