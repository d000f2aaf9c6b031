using AiTrader.Services;

namespace AiTrader.Tests.Server;

/// <summary>A publisher's positions reach a subscribed follower's mirror; the unpaid follower is refused.</summary>
[Collection("session")]
public class CopyJobsTests
{
    [Fact]
    public async Task PublishedPositions_AreTheSubscribedFollowersMirror_AndAnUnpaidFollowerIsRefused()
    {
        await using var server = await StandIn.StartAsync();
        using var leader = new CopyTradingApiClient(await server.SignUpAsync("lead", "13800000021"));
        using var follower = new CopyTradingApiClient(await server.SignUpAsync("fol", "13800000022"));
        var opened = server.Clock.Now.UtcDateTime.AddMinutes(-5);
        CopyPositionDto Position(long ticket, string side) => new()
        {
            Ticket = ticket, Symbol = "XAUUSD", Side = side, Volume = 0.2, OpenPrice = 2350, Sl = 2340, Tp = 2380, OpenedAtUtc = opened,
        };

        var code = (await leader.SetEnabledAsync(true, 5001))!.Card.ShareCode;
        var published = await leader.PublishAsync(new CopyPublishRequest
        {
            Mt5Account = 5001, Balance = 1000, Equity = 1000, Positions = [Position(1, "BUY"), Position(2, "SELL")],
        });
        Assert.True(published.Ok);
        Assert.Contains(await follower.GetLeaderCardsAsync(), c => c.ShareCode == code && c.Online);

        var (refused, error) = await follower.SubscribeWithErrorAsync(new CopySubscribeRequest { ShareCode = code });
        Assert.Equal((null, "余额不足，请先充值"), (refused, error));
        var unsubscribed = await follower.GetMirrorAsync(code);
        Assert.Null(unsubscribed!.Subscription);
        Assert.Empty(unsubscribed.Positions);

        // The test's own call pays the follower; no route of the stand-in can.
        server.State.SetAccount("fol", 5m, null);
        var (subscribed, _) = await follower.SubscribeWithErrorAsync(new CopySubscribeRequest { ShareCode = code });
        Assert.Equal(code, subscribed!.Subscription!.LeaderShareCode);
        var mirror = await follower.GetMirrorAsync(code);
        Assert.Equal([(1L, "BUY", 2350.0), (2L, "SELL", 2350.0)], mirror!.Positions.Select(p => (p.Ticket, p.Side, p.OpenPrice)));

        published = await leader.PublishAsync(new CopyPublishRequest
        {
            Mt5Account = 5001, Balance = 1000, Equity = 1000, AutoCloseMissingPositions = true, Positions = [Position(1, "BUY")],
        });
        Assert.Equal(1, published.FollowerCount);
        mirror = await follower.GetMirrorAsync(code);
        Assert.Null(mirror!.Positions.Single(p => p.Ticket == 1).ClosedAtUtc);
        Assert.NotNull(mirror.Positions.Single(p => p.Ticket == 2).ClosedAtUtc);

        var before = mirror.Subscription!.EffectiveFromUtc;
        server.Clock.Now = server.Clock.Now.AddMinutes(1);
        Assert.True((await follower.ResetFollowFromAsync(code)).Ok);
        Assert.True((await follower.GetMirrorAsync(code))!.Subscription!.EffectiveFromUtc > before);
        Assert.True(await follower.SetFavoriteAsync(code, true));
        Assert.Equal(code, Assert.Single((await follower.GetFavoritesAsync())!).ShareCode);
        // Deleting a source that still has followers removes it; the followers keep their positions.
        Assert.True((await leader.DeleteLeaderAsync(code)).Ok);
        Assert.Null(await follower.GetMirrorAsync(code));
    }
}
