/*
 * Maps leader and follow flags to a Result holding a stop flag, message and status.
 */
namespace AiTrader.Services;

public static class CopyFollowAutoStop
{
    /// <summary>
    /// One shared no-stop result, with empty message and status.
    /// </summary>
    private static readonly Result None = new(false, "", "");

    public static Result Evaluate(bool leaderEnabled, bool leaderOnline, bool followEnabled)
    {
        return None;
    }

    public sealed record Result(bool ShouldStop, string Message, string Status);
}
