/*
 * Exercises VolumeScaler.Scale in multiplier and fixed modes against a symbol with a 0.1 minimum,
 * a 2 maximum and a 0.1 step, along with NormalizeMultiplier's rounding and the status codes
 * returned when no valid volume results.
 */
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.Tests.Copy;

public class VolumeScalerTests
{
    private static readonly BrokerSymbol Symbol = new()
    { Name = "XAUUSD", VolumeMin = 0.1, VolumeMax = 2, VolumeStep = 0.1 };

    [Fact]
    public void Multiplier_FloorsToStep_RaisesToMin_CapsAtMax()
    {
        // Arguments run mode, fixed volume, leader volume, multiplier, symbol: 1.5 × 0.25 = 0.375,
        // which floors to 0.3 on the 0.1 step.
        var floored = VolumeScaler.Scale(VolumeMode.Multiplier, 0, 1.5, 0.25, Symbol);   // 0.375 → 0.3
        Assert.Equal(VolumeScaleStatus.Ok, floored.Status);
        Assert.Equal(0.3, floored.Volume, 8);

        var raised = VolumeScaler.Scale(VolumeMode.Multiplier, 0, 0.5, 0.1, Symbol);     // 0.05 → min 0.1
        Assert.Equal(VolumeScaleStatus.Ok, raised.Status);
        Assert.Equal(0.1, raised.Volume, 8);

        var capped = VolumeScaler.Scale(VolumeMode.Multiplier, 0, 3, 1, Symbol);         // 3 → max 2
        Assert.Equal(2, capped.Volume, 8);

        // A zero multiplier gives zero lots, which is reported as BelowMin instead of being raised
        // to the minimum as 0.05 was.
        Assert.Equal(VolumeScaleStatus.BelowMin, VolumeScaler.Scale(VolumeMode.Multiplier, 0, 1, 0, Symbol).Status);
        // Multipliers round to two decimals with 0.01 as the floor: 0.004 becomes 0.01 and 1.256
        // becomes 1.26.
        Assert.Equal(0.01, VolumeScaler.NormalizeMultiplier(0.004));
        Assert.Equal(1.26, VolumeScaler.NormalizeMultiplier(1.256));
    }

    [Fact]
    public void Fixed_BelowMinIsSkipped_MissingSymbolIsReported()
    {
        // Fixed mode ignores the leader volume and multiplier. 0.55 floors to 0.5, while 0.05
        // under the minimum is skipped, not raised.
        Assert.Equal(0.5, VolumeScaler.Scale(VolumeMode.Fixed, 0.55, 1, 3, Symbol).Volume, 8);
        Assert.Equal(VolumeScaleStatus.BelowMin, VolumeScaler.Scale(VolumeMode.Fixed, 0.05, 1, 3, Symbol).Status);
        // A null symbol is reported as NoSymbolInfo instead of throwing.
        Assert.Equal(VolumeScaleStatus.NoSymbolInfo, VolumeScaler.Scale(VolumeMode.Fixed, 0.5, 1, 3, null).Status);
    }
}
