/*
 * Drives MirrorReconciler.Reconcile through Plan with one subscription that took effect at
 * Effective, and checks the actions and skips it plans for the leader's positions. Plan fixes
 * everything else: a gold mapping to XAUUSD.m with a 50-point deviation limit, a multiplier of 2,
 * single-symbol mode, 5000 free margin, 10000 equity, a bid of 2000 and a default ask of 2000.2.
 * Row and the local position lists describe follower copies that are already recorded, so the same
 * call also plans closes, partial closes and state updates.
 */
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services;
using AiTrader.Services.Data;

namespace AiTrader.Tests.Copy;

public class MirrorReconcilerTests
{
    /// <summary>
    /// Leader positions opened before this instant predate the subscription and must not be copied.
    /// </summary>
    private static readonly DateTime Effective = new(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// With a 0.01 point a price gap of 1.00 is 100 points, and the 0.01 step and the 0.01 to 5
    /// range bound every scaled volume.
    /// </summary>
    private static readonly BrokerSymbol Gold = new()
    { Name = "XAUUSD.m", Point = 0.01, Digits = 2, VolumeMin = 0.01, VolumeMax = 5, VolumeStep = 0.01 };

    /// <summary>
    /// A leader BUY at 2000 that by default opened five minutes after the subscription, is still
    /// open, and asks followers to close with it.
    /// </summary>
    private static CopyPositionDto Leader(long ticket, string symbol = "XAUUSD", double volume = 0.3,
        DateTime? opened = null, DateTime? closed = null, bool autoClose = true) => new()
    {
        Ticket = ticket, Symbol = symbol, Side = "BUY", Volume = volume, OpenPrice = 2000,
        OpenedAtUtc = opened ?? Effective.AddMinutes(5), ClosedAtUtc = closed, AutoCloseFollower = autoClose
    };

    /// <summary>
    /// The symbol lookup only knows XAUUSD.m and the mapping only knows XAUUSD, so any other leader
    /// symbol is unmapped.
    /// </summary>
    private static MirrorPlan Plan(IEnumerable<CopyPositionDto> leaders, IReadOnlyList<CopyMirrorRow>? rows = null,
        IReadOnlyList<PositionInfo>? local = null, double ask = 2000.2, int deviationAction = FollowerGuards.ActionConfirm,
        double minEquity = 0) =>
        MirrorReconciler.Reconcile(
            new CopyMirrorResponse
            {
                Subscription = new CopySubscriptionDto
                { LeaderShareCode = "ABC123", LeaderEnabled = true, LeaderOnline = true, EffectiveFromUtc = Effective },
                Positions = leaders.ToList()
            },
            rows ?? [], local ?? [], "XAUUSD.m", freeMargin: 5000, localEquity: 10000,
            name => CopySymbolMatch.IsSame(name, Gold.Name) ? Gold : null,
            new FollowSizing((int)VolumeMode.Multiplier, 0.01, 2, 0, 0),
            s => CopySymbolMatch.IsSame(s, "XAUUSD") ? new CopySymbolMapping("XAUUSD.m", true, 50) : null,
            singleSymbolOnly: true, new GuardConfig(deviationAction, 0, minEquity), currentBid: 2000, currentAsk: ask);

    /// <summary>
    /// A Following copy whose leader last held 1.0 lots against a follower target of 0.5; that
    /// ratio scales any later leader reduction.
    /// </summary>
    private static CopyMirrorRow Row(long leaderTicket, long localTicket) => new()
    {
        AccountKey = "acc", LeaderCustomerId = 1, LeaderTicket = leaderTicket, LeaderShareCode = "ABC123",
        Symbol = "XAUUSD.m", Side = "BUY", LocalTicket = localTicket, State = CopyMirrorState.Following,
        LastLeaderVolume = 1.0, FollowerTargetVolume = 0.5, SlTpApplied = true
    };

    [Fact]
    public void NewLeaderPositions_OpenScaled_SkipUnmapped_IgnoreThoseBeforeSubscription()
    {
        // Ticket 1 is copied and ticket 2's USOIL has no mapping. Ticket 3 opened a minute before
        // Effective and is dropped without a skip, which is why exactly one skip appears.
        var plan = Plan([Leader(1), Leader(2, symbol: "USOIL"), Leader(3, opened: Effective.AddMinutes(-1))]);

        var open = Assert.Single(plan.Actions);
        Assert.Equal(MirrorActionKind.Open, open.Kind);
        Assert.Equal(1, open.LeaderTicket);
        Assert.Equal("XAUUSD.m", open.Symbol);
        Assert.Equal(0.6, open.Volume, 8);                 // 0.3 × 2
        Assert.Equal(GuardVerdict.Allow, open.Verdict);
        var skip = Assert.Single(plan.Skips);
        Assert.Equal(MirrorSkipReason.SymbolUnmapped, skip.Reason);
        Assert.Equal(2, skip.LeaderTicket);
    }

    [Fact]
    public void GuardRefusals_SkipOrAskForConfirmation()
    {
        // Ask 2003 is 300 points away from the leader's 2000, over the mapping's 50-point limit.
        var skipped = Plan([Leader(1)], ask: 2003, deviationAction: FollowerGuards.ActionSkip);
        Assert.Empty(skipped.Actions);
        Assert.Equal(MirrorSkipReason.GuardRejected, Assert.Single(skipped.Skips).Reason);

        // With the default confirm action the same 300-point gap still plans an Open, but it needs
        // confirmation and carries the mapping's 50-point limit.
        var confirm = Assert.Single(Plan([Leader(1)], ask: 2003).Actions);
        Assert.Equal(GuardVerdict.RequireConfirm, confirm.Verdict);
        Assert.Equal(50, confirm.DeviationLimitPoints);

        // A minimum equity of 20000 against the 10000 local equity makes the guard refuse, so the
        // position is skipped, not opened.
        var lowEquity = Plan([Leader(1)], minEquity: 20000);
        Assert.Empty(lowEquity.Actions);
        Assert.Equal(MirrorSkipReason.GuardRejected, Assert.Single(lowEquity.Skips).Reason);
    }

    [Fact]
    public void MirroredPositions_CloseWithLeader_PartialCloseOnReduction_MarkAbandonedWhenClosedByHand()
    {
        // There are local positions for rows 1, 2 and 4; ticket 503 for row 3 is absent, which
        // makes that row count as closed by hand.
        var local = new List<PositionInfo>
        {
            new() { Ticket = 501, Symbol = "XAUUSD.m", Type = "BUY", Volume = 0.5 },
            new() { Ticket = 502, Symbol = "XAUUSD.m", Type = "BUY", Volume = 0.5 },
            new() { Ticket = 504, Symbol = "XAUUSD.m", Type = "BUY", Volume = 0.5 },
        };
        // Ticket 4 closed without auto-close, so copy 504 stays open and only the row's state is
        // synced.
        var plan = Plan(
            [
                Leader(1, volume: 1.0, closed: Effective.AddHours(1)),               // leader closed → close ours
                Leader(2, volume: 0.4),                                              // 1.0 → 0.4 → keep 0.2
                Leader(3, volume: 1.0),                                              // our copy is gone
                Leader(4, volume: 1.0, closed: Effective.AddHours(1), autoClose: false),
            ],
            [Row(1, 501), Row(2, 502), Row(3, 503), Row(4, 504)], local);

        // ToDictionary also proves there is at most one action per leader ticket, since a
        // duplicate key would throw.
        var byTicket = plan.Actions.ToDictionary(a => a.LeaderTicket);
        Assert.Equal(MirrorActionKind.Close, byTicket[1].Kind);
        Assert.Equal(501, byTicket[1].LocalTicket);
        Assert.Equal(MirrorActionKind.PartialClose, byTicket[2].Kind);
        // The 0.5 target × 0.4 / 1.0 keeps 0.2, so 0.3 is closed from the 0.5 local lots.
        Assert.Equal(0.3, byTicket[2].Volume, 8);
        Assert.Equal(0.2, byTicket[2].PartialTargetVolume, 8);
        Assert.Equal(MirrorActionKind.MarkAbandoned, byTicket[3].Kind);
        Assert.Equal(MirrorActionKind.SyncCloseState, byTicket[4].Kind);
        Assert.Empty(plan.Skips);

        // The repository's MarkClosed stores the row as Closed: later ticks plan nothing for it.
        var marked = Row(4, 504);
        marked.State = CopyMirrorState.Closed;
        // A Closed row plans nothing, even though the leader snapshot and the local position are
        // the same as above.
        Assert.Empty(Plan([Leader(4, volume: 1.0, closed: Effective.AddHours(1), autoClose: false)], [marked], local).Actions);
    }
}
