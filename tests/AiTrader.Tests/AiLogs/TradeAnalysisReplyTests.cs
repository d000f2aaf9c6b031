/*
 * Drives TradeAnalysisAiClient's analyze, monitor and review calls through a FakeRelay that
 * returns canned model replies, one per call and in call order. The tests check how each reply
 * becomes a decision, a monitor action or a risk review. The first test covers fenced and bare
 * JSON, stray spaces and casing, stop and target clamping, and how a run from the "server" source
 * takes its candles from the relay's MarketJson. The second test checks that truncated JSON, an
 * unknown verdict, and server candles that are absent or for another symbol each raise
 * InvalidOperationException.
 */
using System.Collections.Immutable;
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.Tests.AiLogs;

public class TradeAnalysisReplyTests
{
    /// <summary>
    /// Uses one fixed UTC time and no timeframes, so only the source id and symbol vary, and those
    /// are what the server-candle checks compare.
    /// </summary>
    private static AnalysisMarketSnapshot Market(string source, string symbol = "XAUUSD")
    {
        var t = new DateTime(2024, 3, 5, 8, 0, 0, DateTimeKind.Utc);
        return new AnalysisMarketSnapshot(1001, symbol, 2, t, t, ImmutableArray<AnalysisTimeframe>.Empty) { SourceId = source };
    }

    /// <summary>
    /// The prompt texts are fixed because these tests only look at the market's source.
    /// </summary>
    private static AnalysisInput Input(string source)
        => new(Market(source), new AnalysisPromptSnapshot(1, "M5,H1", "分析", "风控", "监控"));

    /// <summary>
    /// The prompt store points at the temp folder and settings stay at their defaults, because
    /// every reply comes from the relay.
    /// </summary>
    private static TradeAnalysisAiClient Client(IAiChatRelay relay)
        => new(new PromptStore(Path.GetTempPath()), relay, new AppSettings());

    [Fact]
    public async Task GoodReplies_ParseIntoDecisionReviewAndAction()
    {
        // The replies are used in this order: analyze, analyze, monitor, review. The first is
        // wrapped in a json code fence and pads its decision with spaces, and its 120-point stop
        // must still parse as a BUY.
        var relay = new FakeRelay(
            "```json\n{\"decision\":\" BUY \",\"confidence\":72,\"market_state\":\"trending_up\",\"support_levels\":\"2020\",\"stop_loss_points\":120,"
            + "\"take_profit_points\":800,\"short_term_support\":2021.5,\"short_term_resistance\":null,\"reason\":\"突破\"}\n```",
            "{\"decision\":\"hold\",\"confidence\":95}",
            "{\"action\":\"tighten\",\"confidence\":66,\"new_sl_points\":300,\"reason\":\"收紧\"}",
            "{\"verdict\":\"APPROVE\",\"risk_level\":\"low\",\"reason\":\"可以\",\"confidence\":80}");
        var client = Client(relay);
        var local = Input("mcp-local");

        var buy = await client.AnalyzeAsync(local, CancellationToken.None);
        // A stop or target under 500 points is raised to 500; the local market goes in before the last user turn.
        Assert.Equal((TradeDecision.Buy, 72, 500, 800, "突破"), (buy.Decision, buy.Confidence, buy.StopLossPoints, buy.TakeProfitPoints, buy.Reason));
        Assert.Equal((2021.5, (double?)null), (buy.ShortTermSupport, buy.ShortTermResistance));
        // Relay call 0 is the first analyze. Its last message is read through JSON, so the check
        // does not depend on the message type.
        Assert.StartsWith(TradeAnalysisAiClient.MarketPrefix, JsonSerializer.SerializeToNode(relay.Calls[0].Messages[^1])!["content"]!.GetValue<string>());

        // HOLD never keeps the model's confidence; a missing stop stays unset.
        var hold = await client.AnalyzeAsync(local, CancellationToken.None);
        Assert.Equal(TradeDecision.Hold, hold.Decision);
        // The reply says 95, but the parsed HOLD confidence lands between 46 and 59.
        Assert.InRange(hold.Confidence, 46, 59);
        Assert.Equal(0, hold.StopLossPoints);

        var action = await client.MonitorAsync(local, new PositionInfo { Ticket = 555, Symbol = "XAUUSD" }, CancellationToken.None);
        Assert.Equal((MonitorVerdict.Tighten, 66, (int?)300), (action.Verdict, action.Confidence, action.NewSlPoints));

        // Through the server the reply brings the candles it used, which replace the run's market.
        var server = Input("server");
        // From here the relay also returns candles tagged "server-cache", which a server-sourced
        // review has to adopt.
        relay.MarketJson = Market("server-cache").ToJson();
        var review = await client.ReviewAsync(server, buy, CancellationToken.None);
        Assert.Equal((RiskVerdict.Approve, "low", 80), (review.Verdict, review.RiskLevel, review.Confidence));
        // The run's own input object now carries the returned market.
        Assert.Equal("server-cache", server.Market.SourceId);
    }

    [Fact]
    public async Task MalformedReplies_AndForeignOrMissingCandles_Throw()
    {
        // The replies are truncated JSON for analyze, an unknown verdict for the local review, and
        // two valid approvals, so the later server reviews can fail only because of their candles.
        var relay = new FakeRelay("```json\n{\"decision\":\"buy\",\"confidence\":", "{\"verdict\":\"MAYBE\"}", "{\"verdict\":\"APPROVE\"}", "{\"verdict\":\"APPROVE\"}");
        var client = Client(relay);
        var prior = new AiDecision { DecisionRaw = "buy" };

        var truncated = await Assert.ThrowsAsync<InvalidOperationException>(() => client.AnalyzeAsync(Input("mcp-local"), CancellationToken.None));
        Assert.StartsWith("AI 返回 JSON 解析失败", truncated.Message);
        // The error message includes the raw reply, so the cut-off fragment can be seen.
        Assert.Contains("\"confidence\":", truncated.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReviewAsync(Input("mcp-local"), prior, CancellationToken.None));

        // MarketJson is not set yet, so a server review gets no candles back.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReviewAsync(Input("server"), prior, CancellationToken.None));
        Assert.Contains("未返回", missing.Message);
        relay.MarketJson = Market("server-cache", "EURUSD").ToJson();
        var server = Input("server");
        var foreign = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReviewAsync(server, prior, CancellationToken.None));
        Assert.Contains("不匹配", foreign.Message);
        // Candles for EURUSD are refused, and the input keeps its original market.
        Assert.Equal("server", server.Market.SourceId);
    }
}
