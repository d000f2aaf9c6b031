namespace AiTrader.Models;

/// <summary>One pending-order plan as the AI layout reply gives it (direction, entry, sl, tp, reason).</summary>
public sealed class PendingPlan
{
    /// <summary>"BUY" or "SELL".</summary>
    public string Direction { get; set; } = "";
    public double Entry { get; set; }
    public double Sl { get; set; }
    public double Tp { get; set; }
    public string Reason { get; set; } = "";
}
