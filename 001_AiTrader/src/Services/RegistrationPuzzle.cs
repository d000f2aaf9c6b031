/*
 * Holds the state of a slider puzzle. A cryptographic RNG picks a random gap position, and the
 * class tracks the slider offset. Refresh resets everything, MoveTo clamps drags to the track, and
 * Complete judges the release, snapping the piece onto the gap or back to 0.
 */
using System.Security.Cryptography;

namespace AiTrader.Services;

/// <summary>Client-side 464x214 slider puzzle used only as a human check before requesting SMS.</summary>
public sealed class RegistrationPuzzle
{
    public const double ImageWidth = 464;
    public const double ImageHeight = 214;
    public const double PieceSize = 48;
    /// <summary>
    /// 464 - 48 = 416, the largest left edge that keeps the 48-wide piece inside the image.
    /// </summary>
    public const double Travel = ImageWidth - PieceSize;
    private const double Tolerance = 4;

    public double TargetX { get; private set; }
    public double TargetY { get; private set; }
    public double Position { get; private set; }
    public bool Passed { get; private set; }

    public RegistrationPuzzle() => Refresh();

    public void Refresh()
    {
        // Upper bounds are exclusive, so TargetX is 96..404 (within Travel 416), and TargetY is
        // 28..138, whose piece bottom of at most 186 stays under 214.
        TargetX = RandomNumberGenerator.GetInt32(96, 405);
        TargetY = RandomNumberGenerator.GetInt32(28, 139);
        Position = 0;
        Passed = false;
    }

    public void MoveTo(double position)
    {
        Position = Math.Clamp(position, 0, Travel);
    }

    public bool Complete()
    {
        // For example, with TargetX 200, Position 203.5 passes, but 205 fails and resets Position
        // to 0.
        Passed = Math.Abs(Position - TargetX) <= Tolerance;
        Position = Passed ? TargetX : 0;
        return Passed;
    }
}
