/*
 * Guards a round of auto-analysis. EnsureServerOpen throws AnalysisMarketUnavailableException when
 * trading hours are unpublished, when no bar batch exists, or when MarketHours.IsClosed reports
 * the current time as closed.
 */
namespace AiTrader.Protocol;

/// <summary>行情不可用时中止本轮自动分析。</summary>
public sealed class AnalysisMarketUnavailableException(string message, Exception? inner = null) : InvalidOperationException(message, inner);

/// <summary>自动分析前的行情可用性检查。</summary>
public static class AnalysisMarketAvailability
{
    /// <summary>交易时段未发布、行情未就绪或处于休市时段时抛出异常。</summary>
    public static void EnsureServerOpen(MarketDataSnapshotDto snapshot, DateTimeOffset now)
    {
        // This runs first, so IsClosed only ever sees published hours.
        if (!snapshot.HoursPublished || snapshot.Batch is null)
            throw new AnalysisMarketUnavailableException("服务器交易时段或行情尚未就绪，跳过本轮分析");
        if (MarketHours.IsClosed(snapshot.Hours, now))
            throw new AnalysisMarketUnavailableException("当前品种处于服务器休市时段，跳过本轮分析");
    }
}
