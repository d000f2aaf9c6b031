/*
 * Account-level risk limits with defaults: 20 trades a day, 3 open positions, profit and loss caps
 * off, breakeven and trailing on, and a Friday close at 22:00 that starts off.
 */
namespace AiTrader.Models;

/// <summary>风控设置（账户级）：每日次数与盈亏上限、保本与追踪、周五收盘平仓。</summary>
public sealed class RiskControlOptions
{
    public int DailyMaxTrades { get; set; } = 20;
    public int MaxOpenPositions { get; set; } = 3;
    public bool DailyProfitTargetEnabled { get; set; }
    public double DailyProfitTargetUsd { get; set; } = 50;
    public bool DailyMaxLossEnabled { get; set; }
    public double DailyMaxLossUsd { get; set; } = 100;
    public bool BreakevenEnabled { get; set; } = true;
    public bool TrailingEnabled { get; set; } = true;
    /// <summary>
    /// Breakeven and trailing thresholds are whole percentages, 65 and 50 by default.
    /// </summary>
    public int BreakevenTriggerPercent { get; set; } = 65;
    public int TrailingStartPercent { get; set; } = 50;
    public int TrailingDistancePercent { get; set; } = 50;
    public bool FridayCloseEnabled { get; set; }
    public int FridayCloseHour { get; set; } = 22;
    public int FridayCloseMinute { get; set; }
    public bool FreezeAfterFridayClose { get; set; } = true;
}
