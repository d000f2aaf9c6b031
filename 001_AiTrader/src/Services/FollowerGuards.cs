/*
 * Screens one copied open order against local conditions in a fixed order: equity floor, then
 * volume cap, then price deviation. An equity shortfall, or a deviation with the skip action,
 * rejects with zero volume. A deviation with the confirm action asks for confirmation but still
 * carries the capped volume. Otherwise the order is allowed and tagged VolumeCapped if the cap
 * applied. Deviation is the absolute price distance in symbol points.
 */
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>护栏的入参：被复刻信号 + 本地当前状态。</summary>
public sealed record GuardInput(
    string LocalSymbol,
    string Side,
    double LeaderOpenPrice,
    double CurrentPrice,
    double Volume,
    double LocalEquity,
    int MaxDeviationPoints,
    BrokerSymbol? Symbol);

/// <summary>护栏配置（来自带单配置 + 引擎全局设置）。</summary>
public sealed record GuardConfig(
    int DeviationAction,
    double MaxVolumePerTrade,
    double MinEquity);

/// <summary>护栏结果。</summary>
public sealed record GuardResult(
    GuardVerdict Verdict,
    GuardReason Reason,
    double Volume,
    double DeviationPoints,
    string Detail);

/// <summary>护栏：防止跟随单因行情差异而触发交易所拒单，保证入场受控。</summary>
public static class FollowerGuards
{
    /// <summary>偏离处置：0 = 需手动确认；1 = 直接跳过。</summary>
    public const int ActionConfirm = 0;
    public const int ActionSkip = 1;

    /// <summary>计算偏离点数。点值或任一价格不大于 0 时返回 0。</summary>
    public static double DeviationPoints(string side, double leaderPrice, double currentPrice, double point)
    {
        // Returning 0 means a missing symbol (point 0) or an unknown price never produces a
        // deviation verdict.
        if (point <= 0 || leaderPrice <= 0 || currentPrice <= 0) return 0;
        double diff = Math.Abs(currentPrice - leaderPrice);
        return diff / point;
    }

    /// <summary>按配置评估一次开仓（开仓场景）。</summary>
    public static GuardResult Evaluate(GuardInput input, GuardConfig config)
    {
        // 1) 权益下限：低于阈值暂停该账户新开仓。
        if (config.MinEquity > 0 && input.LocalEquity < config.MinEquity)
        {
            return new GuardResult(GuardVerdict.Reject, GuardReason.BelowMinEquity, 0, 0,
                $"账户净值 {input.LocalEquity:F2} 低于下限 {config.MinEquity:F2}，暂停新开仓");
        }

        // 2) 单笔手数上限：取配置上限与品种最大手数中的较小者。
        double rawVolume = input.Volume;
        GuardReason extra = GuardReason.None;
        string extraDetail = "";
        // Starting at MaxValue means that when neither the config nor the symbol sets a limit, no
        // volume is capped.
        double capCandidate = double.MaxValue;
        if (config.MaxVolumePerTrade > 0) capCandidate = config.MaxVolumePerTrade;
        if (input.Symbol != null && input.Symbol.VolumeMax > 0)
            capCandidate = Math.Min(capCandidate, input.Symbol.VolumeMax);
        if (rawVolume > capCandidate)
        {
            double step = input.Symbol != null && input.Symbol.VolumeStep > 0 ? input.Symbol.VolumeStep : 0.01;
            // Rounds the cap down to a whole step. For example, cap 0.55 with step 0.1 gives 5.5
            // plus the epsilon, floored to 5, so 0.5. The epsilon keeps 0.3/0.1 = 2.999… from
            // flooring to 2, and Round strips floating-point residue.
            double capped = Math.Floor(capCandidate / step + 1e-9) * step;
            capped = Math.Round(capped, 8);
            rawVolume = capped;
            extra = GuardReason.VolumeCapped;
            extraDetail = $"手数 {input.Volume:F2} 超过上限，已截断为 {rawVolume:F2}";
        }

        // 3) 价格偏离检查：上限为 0 时不检查。
        double deviation = 0;
        if (input.MaxDeviationPoints > 0)
        {
            deviation = DeviationPoints(input.Side, input.LeaderOpenPrice, input.CurrentPrice, input.Symbol?.Point ?? 0);
            if (deviation > input.MaxDeviationPoints)
            {
                string detail = $"本地现价 {input.CurrentPrice:F5} 与带单开仓价 {input.LeaderOpenPrice:F5} 偏离 {deviation:F0} 点" +
                                $"（{input.LocalSymbol} 上限 {input.MaxDeviationPoints}）";
                // Any DeviationAction other than ActionSkip falls through to RequireConfirm.
                if (config.DeviationAction == ActionSkip)
                    return new GuardResult(GuardVerdict.Reject, GuardReason.Deviation, 0, deviation, detail + "，按设置跳过该仓位");
                // 需手动确认
                return new GuardResult(GuardVerdict.RequireConfirm, GuardReason.Deviation, rawVolume, deviation, detail);
            }
        }

        // Reason is None and the detail is empty unless capping happened; deviation stays 0 when
        // the check is disabled.
        return new GuardResult(GuardVerdict.Allow, extra, rawVolume, deviation, extraDetail);
    }
}
