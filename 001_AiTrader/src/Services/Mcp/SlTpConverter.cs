namespace AiTrader.Services.Mcp;

public static class SlTpConverter
{
    public static (double? Sl, double? Tp) ForMarketOrder(
        bool isBuy,
        double bid, double ask,
        int slPoints, int tpPoints,
        double point, int digits, int stopsLevel,
        double tickSize = 0)
    {
        static bool ValidPrice(double value) => value >= 1e-8 && value <= 1e15;
        if (!ValidPrice(point) || !ValidPrice(bid) || !ValidPrice(ask) || ask < bid)
        {
            return (null, null);
        }
        // Decimal arithmetic keeps offsets and step division exact before the single conversion
        // back to double.
        var entry = (decimal)(isBuy ? ask : bid);
        var exit = (decimal)(isBuy ? bid : ask);
        var unit = (decimal)point; // the venue's independent point size, not MT5's Point * 10.
        var step = ValidPrice(tickSize) ? (decimal)tickSize : unit; // only submit real order-field increments
        // The minimum distance from the exit price is the larger of one step and stopsLevel
        // points; a negative stopsLevel counts as zero.
        var minimum = Math.Max(step, Math.Max(0, stopsLevel) * unit);
        const decimal MaximumPrice = 1_000_000_000_000_000m;
        double? Price(int points, bool below)
        {
            var offset = points * unit;
            // Example for a buy with ask 1.10010, bid 1.10000, point 0.00001, stopsLevel 20: a
            // 10-point SL asks for 1.10000, which is pushed out to 1.09980.
            var target = below
                ? Math.Min(entry - offset, exit - minimum)
                : Math.Max(entry + offset, exit + minimum);
            if (target <= 0 || target > MaximumPrice)
            {
                return null; // overflow here would kill the run after the order already submitted
            }
            // Flooring a level below entry and ceiling one above moves it away from the market, so
            // rounding to the step never brings it back inside the minimum distance.
            var adjusted = (below ? Math.Floor(target / step) : Math.Ceiling(target / step)) * step;
            var rounded = Round((double)adjusted, digits);
            // Rounding to digits can turn a tiny positive level into zero, and that is dropped as
            // no price.
            return rounded > 0 ? rounded : null;
        }
        var sl = slPoints > 0 ? Price(slPoints, isBuy) : null;
        var tp = tpPoints > 0 ? Price(tpPoints, !isBuy) : null;
        return (sl, tp);
    }

    public static (double? Sl, double? Tp) ForPendingOrder(
        bool isBuy,
        double orderPrice,
        int slPoints, int tpPoints,
        double point, int digits, int stopsLevel)
    {
        if (point <= 0 || orderPrice <= 0)
        {
            return (null, null);
        }
        // Pending levels are measured from the order price, so a distance shorter than stopsLevel
        // is widened to stopsLevel points.
        var minPts = Math.Max(stopsLevel, 0);
        double? sl = null, tp = null;
        if (slPoints > 0)
        {
            var offset = Math.Max(slPoints, minPts) * point;
            sl = Round(isBuy ? orderPrice - offset : orderPrice + offset, digits);
        }
        if (tpPoints > 0)
        {
            var offset = Math.Max(tpPoints, minPts) * point;
            tp = Round(isBuy ? orderPrice + offset : orderPrice - offset, digits);
        }
        return (sl, tp);
    }

    public static double? ForTrailingStop(bool isBuy, double priceOpen, int newSlPoints, double point, int digits)
    {
        if (point <= 0 || priceOpen <= 0 || newSlPoints <= 0)
        {
            return null;
        }
        var offset = newSlPoints * point;
        return Round(isBuy ? priceOpen - offset : priceOpen + offset, digits);
    }

    /// <summary>No SL supplied by the model → derive one from ATR and points. A
    /// stop loss is never optional in this system.</summary>
    public static int EnsureStopLossPoints(int slPoints, double atr, double point, double atrMultiplier = 1.5, int fallbackPoints = 300)
    {
        if (slPoints > 0)
        {
            return slPoints;
        }
        if (atr > 0 && point > 0)
        {
            // Example: an ATR of 0.0020 with multiplier 1.5 and point 0.00001 gives 300 points; a
            // result that rounds to zero falls through to fallbackPoints.
            var fromAtr = (int)Math.Round(atr * atrMultiplier / point);
            if (fromAtr > 0)
            {
                return fromAtr;
            }
        }
        return fallbackPoints;
    }

    // Broker price increments are not uniform: cash metals and many alternative
    // feeds quote three decimals while the core major-forex cluster uses five.
    // Never clamp to five decimals or a valid 4742.078 rewrites as 4742.07800.
    private static double Round(double value, int digits) => Math.Round(value, Math.Clamp(digits, 0, 8), MidpointRounding.AwayFromZero);
}
