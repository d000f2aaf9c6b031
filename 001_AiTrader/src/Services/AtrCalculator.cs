using AiTrader.Services.Mcp;

namespace AiTrader.Services;

public static class AtrCalculator
{
    /// <summary>Point size assumed for ATR distances, as RiskGuard does (gold, 0.01).</summary>
    private const double Point = 0.01;

    /// <summary>
    /// Stop and target in points from the H1 ATR: the stop is 1.5 ATR (300 points when that rounds
    /// to nothing, as SlTpConverter.EnsureStopLossPoints does), the target twice the stop.
    /// </summary>
    public static (int SlPoints, int TpPoints) ComputeSlTp(double atr)
    {
        var sl = SlTpConverter.EnsureStopLossPoints(0, atr, Point);
        return (sl, sl * 2);
    }
}
