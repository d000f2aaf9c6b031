namespace AiTrader.Models;

/// <summary>One Eagle-Eye step: BUY / SELL with a volume, or CLOSE with its targets.</summary>
public sealed record EagleEyeDecision(string Action, double Volume, string Reason, EagleEyeCloseTarget[] CloseTargets);

/// <summary>A position (or, with IsPending, a pending order) to close or delete.</summary>
public sealed record EagleEyeCloseTarget(long Ticket, bool IsPending);
