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
        => new CalendarFollowPaperRules(strategy.Id, strategy.Version, strategy.Timeframes, strategy.MinConfidence, 0, false, 0,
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

/// <summary>
/// The state of calendar follow for one published symbol, saved as a JSON snapshot. The last
/// analysis (id and time) is the baseline: only a newer analysis can open a position.
/// </summary>
internal sealed record CalendarFollowPaperRun(
    string Symbol,
    string Mt5Symbol,
    CalendarFollowPaperRules Rules,
    bool Running,
    long LastAnalysisId,
    DateTime LastAnalysisAt,
    int LastTicket)
{
    /// <summary>Set once the total loss is reached; it stays set until a new round.</summary>
    public bool Liquidating { get; init; }
    public string? LiveMessage { get; init; }
    public decimal RealizedNet { get; init; }
    public decimal RealizedPoints { get; init; }
    public CalendarFollowLiveOrder[] Orders { get; init; } = [];
    public CalendarFollowPaperPosition[] OpenPositions { get; init; } = [];
    /// <summary>Open positions, or orders not yet reconciled.</summary>
    public bool HasExposure => OpenPositions.Length > 0 || Orders.Length > 0;
}

/// <summary>A quote of the MT5 symbol with the sizes the trailing stop is rounded to.</summary>
internal sealed record CalendarFollowPaperQuote(
    decimal Bid,
    decimal Ask,
    decimal TickSize,
    decimal Point,
    decimal TickValue,
    decimal MinimumStopDistance,
    int TradeMode);
