namespace AiTrader.Models;

/// <summary>
/// One trade instruction (BUY / SELL / CLOSE / MODIFY / HOLD) handed to TradeFlagWriter. The legacy
/// EA reads it from trade.flag with PascalCase keys, so the names here are the wire names.
/// </summary>
public sealed class TradeCommand
{
    public string Action { get; set; } = "";
    public string Symbol { get; set; } = "";
    public double Volume { get; set; }
    /// <summary>Absolute prices; when set they win over the point distances.</summary>
    public double? Sl { get; set; }
    public double? Tp { get; set; }
    public int SlPoints { get; set; }
    public int TpPoints { get; set; }
    /// <summary>New stop distance from the open price in points (profit side positive).</summary>
    public int? NewSlPoints { get; set; }
    public long? Ticket { get; set; }
    public long? MagicNumber { get; set; }
    public int Confidence { get; set; }
    /// <summary>AI-1, AI-3, COPY, STRATEGY, MANUAL, RISK, TRAILING ...</summary>
    public string Source { get; set; } = "";
    public string Comment { get; set; } = "";
    /// <summary>Position ticket MT5 reported for the opened order.</summary>
    public long? BrokerPositionTicket { get; set; }
}

public enum TradeDecision
{
    Hold,
    Buy,
    Sell
}

/// <summary>Which AI directions may open a trade.</summary>
public enum TradeDirection
{
    Both,
    BuyOnly,
    SellOnly
}

/// <summary>
/// Accepted: MT5 took the order. Rejected: it surely was not executed. Unknown: it may have been
/// executed, so it must not be resent.
/// </summary>
public enum TradeWriteOutcome
{
    Accepted,
    Rejected,
    Unknown
}

/// <summary>Why RiskGuard force-closes a position.</summary>
public enum CloseReason
{
    Friday,
    DailyTarget,
    DailyLoss
}

/// <summary>A position seen for the first time after an order (TradeFillDetector).</summary>
public sealed record TradeFill(
    long Ticket,
    string Symbol,
    string Action,
    double Volume,
    double OpenPrice,
    double SlPrice,
    double TpPrice,
    int Confidence,
    DateTime FilledAt,
    string Comment,
    long Magic);

/// <summary>One line of the EA's trade-failure file.</summary>
public sealed class TradeFailure
{
    public string? Time { get; set; }
    public string? Action { get; set; }
    public int Retcode { get; set; }
    public string? Reason { get; set; }
}
