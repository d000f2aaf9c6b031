/*
 * Holds the MT5 history trades with their recorded gaps and earliest time; a batch is complete
 * only when there are zero gaps, and it can also carry statistics, a local balance history or a
 * statistics error.
 */
namespace AiTrader.Services.Mcp;

using AiTrader.Protocol;

public sealed record Mt5HistoryBatch(
    IReadOnlyList<Mt5HistoryTrade> Trades,
    IReadOnlyList<string> Gaps,
    DateTime? Earliest)
{
    public bool IsComplete => this.Gaps.Count == 0;
    public Mt5StatisticsBatch? Statistics { get; init; }
    public Mt5BalanceHistory? LocalBalanceHistory { get; init; }
    public string? StatisticsError { get; init; }
}
