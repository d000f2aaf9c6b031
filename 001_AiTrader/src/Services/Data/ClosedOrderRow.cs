/*
 * Holds one closed order as an immutable record, deriving its fees and swap on demand from cost
 * metadata carried in CloseReason.
 */
using AiTrader.Models.Logs;
using AiTrader.Protocol;

namespace AiTrader.Services.Data;

public sealed record ClosedOrderRow(
    DateTime ClosedAtUtc,
    long Mt5Account,
    long Ticket,
    DateTime? OpenedAtUtc,
    string Symbol,
    string Side,
    double Volume,
    double OpenPrice,
    double? ClosePrice,
    double? RealizedProfit,
    string Comment,
    string? TradeGuid = null,
    string? AnalysisGuid = null,
    string? CopyLeaderCode = null,
    bool IsBrokerWallClock = false,
    CloseRecordStatus Status = CloseRecordStatus.Closed,
    string? CloseReason = null)
{
    // Costs are decoded from CloseReason as Mt5HistoryCloseMetadata JSON; 0 when it carries none.
    public double Fees => Mt5HistoryCloseMetadata.Decode(CloseReason)?.Costs?.Fees ?? 0;
    /// <summary>
    /// Each read calls Decode on CloseReason again, so reading both Fees and Swap decodes it twice.
    /// </summary>
    public double Swap => Mt5HistoryCloseMetadata.Decode(CloseReason)?.Costs?.Swap ?? 0;
}
