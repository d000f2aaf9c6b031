namespace AiTrader.Services;

/// <summary>Session state of the analysed symbol as the MT5 market probe reports it.</summary>
public enum AnalysisMarketState
{
    Unknown,
    Open,
    Closed
}
