/*
 * Checks the pure calendar-follow rules with no server. These rules are: when a new analysis is
 * consumed and gives a direction, how a paper run is baselined, how calendar positions are
 * recognised, how the trailing stop moves, and which volumes a symbol accepts. `Run` builds a
 * running paper run whose rules need H1 and H4, have a confidence bar of 70 and have 300 trailing
 * points, with last analysis id 10 at `Start`. `Analysis` builds a latest analysis whose H1
 * direction and confidence can be varied, with H4 always at 80. The cases change one input at a
 * time from these defaults.
 */
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.Tests.Mt5;

public class CalendarFollowRulesTests
{
    private static readonly DateTime Start = new(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);

    private static CalendarFollowPaperRun Run(int maxPositions = 3) => new(
        "XAUUSD", "XAUUSDm",
        new CalendarFollowPaperRules(1, 1, ["H1", "H4"], 70, 0, true, 300, 0.01m, 0m, 0m, maxPositions, 500, 1000),
        true, 10, Start, 0);

    private static MarketAnalysisLatestDto Analysis(long id, MarketDirection h1, int h1Confidence, MarketDirection h4,
        string symbol = "XAUUSD", int minutes = 5) => new(
        symbol, Start.AddMinutes(minutes), null,
        new Dictionary<string, MarketAnalysisTimeframeResultDto>
        {
            ["H1"] = new(h1, h1Confidence), ["H4"] = new(h4, 80)
        }, AnalysisRunId: id);

    [Fact]
    public void ConsumeAnalysis_OpensOnlyOnNewAgreeingConfidentAnalysis()
    {
        // Analysis 11 is newer than the run's id 10 and its time is later. Both timeframes say
        // SELL at 75 and 80 confidence, so it is consumed, and the direction false means sell.
        Assert.True(CalendarFollowExecution.ConsumeAnalysis(Run(), Analysis(11, MarketDirection.SELL, 75, MarketDirection.SELL),
            out var next, out var direction));
        Assert.False(direction);
        Assert.Equal(11, next.LastAnalysisId);
        Assert.Equal(Start.AddMinutes(5), next.LastAnalysisAt);
        // The same analysis again, another symbol or an older one is not consumed.
        Assert.False(CalendarFollowExecution.ConsumeAnalysis(next, Analysis(11, MarketDirection.BUY, 90, MarketDirection.BUY), out _, out _));
        Assert.False(CalendarFollowExecution.ConsumeAnalysis(Run(), Analysis(12, MarketDirection.BUY, 90, MarketDirection.BUY, "EURUSD"), out _, out _));
        // An analysis from before `Start` counts as older than the run's last one and is refused
        // even with a higher id.
        Assert.False(CalendarFollowExecution.ConsumeAnalysis(Run(), Analysis(12, MarketDirection.BUY, 90, MarketDirection.BUY, minutes: -1), out _, out _));
        // Consumed without a direction: a timeframe under the confidence, timeframes that disagree,
        // a HOLD, or no room for another position.
        Assert.True(CalendarFollowExecution.ConsumeAnalysis(Run(), Analysis(12, MarketDirection.BUY, 69, MarketDirection.BUY), out _, out direction));
        Assert.Null(direction);
        Assert.True(CalendarFollowExecution.ConsumeAnalysis(Run(), Analysis(12, MarketDirection.BUY, 90, MarketDirection.SELL), out _, out direction));
        Assert.Null(direction);
        Assert.True(CalendarFollowExecution.ConsumeAnalysis(Run(), Analysis(12, MarketDirection.HOLD, 90, MarketDirection.HOLD), out _, out direction));
        Assert.Null(direction);
        // One open order fills a run that allows one position.
        var full = Run(maxPositions: 1) with { Orders = [new CalendarFollowLiveOrder("CF-" + new string('a', 23), true, Start, 300, 0.01m, 0.01m, 0m)] };
        Assert.True(CalendarFollowExecution.ConsumeAnalysis(full, Analysis(12, MarketDirection.BUY, 90, MarketDirection.BUY), out _, out direction));
        Assert.Null(direction);
    }

    [Fact]
    public void Baseline_NeedsAnalysisIdForTheRunSymbol()
    {
        var stopped = Run() with { Running = false };
        // Baseline marks the run as running and records the analysis id, without opening anything.
        var started = CalendarFollowSimulation.Baseline(stopped, Analysis(20, MarketDirection.BUY, 90, MarketDirection.BUY));
        Assert.True(started.Running);
        Assert.Equal(20, started.LastAnalysisId);
        // Without an analysis id, or for another symbol, Baseline leaves the run stopped.
        Assert.False(CalendarFollowSimulation.Baseline(stopped, Analysis(20, MarketDirection.BUY, 90, MarketDirection.BUY) with { AnalysisRunId = null }).Running);
        Assert.False(CalendarFollowSimulation.Baseline(stopped, Analysis(20, MarketDirection.BUY, 90, MarketDirection.BUY, "EURUSD")).Running);
    }

    [Fact]
    public void CalendarPosition_IsKnownByMagicOrOrderTag()
    {
        // The tag is "CF-" plus 23 lower-case characters. The checks below show that upper case
        // and one character fewer are both refused.
        var tag = "CF-0123456789abcdef0123456";
        Assert.True(CalendarFollowExecution.IsCalendarPosition(new PositionInfo { Comment = tag }));
        // With no comment, a matching magic number alone marks the position.
        Assert.True(CalendarFollowExecution.IsCalendarPosition(new PositionInfo { Magic = 7_700_100_000L }));
        Assert.False(CalendarFollowExecution.IsCalendarPosition(new PositionInfo { Comment = tag.ToUpperInvariant() }));
        Assert.False(CalendarFollowExecution.IsCalendarPosition(new PositionInfo { Comment = tag[..^1] }));
        Assert.Equal("日历跟单", OrderSourceClassifier.Describe(OrderSource.Calendar));
    }

    [Fact]
    public void TrailingProtection_StartsAtTriggerFollowsBestPriceAndNeverLoosens()
    {
        // Point size 0.01 and a minimum stop distance of 0.50 are the quote values the stop math
        // below uses. The 300-point trigger therefore means 3.00 in price.
        var quote = new CalendarFollowPaperQuote(0, 0, 0.01m, 0.01m, 0m, 0.50m, 4);
        // A buy opened at 2000 with its stop at 1995 and its best price at 2000, trailing after
        // 300 points.
        var buy = new CalendarFollowPaperPosition(1, true, 0.02m, 2000m, 1995m, 0m, 2000m, 0.01m, 0m, 300);
        // 2.99 in favour: below the 300-point trigger, only the best price moves.
        var before = CalendarFollowSimulation.UpdateTrailingProtection(buy, quote, 2002.99m);
        Assert.Equal(1995m, before.Stop);
        Assert.False(CalendarFollowSimulation.HasReachedTrailingTrigger(before, quote.Point));
        // At the trigger the stop reaches the open price, then trails 3.00 behind the best price.
        var atTrigger = CalendarFollowSimulation.UpdateTrailingProtection(before, quote, 2003m);
        Assert.True(CalendarFollowSimulation.HasReachedTrailingTrigger(atTrigger, quote.Point));
        Assert.Equal(2000m, atTrigger.Stop);
        var higher = CalendarFollowSimulation.UpdateTrailingProtection(atTrigger, quote, 2008.555m);
        // The best price is 2008.555 and 3.00 behind it is 2005.555, rounded down to the 0.01
        // point as 2005.55.
        Assert.Equal(2005.55m, higher.Stop);
        var pullback = CalendarFollowSimulation.UpdateTrailingProtection(higher, quote, 2006m);
        // On a pullback the stop and the recorded best price stay put, so the stop never moves
        // back.
        Assert.Equal(2005.55m, pullback.Stop);
        Assert.Equal(2008.555m, pullback.Extreme);
        // The minimum stop distance keeps the stop 0.50 from the price.
        var near = CalendarFollowSimulation.UpdateTrailingProtection(
            pullback with { TrailingTriggerPoints = 10 }, quote, 2008.555m);
        // With a 10-point trigger the trail would be 0.10 behind the best price. The 0.50 minimum
        // distance then caps it at 2008.555 − 0.50 = 2008.055, rounded to 2008.05.
        Assert.Equal(2008.05m, near.Stop);
        var sell = new CalendarFollowPaperPosition(2, false, 0.02m, 2000m, 2005m, 0m, 2000m, 0.01m, 0m, 300);
        // For a sell the price 1994 is 6.00 in favour, past the 3.00 trigger, so the stop trails
        // 3.00 above it at 1997.
        Assert.Equal(1997m, CalendarFollowSimulation.UpdateTrailingProtection(sell, quote, 1994m).Stop);
    }

    [Fact]
    public void ValidVolume_FollowsSymbolRange()
    {
        // The arguments are volume, minimum, maximum and step. 0.03 lies within 0.01–50 and is a
        // whole number of 0.01 steps.
        Assert.True(CalendarFollowSimulation.ValidVolume(0.03m, 0.01, 50, 0.01));
        // 0.015 is not a whole number of 0.01 steps.
        Assert.False(CalendarFollowSimulation.ValidVolume(0.015m, 0.01, 50, 0.01));
        // 0.1 is below the 0.2 minimum.
        Assert.False(CalendarFollowSimulation.ValidVolume(0.1m, 0.2, 50, 0.1));
        // 60 is above the 50 maximum.
        Assert.False(CalendarFollowSimulation.ValidVolume(60m, 0.01, 50, 0.01));
        // A zero step is rejected outright, whatever the volume.
        Assert.False(CalendarFollowSimulation.ValidVolume(1m, 0.01, 50, 0));
    }
}
