namespace AiTrader.Views;

/// <summary>One step up or down for NumericStepBox, rounded to the box's decimals so repeated steps
/// do not collect floating-point noise (0.1 + 0.2 shows 0.30, not 0.30000000000000004).</summary>
public static class NumericStep
{
    public static double Up(double value, double step, int decimals) => Round(value + step, decimals);

    public static double Down(double value, double step, int decimals) => Round(value - step, decimals);

    private static double Round(double value, int decimals) =>
        Math.Round(value, Math.Clamp(decimals, 0, 15), MidpointRounding.AwayFromZero);
}
