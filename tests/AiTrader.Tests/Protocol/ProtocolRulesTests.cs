/*
 * Exercises the shared protocol rules: market bar batch validation, the compact JSON form of a
 * market snapshot, parsing of an AI analysis reply, turning MT5 deal rows into cash events and
 * position origins, and classifying an order's source. Batch builds a batch that passes
 * validation. It holds one frame per server timeframe, each with exactly the required number of
 * candles spaced 60 seconds apart. The other tests derive broken batches from it with record
 * with-expressions.
 */
using System.Text.Json;
using AiTrader.Protocol;

namespace AiTrader.Tests.Protocol;

public class ProtocolRulesTests
{
    internal static MarketBarBatchDto Batch(string source = "server", int shift = 0)
    {
        // Open times start at 1_700_000_060 and step by 60; shift moves all of them by the same
        // amount.
        var frames = MarketBarTimeframes.Server.Select(tf => new MarketBarFrameDto(tf,
            Enumerable.Range(1, MarketBarTimeframes.RequiredCount(tf))
                .Select(i => new MarketCandleDto(1_700_000_000 + i * 60 + shift, 10, 12, 9, 11, i)).ToArray())).ToArray();
        var now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        return new MarketBarBatchDto(1, source, "b1", "XAUUSD", 2, "broker_server_time", now.AddHours(-1), now, frames,
            new MarketQuoteDto(2000.1, 2000.3, 4.5, now));
    }

    [Fact]
    public void BatchValidation_AcceptsCompleteBatch_RejectsBrokenOnes()
    {
        // The default server source passes; the same frames under the ea-local source fail.
        MarketBarBatchValidation.Validate(Batch());
        // The local EA source must also carry M1.
        Assert.Throws<InvalidDataException>(() => MarketBarBatchValidation.Validate(Batch("ea-local")));
        var b = Batch();
        // A low of 13 lies above the bar's other prices 10, 12 and 11, so H1 carries an impossible
        // candle.
        var bad = b.Timeframes.Select(f => f.Timeframe == "H1"
            ? f with { Bars = f.Bars.Select((c, i) => i == 5 ? c with { Low = 13 } : c).ToArray() } : f).ToArray();
        Assert.Throws<InvalidDataException>(() => MarketBarBatchValidation.Validate(b with { Timeframes = bad }));
        // Cutting D1 to 10 bars drops it under its required count.
        var shortFrame = b.Timeframes.Select(f => f.Timeframe == "D1" ? f with { Bars = f.Bars.Take(10).ToArray() } : f).ToArray();
        Assert.Throws<InvalidDataException>(() => MarketBarBatchValidation.Validate(b with { Timeframes = shortFrame }));
    }

    [Fact]
    public void CompactBatchConverter_RoundTripsSnapshotWithShortNames()
    {
        var snapshot = new MarketDataSnapshotDto(Batch(), MarketHours.Default, DateTime.UtcNow, "XAUUSD");
        var json = JsonSerializer.Serialize(snapshot);
        using (var doc = JsonDocument.Parse(json))
        {
            var b = doc.RootElement.GetProperty("B");
            Assert.Equal("XAUUSD", b.GetProperty("Y").GetString());
            // Under the short names, B holds the batch and Y its symbol, and each candle in a
            // frame's B is a 6-item array.
            Assert.Equal(6, b.GetProperty("F")[0].GetProperty("B")[0].GetArrayLength());
        }
        var back = JsonSerializer.Deserialize<MarketDataSnapshotDto>(json)!;
        Assert.Equal(snapshot.Batch.Symbol, back.Batch.Symbol);
        // The capture time comes back with DateTimeKind.Utc, and the round-tripped batch still
        // validates.
        Assert.Equal(DateTimeKind.Utc, back.Batch.CapturedToUtc.Kind);
        Assert.Equal(snapshot.Batch.Quote, back.Batch.Quote);
        Assert.Equal(snapshot.Batch.Timeframes.SelectMany(f => f.Bars), back.Batch.Timeframes.SelectMany(f => f.Bars));
        MarketBarBatchValidation.Validate(back.Batch);
    }

    [Fact]
    public void AnalysisResponse_ParsesFencedReply_RejectsMissingTimeframe()
    {
        var frames = string.Join(",", MarketTimeframes.All.Select(t => $"\"{t}\":{{\"direction\":\"BUY\",\"confidence\":70}}"));
        // A ```json fence around the reply is accepted, as is summary given as an object with
        // text, which reads back as "up".
        var parsed = AnalysisResponse.Parse("```json\n{\"summary\":{\"text\":\"up\"},\"timeframes\":{" + frames + "}}\n```");
        Assert.Equal("up", parsed.Summary);
        Assert.Equal(70, parsed.Timeframes["H4"].Confidence);
        var missing = string.Join(",", MarketTimeframes.All.Skip(1).Select(t => $"\"{t}\":{{\"direction\":\"SELL\",\"confidence\":1}}"));
        // Omitting the first timeframe of MarketTimeframes.All throws, and so does a fractional
        // confidence of 75.5.
        Assert.Throws<InvalidDataException>(() => AnalysisResponse.Parse("{\"summary\":\"x\",\"timeframes\":{" + missing + "}}"));
        Assert.Throws<InvalidDataException>(() => AnalysisResponse.Parse("{\"summary\":\"x\",\"timeframes\":{" + frames.Replace("70", "75.5") + "}}"));
    }

    [Fact]
    public void StatisticsParser_KeepsCashEventsInTimeOrder_AndRejectsConflictingDuplicates()
    {
        var rows = JsonDocument.Parse("""
            [{"deal_id":"7","action":"balance","open_time":"2026.01.02 10:00:00","profit":"100","comment":"dep"},
             {"deal_id":"5","action":"balance","open_time":"2026.01.01 10:00:00","profit":"-20","comment":"wd"},
             {"deal_id":"9","action":"buy","entry":"in","position_id":"42","reason":"Expert","open_time":"2026.01.03 10:00:00","profit":"0"}]
            """).RootElement.EnumerateArray().ToArray();
        // Deal 9 opens position 42, which is in activePositions, so its origin is open with reason
        // Expert. The balance rows come out ordered by time: deal 5 (Jan 1) before deal 7 (Jan 2).
        var batch = Mt5StatisticsParser.Parse(1001, rows, activePositions: new HashSet<long> { 42 });
        Assert.Equal(new long[] { 5, 7 }, batch.CashEvents.Select(e => e.DealId));
        var origin = Assert.Single(batch.Origins);
        Assert.True(origin.IsOpen);
        Assert.Equal("Expert", origin.OpeningReason);

        var conflict = JsonDocument.Parse("""
            [{"deal_id":"7","action":"balance","open_time":"2026.01.02 10:00:00","profit":"100"},
             {"deal_id":"7","action":"balance","open_time":"2026.01.02 10:00:00","profit":"90"}]
            """).RootElement.EnumerateArray();
        // Two rows for deal 7 with profits 100 and 90 conflict, and the parse throws.
        Assert.Throws<InvalidDataException>(() => Mt5StatisticsParser.Parse(1001, conflict));
    }

    [Fact]
    public void OrderSourceClassifier_FollowsPrecedence()
    {
        // A lead value gives Copy even with an AI Order comment. AI Layout gives AiLayout, and
        // with the third argument set "whatever" still counts as AiOrder. An mht- first argument
        // without it gives Other. eagle EYE gives Strategy, and FromComment does not read AI
        // Orders as AI Order.
        Assert.Equal(OrderSource.Copy, OrderSourceClassifier.Classify("g", "AI Order", "a", "LEAD1"));
        Assert.Equal(OrderSource.AiLayout, OrderSourceClassifier.Classify(null, "AI Layout x", "a", null));
        Assert.Equal(OrderSource.AiOrder, OrderSourceClassifier.Classify(null, "whatever", "a", null));
        Assert.Equal(OrderSource.Other, OrderSourceClassifier.Classify("mht-1", "AI Order", null, null));
        Assert.Equal(OrderSource.Strategy, OrderSourceClassifier.Classify("g", "eagle EYE", null, null));
        Assert.Equal(OrderSource.Other, OrderSourceClassifier.FromComment("AI Orders"));
    }
}
