using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 复制交易下单仓位参数：手数模式、固定手数、倍数、最大持仓数与最低可用保证金。
///（上下限截断留给 <see cref="FollowerGuards"/>）。
/// </summary>
public sealed record FollowSizing(
    int VolumeMode,
    double FixedVolume,
    double Multiplier,
    int MaxOpenPositions,
    double MinFreeMargin)
{
    /// <summary>由持久化的 <see cref="CopyTradingOptions"/> 构造；倍数不大于 0 时落回 0.01。</summary>
    public static FollowSizing From(CopyTradingOptions o)
        => new(o.VolumeMode, o.Volume,
               o.VolumeMultiplier > 0 ? o.VolumeMultiplier : 0.01,
               o.MaxOpenPositions, o.MinFreeMargin);
}
