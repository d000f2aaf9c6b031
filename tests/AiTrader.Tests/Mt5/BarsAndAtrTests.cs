/*
 * Checks bar parsing and ATR-based sizing without any server, by feeding hand-built JSON frames
 * and bar arrays straight to the parsers and calculators. `Frame` builds one bars frame whose
 * timeframe, rows, account and digits field can be varied. `ParseRecent` is checked on a bundle of
 * such frames that must cover every timeframe in order from one account. The ATR, stop/target and
 * partial-close cases use small numbers that can be traced by hand.
 */
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.Tests.Mt5;

public class BarsAndAtrTests
{
    /// <summary>
    /// Passing an empty string for `digits` drops the digits field from the frame, which strict
    /// parsing rejects.
    /// </summary>
    private static string Frame(string timeframe, string bars, long account = 7, string digits = "\"digits\":2,") =>
        $"{{\"requestId\":\"r1\",\"mt5Account\":{account},\"symbol\":\"XAUUSD\",\"timeframe\":\"{timeframe}\",{digits}\"bars\":[{bars}]}}";

    [Fact]
    public void Parse_StrictRejectsMalformedBars_LenientSkipsShortRows()
    {
        // In lenient mode the row with five numbers is skipped and the full six-number row is
        // kept, so one bar remains.
        var payload = BarsPayloadParser.Parse(Frame("H1", "[1700000000,10,12,9,11,5],[1700003600,11,13,10,12]"));
        Assert.NotNull(payload);
        Assert.Equal(7, payload!.Mt5Account);
        Assert.Equal(2, payload.Digits);
        Assert.Equal(new Bar(1700000000, 10, 12, 9, 11, 5), Assert.Single(payload.Bars));
        // Strict mode rejects the whole payload for a short row, a fractional open time or a
        // missing digits field, instead of skipping anything.
        Assert.Null(BarsPayloadParser.Parse(Frame("H1", "[1700003600,11,13,10,12]"), strict: true));
        Assert.Null(BarsPayloadParser.Parse(Frame("H1", "[1700000000.5,10,12,9,11,5]"), strict: true));
        Assert.Null(BarsPayloadParser.Parse(Frame("H1", "[1700000000,10,12,9,11,5]", digits: ""), strict: true));
        Assert.Null(BarsPayloadParser.Parse("not json"));
    }

    [Fact]
    public void ParseRecent_NeedsEveryTimeframeInOrderFromOneAccount()
    {
        // Builds a recent-bars bundle with one frame per entry of `MarketBarTimeframes.All`, in
        // that order. The `quote` text is appended after the frames array.
        string Recent(Func<string, string> frame, string quote) =>
            $"{{\"mt5Account\":7,\"requestId\":\"r1\",\"frames\":[{string.Join(",", MarketBarTimeframes.All.Select(frame))}]{quote}}}";
        string Good(string tf) => Frame(tf, "[1700000000,10,12,9,11,5]");
        var captured = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Utc);
        using var ok = JsonDocument.Parse(Recent(Good, ",\"quote\":{\"bid\":2000.1,\"ask\":2000.3,\"time\":1700000000},\"atr_h1\":4.5"));
        var recent = BarsPayloadParser.ParseRecent(ok.RootElement, captured);
        Assert.NotNull(recent);
        Assert.Equal(MarketBarTimeframes.All, recent!.Frames.Select(f => f.Timeframe));
        Assert.Equal(2000.1, recent.Quote!.Bid);
        Assert.Equal(4.5, recent.Quote.AtrH1);
        // A crossed quote is dropped, the frames are kept.
        using var crossed = JsonDocument.Parse(Recent(Good, ",\"quote\":{\"bid\":2000.3,\"ask\":2000.1}"));
        Assert.Null(BarsPayloadParser.ParseRecent(crossed.RootElement, captured)!.Quote);
        // The H4 frame alone claims account 8 while the bundle says 7, so the whole bundle is
        // rejected.
        using var otherAccount = JsonDocument.Parse(Recent(tf => tf == "H4" ? Frame(tf, "[1700000000,10,12,9,11,5]", 8) : Good(tf), ""));
        Assert.Null(BarsPayloadParser.ParseRecent(otherAccount.RootElement, captured));
        // The H1 and H4 frames are exchanged, so the timeframes are complete but out of order, and
        // the bundle is rejected.
        using var swapped = JsonDocument.Parse(Recent(tf => Good(tf == "H1" ? "H4" : tf == "H4" ? "H1" : tf), ""));
        Assert.Null(BarsPayloadParser.ParseRecent(swapped.RootElement, captured));
    }

    [Fact]
    public void Atr_AveragesTrueRangeOfNewestBars_AndSetsStopAndTarget()
    {
        // In open-time order the true ranges are 4 (gap up from close 10), 5 (gap down from 13)
        // and 2 (range); the list itself is not in time order.
        Bar[] bars =
        [
            new(4, 9, 10, 8, 9.5, 1), new(1, 10, 11, 9, 10, 1),
            new(3, 9, 10, 8, 9, 1), new(2, 12, 14, 11, 13, 1),
        ];
        // Compute orders the bars by open time before taking true ranges. (4 + 5 + 2) / 3 = 11/3
        // for the three newest bars.
        Assert.Equal(11.0 / 3, AtrSeries.Compute(bars, 3), 10);
        // With only three bars for a period of 3, Compute gives 0 rather than a partial average.
        Assert.Equal(0, AtrSeries.Compute(bars[..3], 3));
        // An ATR of 5.0 gives a stop of 750 and a target of 1500, so the target is twice the stop.
        Assert.Equal((750, 1500), AtrCalculator.ComputeSlTp(5.0));
        // A tiny ATR of 0.001 still gives 300 and 600, so the stop does not go below 300 in this
        // case.
        Assert.Equal((300, 600), AtrCalculator.ComputeSlTp(0.001));
    }

    [Fact]
    public void TrailingPartialClose_HalvesVolumeOnlyWhenBothPartsStayTradable()
    {
        // 0.15 halves to 0.075, which is rounded down to 0.07 on a 0.01 step.
        Assert.True(TrailingPartialCloseCalculator.TryCalculate(0.15, 0.01, out var half));
        Assert.Equal(0.07, half.Volume, 10);
        // Halving 0.01 with a 0.01 step would leave a part below one step, so no split is offered.
        Assert.False(TrailingPartialCloseCalculator.TryCalculate(0.01, 0.01, out _));
        // With 0.2 as the second argument, no half of 0.3 leaves both parts tradable.
        Assert.False(TrailingPartialCloseCalculator.TryCalculate(0.3, 0.2, out _));
    }
}
