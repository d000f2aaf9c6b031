/*
 * Gates new entries, forces closes and proposes stop-loss raises for the trading loop. It reads
 * the RiskControl settings, today's realized profit from the repository and the poller's last
 * position snapshot. OnTradeSent, EvaluateBeforeOpen and EvaluateForceClose first call
 * RolloverDayIfNeeded, so the trade counter and the per-ticket stop memory reset on the first such
 * call of a new local day. The caller reports sends through OnTradeSent, calls MarkFridayFrozen
 * after the Friday close round, and calls ForgetTicket when a position disappears.
 */
using AiTrader.Models;
using AiTrader.Services.Data;

namespace AiTrader.Services;

/// <summary>
/// 风险控制引擎 (剥头皮模式利润保护)。
/// 状态保留在内存中 (进程重启后从零开始)。
/// 三个能力:
///   1) 开仓前评估 (EvaluateBeforeOpen): 周五停开 / 每日交易上限 / 最大持仓笔数 /
///      今日已实现盈亏达标或达损即停。
///   2) 开仓后止损上调 (BuildSlAdjustment): 保本 / 移动止损。
///   3) 强制兜底平仓 (EvaluateForceClose): 周五到点 / 今日盈利达标或达损即停时主动平仓。
/// 强制平仓的「今日盈亏」口径 = 今日已实现盈亏 + 该持仓浮动盈亏。
/// </summary>
public sealed class RiskGuard
{
    private readonly AppSettings _settings;
    private readonly AnalysisLogRepository _repo;
    private readonly StatusPoller _poller;

    /// <summary>
    /// Counts BUY/SELL commands reported through OnTradeSent since the last rollover.
    /// EvaluateBeforeOpen compares it against DailyMaxTrades.
    /// </summary>
    private int _todayTradeCount;
    /// <summary>周五强制平仓已执行完成 -> 本周末冻结一切新开仓。</summary>
    private bool _fridayFrozen;
    private DateTime _fridayFrozenSetAt = DateTime.MinValue;
    /// <summary>
    /// Local date of the last rollover. The first checked call on a later date resets the counter
    /// and the stop memory.
    /// </summary>
    private DateTime _today = DateTime.Today;

    /// <summary>每张票最近一次已发出的止损点数 (同一票不在同一幅度上重复改)。</summary>
    private readonly Dictionary<long, int> _lastSentSlByTicket = new();

    public RiskGuard(AppSettings settings, AnalysisLogRepository repo, StatusPoller poller)
    {
        _settings = settings;
        _repo = repo;
        _poller = poller;
    }

    /// <summary>成功发出一条动作交易命令 (CheckThenSend 返回 true) 后计数, 跨午夜自动接续。</summary>
    public void OnTradeSent(TradeCommand cmd)
    {
        RolloverDayIfNeeded();
        // ToUpperInvariant makes "buy" count. A null Action stays null and, like CLOSE or MODIFY,
        // is not counted.
        var action = cmd.Action?.ToUpperInvariant();
        if (action == "BUY" || action == "SELL") _todayTradeCount++;
    }

    /// <summary>
    /// 开新仓前评估。false = 应跳过开仓 (原因通过 skipReason 返回)。
    /// </summary>
    public bool EvaluateBeforeOpen(out string? skipReason)
    {
        RolloverDayIfNeeded();
        var rc = _settings.RiskControl;

        // The freeze blocks only when FreezeAfterFridayClose is on. Otherwise a frozen Friday
        // falls through to the time check below.
        if (_fridayFrozen && rc.FreezeAfterFridayClose)
        {
            skipReason = "周末冻结：周五已平仓后禁止开新仓";
            return false;
        }
        if (rc.FridayCloseEnabled && IsFridayPastCloseTime())
        {
            skipReason = "周五交易时段已结束";
            return false;
        }
        // Math.Max(1, ...) turns a limit of 0 or less into 1, so DailyMaxTrades 0 still allows one
        // trade per day.
        if (_todayTradeCount >= Math.Max(1, rc.DailyMaxTrades))
        {
            skipReason = $"今日交易次数已达上限 {rc.DailyMaxTrades}";
            return false;
        }
        // A missing snapshot or position list counts as zero open positions, which lets the open
        // proceed.
        var positionCount = _poller.LastSnapshot?.Positions?.Count ?? 0;
        if (positionCount >= Math.Max(1, rc.MaxOpenPositions))
        {
            skipReason = $"当前持仓 {positionCount} 已达最大持仓笔数 {rc.MaxOpenPositions}";
            return false;
        }
        var pnlToday = _repo.SumRealizedProfitToday();
        if (rc.DailyProfitTargetEnabled && pnlToday >= rc.DailyProfitTargetUsd)
        {
            skipReason = $"今日盈利目标 {rc.DailyProfitTargetUsd:F2} USD 已达成";
            return false;
        }
        // Taking -Abs makes the sign of the setting irrelevant: 50 and -50 both stop once the
        // realized total is -50 or lower.
        if (rc.DailyMaxLossEnabled && pnlToday <= -Math.Abs(rc.DailyMaxLossUsd))
        {
            skipReason = $"今日亏损达上限 {rc.DailyMaxLossUsd:F2} USD";
            return false;
        }

        skipReason = null;
        return true;
    }

    /// <summary>
    /// 为单张持仓评估强制平仓。返回 true 时 reason 指明原因 (Friday/DailyTarget/DailyLoss),
    /// 调用方据此构造 action=CLOSE 的 TradeCommand 发出。
    /// </summary>
    public bool EvaluateForceClose(PositionInfo pos, double currentPrice, out CloseReason? reason)
    {
        RolloverDayIfNeeded();
        var rc = _settings.RiskControl;

        // 周五强制平仓: 只触发一次 (冻结开仓后不再兜底平仓)
        if (rc.FridayCloseEnabled && !_fridayFrozen && IsFridayPastCloseTime())
        {
            // This result is returned for every position evaluated until MarkFridayFrozen sets the
            // flag. The caller must therefore mark the freeze after the close round, or each later
            // call forces a close again.
            reason = CloseReason.Friday;
            return true;
        }

        // 今日 (已实现 + 浮动) 盈亏达标或达损 -> 主动平仓锁定利润/截断亏损
        var pnlToday = _repo.SumRealizedProfitToday() + pos.Profit;
        if (rc.DailyProfitTargetEnabled && pnlToday >= rc.DailyProfitTargetUsd)
        {
            reason = CloseReason.DailyTarget;
            return true;
        }
        if (rc.DailyMaxLossEnabled && pnlToday <= -Math.Abs(rc.DailyMaxLossUsd))
        {
            reason = CloseReason.DailyLoss;
            return true;
        }

        reason = null;
        return false;
    }

    /// <summary>标记本轮强制平仓已执行 -> 自此之后一切新开仓拒绝 (周五 + 冻结总开关开启)。</summary>
    public void MarkFridayFrozen()
    {
        // Only a rollover landing on Monday to Thursday clears this flag.
        _fridayFrozen = true;
        _fridayFrozenSetAt = DateTime.Now;
    }

    /// <summary>
    /// 为持仓计算止损上调。返回 true 时 newSlPoints 为新止损相对开仓价的点数 (盈利方向为正)。
    /// 无需改: 保本/移动都未开启、开仓价/手数无效、无浮盈、或新止损不高于现有止损/上次已发出的止损。
    /// 调用方据此构造 action=MODIFY 的 TradeCommand 发出。
    /// </summary>
    public bool BuildSlAdjustment(PositionInfo pos, double currentPrice, out int? newSlPoints)
    {
        newSlPoints = null;
        var rc = _settings.RiskControl;
        if (!rc.BreakevenEnabled && !rc.TrailingEnabled)
            return false;

        if (pos.PriceOpen <= 0 || pos.Volume <= 0)
            return false;

        var isBuy = string.Equals(pos.Type, "BUY", StringComparison.OrdinalIgnoreCase);

        var point = InferPointSize(pos);
        if (point <= 0)
            return false;

        // 利润百分比 = 当前浮盈 / 开仓价到止盈价的距离
        var tpDistance = pos.Tp > 0 ? Math.Abs(pos.Tp - pos.PriceOpen) : 0.0;
        // Profit here is a price distance, not money: a buy opened at 2000.00 with the price at
        // 2010.00 gives 10.00.
        var profit = isBuy ? currentPrice - pos.PriceOpen : pos.PriceOpen - currentPrice;
        if (profit <= 0)
            return false;

        // With no take-profit (Tp 0 gives distance 0) or Tp equal to the
        // open price, the percent is 0, so only a 0% trigger can fire.
        var profitPercent = tpDistance > 0 ? profit / tpDistance : 0.0;

        // 候选新止损 (取档位最优)
        int? candidateSlPoints = null;

        // ① 保本: 盈利达到 BreakevenTriggerPercent 时, 止损上调到开仓价。
        if (rc.BreakevenEnabled && profitPercent >= Math.Max(0, rc.BreakevenTriggerPercent) / 100.0)
        {
            // Zero points puts the stop exactly at the open price.
            candidateSlPoints = 0;
        }

        // ② 移动: 盈利达到 TrailingStartPercent 时, 止损跟随现价移动, 回吐浮盈的 TrailingDistancePercent。
        if (rc.TrailingEnabled && profitPercent >= Math.Max(0, rc.TrailingStartPercent) / 100.0)
        {
            // Example: a buy opened at 2000 with the price at 2010 has a profit of 10.
            // TrailingDistancePercent 30 gives a trailPrice of 2007, which is 700 points. With Tp
            // at 2020, profitPercent is 0.5, so any start of 50 or less fires.
            var trailPrice = isBuy
                ? currentPrice - profit * Math.Max(0, rc.TrailingDistancePercent) / 100.0
                : currentPrice + profit * Math.Max(0, rc.TrailingDistancePercent) / 100.0;
            // 相对开仓价偏移取整点数
            var trailPoints = (int)Math.Round((isBuy ? trailPrice - pos.PriceOpen : pos.PriceOpen - trailPrice) / point);
            // The larger point offset wins between breakeven and trailing. A trail below the open
            // price has negative points and loses to breakeven's 0 when both fire.
            if (!candidateSlPoints.HasValue || trailPoints > candidateSlPoints.Value)
                candidateSlPoints = trailPoints;
        }

        if (!candidateSlPoints.HasValue) return false;

        // pos.Sl == 0 视为现有止损不存在 = "负无穷偏移", 候选总能命中上调。
        var oldSlPoints = pos.Sl > 0
            ? (int)Math.Round((isBuy ? pos.Sl - pos.PriceOpen : pos.PriceOpen - pos.Sl) / point)
            : int.MinValue;
        // With an existing stop at 2005 (500 points), a candidate of 700 passes. An equal or lower
        // candidate is dropped, so the stop never moves back.
        if (candidateSlPoints.Value <= oldSlPoints) return false; // 不往下收

        // 同一票已发出过不低于此幅度的止损则不再重复改
        if (_lastSentSlByTicket.TryGetValue(pos.Ticket, out var lastSent) && lastSent >= candidateSlPoints.Value)
            return false;
        // This is recorded here, before the caller sends anything. An equal or lower level for
        // this ticket is not proposed again until ForgetTicket or a day rollover.
        _lastSentSlByTicket[pos.Ticket] = candidateSlPoints.Value;

        newSlPoints = candidateSlPoints.Value;
        return true;
    }

    /// <summary>票关闭时释放内存 (由调用方在持仓消失时触发)。</summary>
    public void ForgetTicket(long ticket)
    {
        _lastSentSlByTicket.Remove(ticket);
    }

    /// <summary>
    /// Every position uses a point of 0.01, so the point counts above are price offsets times 100.
    /// </summary>
    private static double InferPointSize(PositionInfo pos) => 0.01;

    private bool IsFridayPastCloseTime()
    {
        var rc = _settings.RiskControl;
        var now = DateTime.Now;
        if (now.DayOfWeek != DayOfWeek.Friday) return false;
        // Hour and minute are clamped, so a configured hour of 25 acts as 23. The cutoff uses the
        // machine's local clock.
        var cutoff = new DateTime(now.Year, now.Month, now.Day,
            Math.Clamp(rc.FridayCloseHour, 0, 23), Math.Clamp(rc.FridayCloseMinute, 0, 59), 0);
        return now >= cutoff;
    }

    private void RolloverDayIfNeeded()
    {
        var today = DateTime.Today;
        if (today == _today) return;
        _today = today;
        _todayTradeCount = 0;
        _lastSentSlByTicket.Clear();
        if (today.DayOfWeek != DayOfWeek.Friday
            && today.DayOfWeek != DayOfWeek.Saturday
            && today.DayOfWeek != DayOfWeek.Sunday)
        {
            // Rollovers that land on Friday, Saturday or Sunday keep the freeze. It lasts through
            // the weekend and clears on the first rollover that lands on Monday to Thursday.
            _fridayFrozen = false; // 新一周 (周一) 解冻
        }
    }
}
