namespace AiTrader.Services;

internal sealed record CalendarFollowPaperRules(
    long StrategyId,
    int Version,
    string[] Timeframes,
    int Confidence,
    int TakeProfitPoints,
    bool TrailingEnabled,
    int TrailingTriggerPoints,
    decimal Volume,
    decimal SingleLoss,
    decimal TotalLoss,
    int MaxPositions,
    int? SingleLossPoints = null,
    int? TotalLossPoints = null,
    bool TrailingPartialCloseEnabled = false)
{
    /// <summary>
    /// Protection fields are zero or false in the constructor call and then set by WithProtection,
    /// so both paths read them from settings the same way. SingleLoss and TotalLoss stay 0m here;
    /// only the point-based limits come from settings.
    /// </summary>
    internal static CalendarFollowPaperRules FromStrategy(
        Protocol.CalendarFollowStrategyOption strategy,
        Data.CalendarFollowSavedSettings settings)
        => new(strategy.Id, strategy.Version, strategy.Timeframes, strategy.MinConfidence, 0, false, 0,
            settings.Volume, 0m, 0m, settings.MaxPositions, settings.SingleLossPoints, settings.TotalLossPoints).WithProtection(settings);

    /// <summary>
    /// Replaces only SingleLossPoints and the take-profit and trailing fields; TotalLossPoints,
    /// Volume and MaxPositions keep their current values.
    /// </summary>
    internal CalendarFollowPaperRules WithProtection(Data.CalendarFollowSavedSettings settings)
        => this with
        {
            SingleLossPoints = settings.SingleLossPoints,
            TakeProfitPoints = settings.TakeProfitPoints,
            TrailingEnabled = settings.TrailingEnabled,
            TrailingTriggerPoints = settings.TrailingTriggerPoints,
            TrailingPartialCloseEnabled = settings.TrailingPartialCloseEnabled
        };
}

/// <summary>
/// Extreme holds the best price reached since opening, and TrailingApplied starts false.
/// </summary>
internal sealed record CalendarFollowPaperPosition(
    long Ticket,
    bool Buy,
    decimal Volume,
    decimal OpenPrice,
    decimal Stop,
    decimal Target,
    decimal Extreme,
    decimal TickSize,
    decimal TickValue,
    int TrailingTriggerPoints,
    bool TrailingApplied = false,
    decimal NetProfit = 0m,
    decimal ProfitPoints = 0m);
