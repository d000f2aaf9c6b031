/*
 * Stateless helpers for a calendar-follow strategy: tagging orders, folding a new market analysis
 * into a run and deciding whether it may open a trade, computing profit in points, and matching
 * broker positions and account snapshots to the strategy. ConsumeAnalysis hands back an updated
 * copy of the run through an out parameter.
 */
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services.Data;

namespace AiTrader.Services;

internal static class CalendarFollowExecution
{
    private const long FollowMagic = 7700100000L;

    internal static string CreateOrderTag()
    {
        // Gives "CF-" plus 23 hex digits of a fresh GUID, 26 characters in all.
        return "CF-" + Guid.NewGuid().ToString("N")[..23];
    }

    internal static bool ConsumeAnalysis(
        CalendarFollowPaperRun run,
        MarketAnalysisLatestDto analysis,
        out CalendarFollowPaperRun next,
        out bool? direction)
    {
        next = run;
        direction = null;
        // On rejection, next stays the input run and direction stays null.
        if (!run.Running
            || !CalendarFollowSimulation.IsForSymbol(run, analysis)
            || analysis.AnalysisAtUtc is not { } analyzedAt
            || !CalendarFollowSimulation.IsNew(run, analysis, analyzedAt))
            return false;
        next = run with
        {
            LastAnalysisId = analysis.AnalysisRunId!.Value,
            LastAnalysisAt = analyzedAt
        };
        // The analysis is still recorded when this fails; only direction stays null.
        if (!run.Liquidating && run.Orders.Length < run.Rules.MaxPositions
            && run.Orders.All(order => order.LastPosition is not null))
            direction = CalendarFollowSimulation.Direction(run.Rules, analysis);
        return true;
    }

    /// <summary>
    /// With limits 50 and 30, realized -30 gives -30 &lt;= -30, so true.
    /// </summary>
    internal static bool NeedsNewRound(CalendarFollowPaperRun run, int newTotalLossPoints) =>
        run.Liquidating || run.Rules.TotalLossPoints is not { } previous
        || run.RealizedPoints <= -Math.Min(previous, newTotalLossPoints);

    /// <summary>
    /// Buy 1.1000 to 1.1050, point 0.0001, closing 0.5 of 1.0 lots: 0.005*0.5/0.0001 = 25. A zero
    /// point or openedVolume throws.
    /// </summary>
    internal static decimal ProfitPoints(bool buy, decimal open, decimal exit,
        decimal point, decimal volume, decimal openedVolume) =>
        (buy ? exit - open : open - exit) * volume / (point * openedVolume);

    internal static bool IsCalendarPosition(PositionInfo position) =>
        position.Magic == FollowMagic
        || OrderSourceClassifier.IsCalendarFollowTag(position.Comment);

    /// <summary>
    /// Stricter than IsCalendarPosition, which accepts the magic or the tag alone.
    /// </summary>
    internal static bool Owns(CalendarFollowLiveOrder order, string symbol, PositionInfo position) =>
        !position.CalendarProtectionUnreported
        && position.Magic == FollowMagic
        && MatchesTag(order, symbol, position);

    /// <summary>
    /// Position identifiers are compared only when both are positive.
    /// </summary>
    internal static bool MatchesTag(
        CalendarFollowLiveOrder order, string symbol, PositionInfo position) =>
        position.Ticket > 0 && position.Symbol == symbol && position.Comment == order.Tag
        && string.Equals(position.Type, order.Buy ? "buy" : "sell",
            StringComparison.OrdinalIgnoreCase)
        && (order.PositionId <= 0 || position.Mt5PositionIdentifier <= 0
            || order.PositionId == position.Mt5PositionIdentifier);

    /// <summary>
    /// Only the snapshot's server name is trimmed before comparing.
    /// </summary>
    internal static bool MatchesAccount(
        CalendarFollowAccountKey account, StatusSnapshot snapshot) =>
        snapshot.Account.Login == account.Mt5Login
        && snapshot.Account.MarginMode == MarginAccountMode.Hedging
        && string.Equals(snapshot.Account.Server.Trim(), account.Mt5Server,
            StringComparison.OrdinalIgnoreCase);
}
