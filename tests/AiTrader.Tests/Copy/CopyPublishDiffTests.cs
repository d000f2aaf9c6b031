/*
 * Tests CopyPublishDiff, which turns the account's positions into the snapshots a leader
 * publishes, decides whether the snapshot set changed enough to publish again, and builds the
 * publish request.
 */
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.Tests.Copy;

public class CopyPublishDiffTests
{
    /// <summary>
    /// OpenTime 1_767_225_600 is in Unix seconds, and the test expects it to read as 2026-01-01
    /// 00:00 UTC.
    /// </summary>
    private static PositionInfo Position(long ticket, string symbol = "EURUSD.m", string type = "BUY",
        long magic = 0, string? comment = "AI Order", double volume = 0.1, double sl = 0, double profit = 0) => new()
    {
        Ticket = ticket, Symbol = symbol, Type = type, Magic = magic, Comment = comment,
        Volume = volume, PriceOpen = 1.1, Sl = sl, Profit = profit, OpenTime = 1_767_225_600
    };

    [Fact]
    public void Extract_PublishesOwnPositionsOnly()
    {
        var mirrorComment = CopyOrderIdentity.CommentFor("ABC123", 77);
        // Only position 1 passes. Position 2 is a mirror by magic, 3 by comment and 4 by the
        // caller's ticket set. XAUUSD is outside the whitelist, and BUY_LIMIT is a pending order.
        // "EURUSD.m" still matches the whitelist entry "EURUSD".
        var snapshots = CopyPublishDiff.Extract(
            [
                Position(1),
                Position(2, magic: CopyMagic.FromSeq(3)),            // mirrored by magic
                Position(3, comment: mirrorComment),                 // mirrored by comment
                Position(4),                                         // mirrored by the caller's ticket set
                Position(5, symbol: "XAUUSD"),                       // outside the whitelist
                Position(6, type: "BUY_LIMIT"),
            ],
            "EURUSD, GBPUSD", new HashSet<long> { 4 });

        var only = Assert.Single(snapshots);
        Assert.Equal(1, only.Ticket);
        // The default "AI Order" comment is reported with its own source label.
        Assert.Equal("AI下单", only.Source);
        Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), only.OpenedAtUtc);
    }

    [Fact]
    public void NeedsPublish_OnTradeChangesButNotOnProfit_AndRequestAutoClosesFollowers()
    {
        var before = CopyPublishDiff.Extract([Position(1), Position(2)], null);
        // Called with false and an empty previous set, it asks for a publish.
        Assert.True(CopyPublishDiff.NeedsPublish(false, [], before));
        // A change in profit alone needs no publish. A change in stop, a change in volume or a
        // closed position does.
        Assert.False(CopyPublishDiff.NeedsPublish(before, CopyPublishDiff.Extract([Position(1, profit: 5), Position(2)], null)));
        Assert.True(CopyPublishDiff.NeedsPublish(before, CopyPublishDiff.Extract([Position(1, sl: 1.09), Position(2)], null)));
        Assert.True(CopyPublishDiff.NeedsPublish(before, CopyPublishDiff.Extract([Position(1, volume: 0.05), Position(2)], null)));
        Assert.True(CopyPublishDiff.NeedsPublish(before, CopyPublishDiff.Extract([Position(1)], null)));

        // Every position gets AutoCloseFollower set even though the request's
        // AutoCloseMissingPositions is false, and the tickets keep their input order.
        var request = CopyPublishDiff.ToRequest(before, 12345, 1000, 990, autoCloseMissingPositions: false);
        Assert.Equal(12345, request.Mt5Account);
        Assert.False(request.AutoCloseMissingPositions);
        Assert.All(request.Positions, p => Assert.True(p.AutoCloseFollower));
        Assert.Equal([1L, 2L], request.Positions.Select(p => p.Ticket));
    }
}
