/*
 * Decides whether analysis may run for the current market state and which notice to show about the
 * quote it uses.
 */
namespace AiTrader.Services;

public readonly record struct Mt5AnalysisMarketStatus(
    AnalysisMarketState State,
    DateTimeOffset SessionEndsAt,
    AiTrader.Protocol.MarketQuoteDto? Quote = null)
{
    /// <summary>
    /// An open market allows analysis only before SessionEndsAt; any state other than Open or
    /// Closed never allows it.
    /// </summary>
    public bool CanAnalyze(DateTimeOffset now, bool allowClosed) => State switch
    {
        AnalysisMarketState.Open => now < SessionEndsAt,
        AnalysisMarketState.Closed => allowClosed,
        _ => false,
    };

    public string? UseLastQuoteNotice => State switch
    {
        AnalysisMarketState.Open => null,
        AnalysisMarketState.Closed => "当前休市，使用收市前行情",
        _ => "市场状态尚未确认",
    };
}
