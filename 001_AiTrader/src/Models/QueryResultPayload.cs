namespace AiTrader.Models;

/// <summary>Close state of the asked tickets, from MT5 history.</summary>
public sealed class QueryResultPayload
{
    public long Account { get; set; }
    public List<QueryTicketResult?> Results { get; set; } = new();
}

public sealed class QueryTicketResult
{
    public long Ticket { get; set; }
    /// <summary>False when history holds no single trade for the ticket.</summary>
    public bool Found { get; set; }
    /// <summary>True when the whole opened volume is closed.</summary>
    public bool Closed { get; set; }
    public string Symbol { get; set; } = "";
    /// <summary>BUY / SELL (buy / sell from QueryClosedAsync).</summary>
    public string Side { get; set; } = "";
    public double Volume { get; set; }
    public double ClosedVolume { get; set; }
    public double OpenPrice { get; set; }
    public long OpenTime { get; set; }
    public double ClosePrice { get; set; }
    public long CloseTime { get; set; }
    public double Profit { get; set; }
}
