/*
 * Splits an open volume into a half-lot partial close, or reports that no valid split exists.
 */
namespace AiTrader.Services;

/// <summary>Computes the EA's lot/half-lot partial close size.</summary>
public readonly record struct TrailingPartialClose(double Volume, bool CloseAll);

public static class TrailingPartialCloseCalculator
{
    public static bool TryCalculate(double currentVolume, double volumeMin, out TrailingPartialClose result)
    {
        result = default;
        if (!double.IsFinite(currentVolume) || currentVolume <= 0 || !double.IsFinite(volumeMin) || volumeMin <= 0)
        {
            return false;
        }

        // Halves the volume and truncates it to 0.01 steps; the 1e-9 absorbs float error. Example:
        // 0.15 gives floor(7.5) / 100 = 0.07, leaving 0.08.
        var partial = Math.Floor(currentVolume / 2 * 100 + 1e-9) / 100;
        // Both the closed part and the remainder must reach volumeMin. For example, 0.01 halves to
        // 0 and fails.
        if (!double.IsFinite(partial) || partial <= 0 || partial >= currentVolume || partial < volumeMin ||
            currentVolume - partial < volumeMin - 1e-9)
        {
            return false;
        }

        result = new TrailingPartialClose(partial, false);
        return true;
    }
}
