/*
 * Checks how close progress for a position is rebuilt from MT5 history rows. Rows can be
 * per-position aggregates or individual deals. `ParseCloseProgress` accepts a single aggregate row
 * whose close volume fits its open volume and that has its times. `ParseDealCloseProgress`
 * combines in and out deals, counts duplicates once, and rejects conflicting or impossible data.
 * Both return null rather than a guess when the rows do not add up.
 */
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Mcp;

namespace AiTrader.Tests.Mt5;

public class McpHistoryParsingTests
{
    /// <summary>
    /// Each row is cloned, so the element stays valid after its JsonDocument is released.
    /// </summary>
    private static JsonElement[] Rows(params string[] json) => json.Select(j => JsonDocument.Parse(j).RootElement.Clone()).ToArray();

    private const string Aggregate = "\"position_id\":5,\"type\":\"BUY\",\"symbol\":\"XAUUSD\",\"open_time\":\"2026-03-02T08:00:00\",\"close_time\":\"2026-03-02T09:00:00\",\"open_volume\":0.2,\"open_price\":2000,\"profit\":30";

    [Fact]
    public void ParseCloseProgress_TrustsOnlyConsistentCompleteAggregates()
    {
        // A close volume equal to the 0.2 open volume means the position is fully closed. The
        // close price and time come from the row, and close_time is read as UTC.
        var full = Mt5McpClient.ParseCloseProgress(Rows($"{{{Aggregate},\"close_volume\":0.2,\"close_price\":2001.5}}"), 5);
        Assert.NotNull(full);
        Assert.True(full!.Closed);
        Assert.Equal("BUY", full.Side);
        Assert.Equal(2001.5, full.ClosePrice);
        Assert.Equal(new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(), full.CloseTime);
        // A close volume of 0.1 out of 0.2 is a partial close, so Closed is false and the close
        // price is left at 0.
        var partial = Mt5McpClient.ParseCloseProgress(Rows($"{{{Aggregate},\"close_volume\":0.1}}"), 5);
        Assert.False(partial!.Closed);
        Assert.Equal(0, partial.ClosePrice);
        // A close volume of 0.3 is more than the 0.2 opened, so the row is rejected.
        Assert.Null(Mt5McpClient.ParseCloseProgress(Rows($"{{{Aggregate},\"close_volume\":0.3}}"), 5));
        // Two aggregate rows for the same position conflict, so neither is trusted.
        Assert.Null(Mt5McpClient.ParseCloseProgress(Rows($"{{{Aggregate},\"close_volume\":0.2}}", $"{{{Aggregate},\"close_volume\":0.1}}"), 5));
        Assert.Null(Mt5McpClient.ParseCloseProgress(Rows($"{{{Aggregate},\"close_volume\":0.2}}"), 6));
        // A full close without a close_time is rejected.
        Assert.Null(Mt5McpClient.ParseCloseProgress(Rows($"{{{Aggregate.Replace("\"close_time\":\"2026-03-02T09:00:00\",", "")},\"close_volume\":0.2}}"), 5));
    }

    [Fact]
    public void ParseDealCloseProgress_WeighsDealsAndRejectsConflictingCopies()
    {
        const string In1 = "{\"deal_id\":1,\"position_id\":9,\"entry\":\"in\",\"action\":\"SELL\",\"symbol\":\"XAUUSD\",\"volume\":0.1,\"price\":2000,\"open_time\":\"2026-03-02T08:00:00\"}";
        const string In2 = "{\"deal_id\":2,\"position_id\":9,\"entry\":\"in\",\"action\":\"SELL\",\"symbol\":\"XAUUSD\",\"volume\":0.3,\"price\":2004,\"open_time\":\"2026-03-02T08:05:00\"}";
        const string Out = "{\"deal_id\":3,\"position_id\":9,\"entry\":\"out\",\"action\":\"BUY\",\"symbol\":\"XAUUSD\",\"volume\":0.2,\"price\":1990,\"profit\":22,\"open_time\":\"2026-03-02T10:00:00\"}";
        // The same deal read twice in another key order counts once.
        const string OutCopy = "{\"open_time\":\"2026-03-02T10:00:00\",\"profit\":22,\"price\":1990,\"volume\":0.2,\"symbol\":\"XAUUSD\",\"action\":\"BUY\",\"entry\":\"out\",\"position_id\":9,\"deal_id\":3}";
        // In1 and In2 open 0.1 at 2000 and 0.3 at 2004, 0.4 in total. The open price is (0.1 ×
        // 2000 + 0.3 × 2004) / 0.4 = 2003. Out closes 0.2 of the 0.4, so the position is still
        // open.
        var result = Mt5McpClient.ParseDealCloseProgress(Rows(In1, In2, Out, OutCopy), 9);
        Assert.NotNull(result);
        Assert.Equal("SELL", result!.Side);
        Assert.Equal(2003, result.OpenPrice, 9);
        Assert.Equal(0.2, result.ClosedVolume, 9);
        Assert.False(result.Closed);
        // The profit of 22 is counted once, because OutCopy is the same deal 3.
        Assert.Equal(22, result.Profit);
        // The open time is the earliest in deal and the close time is the out deal's time.
        Assert.Equal(new DateTimeOffset(2026, 3, 2, 8, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(), result.OpenTime);
        Assert.Equal(new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(), result.CloseTime);
        // Two copies of deal 3 with different prices conflict, so the result is null.
        Assert.Null(Mt5McpClient.ParseDealCloseProgress(Rows(In1, Out, Out.Replace("1990", "1991")), 9));
        // An out_by entry is not accepted.
        Assert.Null(Mt5McpClient.ParseDealCloseProgress(Rows(In1, Out.Replace("\"out\"", "\"out_by\"")), 9));
        // With only In1, 0.1 was opened but 0.2 was closed, so the deals cannot add up.
        Assert.Null(Mt5McpClient.ParseDealCloseProgress(Rows(In1, Out), 9));
    }
}
