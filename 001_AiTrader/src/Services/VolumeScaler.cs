/*
 * Converts a leader's volume into the local follow volume, either as fixed lots or scaled by a
 * multiplier, then floors it to the symbol's step and caps it at the maximum. Every result carries
 * a detail text, and results that are not Ok carry zero volume.
 */
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 把带单手数折算成本地跟单手数：固定手数或「带单手数 × 倍率」，再按本地品种的
/// 手数步长向下取整，并落在经纪商最小/最大手数之内。
/// </summary>
public static class VolumeScaler
{
    /// <summary>
    /// Tolerance that keeps floating-point error from dropping a volume one step or pushing it just
    /// under the minimum.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>倍率保留两位小数，最小 0.01（不大于 0 或非数字也落回 0.01）。</summary>
    public static double NormalizeMultiplier(double multiplier)
    {
        if (!double.IsFinite(multiplier)) return 0.01;
        return Math.Max(0.01, Math.Round(multiplier, 2, MidpointRounding.AwayFromZero));
    }

    public static VolumeScaleResult Scale(VolumeMode mode, double fixedVolume, double multiplier,
        double leaderVolume, BrokerSymbol? symbol)
    {
        if (symbol is null)
            return new(VolumeScaleStatus.NoSymbolInfo, 0, "本地品种规格（手数步长/最小手数）未就绪，本笔暂不跟");

        // A missing or non-positive step falls back to 0.01 lots, and a missing minimum falls back
        // to one step.
        var step = symbol.VolumeStep > 0 ? symbol.VolumeStep : 0.01;
        var min = symbol.VolumeMin > 0 ? symbol.VolumeMin : step;
        string detail;
        double volume;
        if (mode == VolumeMode.Multiplier)
        {
            var m = NormalizeMultiplier(multiplier);
            var raw = leaderVolume * m;
            // Written as !(raw > 0) so that NaN is rejected along with zero and negative leader
            // volumes.
            if (!(raw > 0))
                return new(VolumeScaleStatus.BelowMin, 0, $"带单手数 {leaderVolume:0.##} 无效，无法折算跟单手数");
            // Example: 0.37 lots × 1.5 gives 0.555, which floors with step 0.01 to 0.55.
            volume = FloorToStep(raw, step);
            detail = $"带单 {leaderVolume:0.##} 手 × 倍率 {m:0.##} = {volume:0.##} 手";
            // 倍率模式下不足最小手数按最小手数下单（实际仓位被放大）。
            if (volume < min - Epsilon)
            {
                volume = min;
                detail = $"带单 {leaderVolume:0.##} 手 × 倍率 {m:0.##} 不足最小手数，按最小手数 {min:0.##} 手下单";
            }
        }
        else
        {
            volume = FloorToStep(fixedVolume, step);
            // 固定手数是用户自己定的，低于经纪商最小手数时不擅自放大，整笔跳过。
            if (volume < min - Epsilon)
                return new(VolumeScaleStatus.BelowMin, 0,
                    $"固定手数 {fixedVolume:0.##} 低于品种最小手数 {min:0.##}，本笔跳过");
            detail = $"固定手数 {volume:0.##} 手";
        }

        if (symbol.VolumeMax > 0 && volume > symbol.VolumeMax + Epsilon)
        {
            // The cap is floored to the step as well, so the result never exceeds the maximum; a
            // maximum of 50.005 with step 0.01 gives 50.
            volume = FloorToStep(symbol.VolumeMax, step);
            detail += $"，超过品种最大手数，已截断为 {volume:0.##} 手";
        }
        return new(VolumeScaleStatus.Ok, volume, detail);
    }

    // 与 PartialClosePlanner 相同：+Epsilon 吸收除法误差，Round 去掉乘法残渣。
    private static double FloorToStep(double value, double step) =>
        Math.Round(Math.Floor(value / step + Epsilon) * step, 8);
}
