/*
 * Chooses stop-loss and take-profit distances in points. In AI mode both AI values must be
 * positive, otherwise it fails with a reason. Any other mode returns the fixed values unchecked.
 */
using AiTrader.Models;

namespace AiTrader.Services;

public static class StopLossTakeProfitSelection
{
    public static bool TryResolve(
        StopLossTakeProfitMode mode,
        int fixedSlPoints,
        int fixedTpPoints,
        int aiSlPoints,
        int aiTpPoints,
        out int slPoints,
        out int tpPoints,
        out string? reason)
    {
        if (mode == StopLossTakeProfitMode.Ai)
        {
            // Example: aiSl 150 and aiTp 0 give false, with both outputs set to 0.
            if (aiSlPoints <= 0 || aiTpPoints <= 0)
            {
                slPoints = 0;
                tpPoints = 0;
                reason = "AI-1 未返回有效的止损止盈点数，本轮取消开仓";
                return false;
            }
            slPoints = aiSlPoints;
            tpPoints = aiTpPoints;
            reason = null;
            return true;
        }

        slPoints = fixedSlPoints;
        tpPoints = fixedTpPoints;
        reason = null;
        return true;
    }
}
