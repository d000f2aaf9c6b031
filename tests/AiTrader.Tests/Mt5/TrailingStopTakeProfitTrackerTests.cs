/*
 * Checks which positions the trailing stop/take-profit tracker accepts and how it derives an
 * opening offset, then drives one tracker through a buy position's price path. TryGetCandidate
 * keeps per-ticket state between calls (the recorded offset, whether the trigger was reached, the
 * last applied stops). So calls must run in order: a first sighting, then reaching the trigger,
 * then MarkApplied, then RemoveMissing to forget tickets.
 */
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Mcp;

namespace AiTrader.Tests.Mt5;

public class TrailingStopTakeProfitTrackerTests
{
    private static readonly TrailingSymbolInfo Gold = new(0.01, 2, 50);

    private static PositionInfo Buy() => new()
    {
        Ticket = 42, Type = "buy", PriceOpen = 2000, Sl = 1995, Tp = 2010, Comment = "AI Order TRAILING conf=80", Magic = 202605
    };

    [Fact]
    public void Eligibility_AndOpeningOffset()
    {
        Assert.True(TrailingStopTakeProfitTracker.IsEligible(Buy(), null));
        // Passing the position's own magic number 202605 makes it ineligible, and so does a
        // comment without TRAILING.
        Assert.False(TrailingStopTakeProfitTracker.IsEligible(Buy(), 202605));
        Assert.False(TrailingStopTakeProfitTracker.IsEligible(new PositionInfo { Comment = "AI Order conf=80" }, null));
        Assert.Equal(5, TrailingStopTakeProfitTracker.GetOpeningOffset(Buy())!.Value, 9);
        // For a sell, a stop of 1995 below the 2000 open yields no offset, while the buy's offset
        // is 2000 − 1995 = 5.
        Assert.Null(TrailingStopTakeProfitTracker.GetOpeningOffset(new PositionInfo { Type = "sell", PriceOpen = 2000, Sl = 1995 }));
    }

    [Fact]
    public void Candidate_FollowsPriceAfterTriggerAndOnlyTightens()
    {
        var tracker = new TrailingStopTakeProfitTracker();
        var position = Buy();
        // First sight only records the opening offset.
        Assert.False(tracker.TryGetCandidate(position, 2004, 2004.2, Gold, 300, out _));
        Assert.False(tracker.TryGetCandidate(position, 2002.99, 2003.2, Gold, 300, out _));
        // A bid of 2002.99 leaves ticket 42 untriggered, but 2006.007 triggers it and gives the
        // first candidate.
        Assert.False(tracker.IsTriggered(42));
        Assert.True(tracker.TryGetCandidate(position, 2006.007, 2006.2, Gold, 300, out var candidate));
        Assert.True(tracker.IsTriggered(42));
        Assert.Equal(new TrailingCandidate(42, 2001.00, 2011.01), candidate with { Sl = Math.Round(candidate.Sl, 2), Tp = Math.Round(candidate.Tp, 2) });
        tracker.MarkApplied(42, candidate.Sl, candidate.Tp);
        // Back under the trigger price: the applied stop is kept, no new candidate.
        Assert.False(tracker.TryGetCandidate(position, 2004, 2004.2, Gold, 300, out _));
        // Offset 5 under the bid of 2008 gives stop 2003, which is tighter than the applied 2001,
        // so a candidate is produced.
        Assert.True(tracker.TryGetCandidate(position, 2008, 2008.2, Gold, 300, out candidate));
        Assert.Equal(2003, candidate.Sl, 9);
        // An empty open-ticket list drops the state of ticket 42.
        tracker.RemoveMissing([]);
        Assert.False(tracker.IsTriggered(42));
        // An explicitly enabled position trails at once, and the stops level wins over a small offset.
        var tight = new PositionInfo { Ticket = 43, Type = "sell", PriceOpen = 2000, Sl = 2000.2, Comment = "" };
        Assert.True(tracker.TryGetCandidate(tight, 1996.8, 1997, Gold, 300, out candidate, overrideFresh: true));
        // Stops level 50 × point 0.01 = 0.5 above the ask of 1997 gives 1997.5, which is farther
        // than the 0.2 opening offset. With no Tp on the position, the candidate Tp is 0.
        Assert.Equal(1997.5, candidate.Sl, 9);
        Assert.Equal(0, candidate.Tp);
    }
}
