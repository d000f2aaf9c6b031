using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>Rules calendar follow applies to server analyses and to open positions.</summary>
internal static class CalendarFollowSimulation
{
    /// <summary>
    /// Adopts the analysis as the run's baseline and starts the run; a run whose analysis lacks
    /// the symbol, id or time stays stopped.
    /// </summary>
    internal static CalendarFollowPaperRun Baseline(CalendarFollowPaperRun run, MarketAnalysisLatestDto analysis) =>
        IsForSymbol(run, analysis) && analysis.AnalysisRunId is { } id && analysis.AnalysisAtUtc is { } at
            ? run with { Running = true, LastAnalysisId = id, LastAnalysisAt = at }
            : run with { Running = false };

    internal static bool IsForSymbol(CalendarFollowPaperRun run, MarketAnalysisLatestDto analysis) =>
        string.Equals(analysis.Symbol, run.Symbol, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(analysis.RequestedSymbol, run.Symbol, StringComparison.OrdinalIgnoreCase);

    /// <summary>Another analysis id, published after the baseline.</summary>
    internal static bool IsNew(CalendarFollowPaperRun run, MarketAnalysisLatestDto analysis, DateTime analyzedAt) =>
        analysis.AnalysisRunId is { } id && id != run.LastAnalysisId && analyzedAt > run.LastAnalysisAt;

    /// <summary>
    /// True to buy, false to sell: every timeframe of the strategy must be present, point the same
    /// way (BUY or SELL) and reach the strategy's confidence. Anything else gives null.
    /// </summary>
    internal static bool? Direction(CalendarFollowPaperRules rules, MarketAnalysisLatestDto analysis)
    {
        if (analysis.Timeframes is not { } frames || rules.Timeframes.Length == 0) return null;
        bool? direction = null;
        foreach (var timeframe in rules.Timeframes)
        {
            if (!frames.TryGetValue(timeframe, out var result) || result.Confidence < rules.Confidence)
                return null;
            bool? side = result.Direction switch
            {
                MarketDirection.BUY => true,
                MarketDirection.SELL => false,
                _ => null
            };
            if (side is null || direction is not null && direction != side) return null;
            direction = side;
        }
        return direction;
    }

    /// <summary>A lot size MT5 accepts: within min..max and a whole number of steps.</summary>
    internal static bool ValidVolume(decimal volume, double minimum, double maximum, double step)
    {
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) || !double.IsFinite(step) ||
            minimum <= 0 || step <= 0 || maximum < minimum || maximum > 1e15)
            return false;
        return volume >= (decimal)minimum && volume <= (decimal)maximum && volume % (decimal)step == 0;
    }

    /// <summary>The best price since opening is the trigger distance or more beyond the open price.</summary>
    internal static bool HasReachedTrailingTrigger(CalendarFollowPaperPosition position, decimal point) =>
        position.TrailingTriggerPoints > 0 && point > 0 &&
        (position.Buy ? position.Extreme - position.OpenPrice : position.OpenPrice - position.Extreme)
            >= position.TrailingTriggerPoints * point;

    /// <summary>
    /// Moves the best price to <paramref name="price"/> when it is better. Once the trigger is
    /// reached the stop follows that best price at the trigger distance, so it reaches the open
    /// price first; it is kept the minimum stop distance from the price, rounded to the tick away
    /// from the price and only ever tightened. The target is left as it is.
    /// </summary>
    internal static CalendarFollowPaperPosition UpdateTrailingProtection(
        CalendarFollowPaperPosition position, CalendarFollowPaperQuote quote, decimal price)
    {
        var extreme = position.Buy
            ? Math.Max(position.Extreme, price)
            : position.Extreme > 0 ? Math.Min(position.Extreme, price) : price;
        var next = position with { Extreme = extreme };
        if (price <= 0 || !HasReachedTrailingTrigger(next, quote.Point)) return next;
        var distance = position.TrailingTriggerPoints * quote.Point;
        var raw = position.Buy
            ? Math.Min(extreme - distance, price - quote.MinimumStopDistance)
            : Math.Max(extreme + distance, price + quote.MinimumStopDistance);
        var tick = quote.TickSize > 0 ? quote.TickSize : quote.Point;
        var stop = (position.Buy ? Math.Floor(raw / tick) : Math.Ceiling(raw / tick)) * tick;
        var tighter = position.Buy ? stop > position.Stop : position.Stop <= 0 || stop < position.Stop;
        return stop > 0 && tighter ? next with { Stop = stop } : next;
    }
}
