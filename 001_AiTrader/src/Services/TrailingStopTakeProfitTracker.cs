using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// Trailing stop and take profit for AI "TRAILING" orders and for positions the user enabled.
/// The opening offset is the stop-loss distance a position opened with. Once the price has moved
/// the trigger distance in the position's favour, the stop follows the price at that offset (never
/// closer than the stops level) and the target is kept at least that offset beyond the price. Both
/// only ever move in the profit direction. State is per ticket and kept in memory.
/// </summary>
public sealed class TrailingStopTakeProfitTracker
{
    /// <summary>Comment prefix of AI orders opened with trailing (AnalysisScheduler).</summary>
    private const string TrailingComment = "AI Order TRAILING";

    private readonly Dictionary<long, State> _states = new();

    private sealed class State(double offset)
    {
        public double Offset { get; } = offset;
        public bool Triggered { get; set; }
        public double AppliedSl { get; set; }
        public double AppliedTp { get; set; }
    }

    /// <summary>
    /// An AI order opened with trailing, unless it carries the strategy's magic number: such a
    /// position belongs to the strategy, which manages its own exits.
    /// </summary>
    public static bool IsEligible(PositionInfo position, long? strategyMagic) =>
        position.Comment.StartsWith(TrailingComment, StringComparison.Ordinal) &&
        position.Magic != strategyMagic;

    /// <summary>Stop-loss distance from the open price; null without a stop on the loss side.</summary>
    public static double? GetOpeningOffset(PositionInfo position)
    {
        if (IsBuy(position) is not { } buy || position.PriceOpen <= 0 || position.Sl <= 0) return null;
        var offset = buy ? position.PriceOpen - position.Sl : position.Sl - position.PriceOpen;
        return double.IsFinite(offset) && offset > 0 ? offset : null;
    }

    /// <summary>
    /// Offers a new stop and target for the position. A position seen here for the first time only
    /// has its opening offset recorded, and trails from the next call on, unless overrideFresh (an
    /// explicitly enabled position) lets it trail at once.
    /// </summary>
    public bool TryGetCandidate(PositionInfo position, double bid, double ask, TrailingSymbolInfo symbol,
        int triggerPoints, out TrailingCandidate candidate, bool overrideFresh = false)
    {
        candidate = default;
        if (position.Ticket <= 0 || IsBuy(position) is not { } buy || symbol.Point <= 0 ||
            !double.IsFinite(bid) || !double.IsFinite(ask) || bid <= 0 || ask < bid)
            return false;
        if (!_states.TryGetValue(position.Ticket, out var state))
        {
            if (GetOpeningOffset(position) is not { } offset) return false;
            _states[position.Ticket] = state = new State(offset);
            if (!overrideFresh) return false;
        }
        var price = buy ? bid : ask;
        var profitPoints = (buy ? price - position.PriceOpen : position.PriceOpen - price) / symbol.Point;
        if (!state.Triggered)
        {
            if (profitPoints < triggerPoints) return false;
            state.Triggered = true;
        }
        // The stop is rounded away from the price, so rounding never brings it inside the distance.
        var distance = Math.Max(state.Offset, Math.Max(0, symbol.StopsLevel) * symbol.Point);
        var sl = Math.Round((buy
            ? Math.Floor((price - distance) / symbol.Point + 1e-9)
            : Math.Ceiling((price + distance) / symbol.Point - 1e-9)) * symbol.Point, Math.Clamp(symbol.Digits, 0, 10));
        // The better of the broker's stop and the last one applied, since the snapshot may lag.
        var currentSl = buy ? Math.Max(position.Sl, state.AppliedSl)
            : new[] { position.Sl, state.AppliedSl }.Where(v => v > 0).DefaultIfEmpty(0).Min();
        var half = symbol.Point / 2;
        if (sl <= 0 || (buy ? sl <= currentSl + half : currentSl > 0 && sl >= currentSl - half))
            return false;
        var tp = state.AppliedTp > 0 ? state.AppliedTp : position.Tp;
        if (tp > 0)
        {
            var reach = Math.Round(buy ? price + state.Offset : price - state.Offset, Math.Clamp(symbol.Digits, 0, 10));
            tp = buy ? Math.Max(tp, reach) : Math.Min(tp, reach);
        }
        candidate = new TrailingCandidate(position.Ticket, sl, tp);
        return true;
    }

    /// <summary>True once the position has reached the trigger distance.</summary>
    public bool IsTriggered(long ticket) => _states.TryGetValue(ticket, out var state) && state.Triggered;

    /// <summary>Records a stop and target that were written, so they are not offered again.</summary>
    public void MarkApplied(long ticket, double sl, double tp)
    {
        if (!_states.TryGetValue(ticket, out var state)) return;
        state.AppliedSl = sl;
        state.AppliedTp = tp;
    }

    /// <summary>Forgets tickets that are no longer open.</summary>
    public void RemoveMissing(IEnumerable<long> openTickets)
    {
        var open = openTickets.ToHashSet();
        foreach (var ticket in _states.Keys.Where(t => !open.Contains(t)).ToArray())
            _states.Remove(ticket);
    }

    public void Clear() => _states.Clear();

    private static bool? IsBuy(PositionInfo position) =>
        position.Type.Equals("buy", StringComparison.OrdinalIgnoreCase) ? true
        : position.Type.Equals("sell", StringComparison.OrdinalIgnoreCase) ? false
        : null;
}
