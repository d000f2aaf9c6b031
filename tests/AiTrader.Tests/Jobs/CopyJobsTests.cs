using AiTrader.Protocol;
using AiTrader.Services;
using AiTrader.Tests.Server;
using AiTrader.ViewModels;
using AiTrader.ViewModels.Profile;

namespace AiTrader.Tests.Jobs;

/// <summary>
/// Copy-trading jobs through the program's view models as App joins them, against the vendor-server
/// stand-in: publishing and the publisher profile (J31, J32, with what the square shows, J28, J29),
/// following a signal source (its mirror), and the profit/loss and performance pages (J37, J38).
/// </summary>
[Collection("session")]
public sealed class CopyJobsTests : IDisposable
{
    /// <summary>
    /// A new GUID per test-class instance keeps one test's account store from being read by
    /// another.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "aitrader-jobs-copy-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Guarded because the folder may never be created, as in the tests that build no
        // AccountConfigStore; recursive because the store may leave files in it.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Publishing_IsRefusedUnpaid_ThenTheSourceAndProfileReachTheSquare_AndStopEndsIt()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("pub", "13800000031");
        var accounts = new AccountConfigStore(_dir);
        var local = new CopyLocalState(accounts);
        var gate = new TradeModeGate();
        using var api = new CopyTradingApiClient(settings);
        var billing = new BillingService(new AuthApiClient(settings, new CredentialCrypto()));
        var blocked = new List<string>();
        // As App builds it, less the CopyPublisher, whose heartbeat DispatcherTimer can't be created here.
        var publish = new PublishSignalViewModel(settings, api, local, null, accounts, new SymbolTablePoller(new Mt5Bridge(settings)),
            () => 5001, billing, _ => { }, () => { }, gate, _ => { })
        {
            // NotifyPublishBlocked collects the refusal checked below, and ConfirmStopPublish
            // answers yes so the last toggle stops without a dialog. The whitelist's full-width
            // comma and space come back from the square as "XAUUSD,EURUSD".
            NotifyPublishBlocked = blocked.Add, ConfirmStopPublish = _ => true, SignalName = "Gold Trend", SymbolWhitelist = "XAUUSD， EURUSD",
        };

        // The unpaid account is refused at the activation check; no signal source is made.
        await publish.TogglePublishAsync();
        // Exactly one notice is expected, and it must mention "激活".
        Assert.Contains("激活", Assert.Single(blocked));
        // Neither the gate nor the local state may switch on when the activation check refuses.
        Assert.False(gate.LeadActive || local.LeadEnabled);
        Assert.Empty((await api.GetMyLeadersAsync())!);

        // The test's own call activates the account.
        server.State.SetAccount("pub", 0, DateTime.UtcNow.AddDays(30));
        // After activation the same toggle now publishes, so both flags turn on.
        await publish.TogglePublishAsync();
        Assert.True(gate.LeadActive && local.LeadEnabled);

        // SaveCommand.Execute returns before the save finishes, so the ProfileSaved event feeds a
        // TaskCompletionSource the test awaits, with a 30 s timeout so a lost event fails instead
        // of hanging.
        var profile = new MyPublisherProfileViewModel(api, _ => { }, _ => Task.CompletedTask);
        var saved = new TaskCompletionSource();
        profile.ProfileSaved += () => saved.TrySetResult();
        await profile.ReloadAsync();
        Assert.Equal("Gold Trend", Assert.Single(profile.Signals).Nickname);
        (profile.StyleDescription, profile.PriceText) = ("只做黄金趋势", "300");
        profile.SaveCommand.Execute(null);
        await saved.Task.WaitAsync(TimeSpan.FromSeconds(30));

        // What another account sees in the square; subscribing to the publisher is refused it unpaid.
        using var follower = new CopyTradingApiClient(await server.SignUpAsync("fol", "13800000032"));
        // The price of 300 comes from the PriceText "300" saved on the profile.
        var card = Assert.Single((await follower.GetLeaderCardsAsync())!);
        Assert.Equal(("Gold Trend", "XAUUSD,EURUSD", 300m), (card.Nickname, card.Symbols, card.PriceBullPerMonth));
        var publisher = Assert.Single((await follower.GetPublisherCardsAsync(null, null, null, 500, null))!);
        Assert.Equal(("只做黄金趋势", 300m), (publisher.StyleDescription, publisher.PriceBullPerMonth));
        // The follower is unpaid, so the call yields no result and the refusal text.
        Assert.Equal((null, "余额不足，请先充值"), await follower.SubscribePublisherWithErrorAsync(publisher.PublisherCustomerId));

        // The third toggle stops publishing. The source stays in the publisher's list but
        // disabled, drops out of the square, and the gate allows following again.
        await publish.TogglePublishAsync();
        Assert.False(gate.LeadActive || local.LeadEnabled);
        Assert.True(gate.CanEnableFollow);
        Assert.False(Assert.Single((await api.GetMyLeadersAsync())!).Enabled);
        Assert.Empty((await follower.GetLeaderCardsAsync())!);
    }

    [Fact]
    public async Task Following_IsRefusedUnpaid_ThenTheMirrorCarriesTheLeadersPositionsAndCloses()
    {
        await using var server = await StandIn.StartAsync();
        using var leader = new CopyTradingApiClient(await server.SignUpAsync("lead", "13800000021"));
        using var follower = new CopyTradingApiClient(await server.SignUpAsync("fol", "13800000022"));
        var opened = server.Clock.Now.UtcDateTime.AddMinutes(-5);
        CopyPositionDto Position(long ticket, string side) => new()
        {
            Ticket = ticket, Symbol = "XAUUSD", Side = side, Volume = 0.2, OpenPrice = 2350, Sl = 2340, Tp = 2380, OpenedAtUtc = opened,
        };

        // Enabling the leader for MT5 account 5001 returns the share code. The follower uses it
        // for every call below.
        var code = (await leader.SetEnabledAsync(true, 5001))!.Card.ShareCode;
        var published = await leader.PublishAsync(new CopyPublishRequest
        {
            Mt5Account = 5001, Balance = 1000, Equity = 1000, Positions = [Position(1, "BUY"), Position(2, "SELL")],
        });
        Assert.True(published.Ok);
        Assert.Contains(await follower.GetLeaderCardsAsync(), c => c.ShareCode == code && c.Online);

        var (refused, error) = await follower.SubscribeWithErrorAsync(new CopySubscribeRequest { ShareCode = code });
        Assert.Equal((null, "余额不足，请先充值"), (refused, error));
        // Before any subscription the mirror still answers, but with no subscription and no
        // positions.
        var unsubscribed = await follower.GetMirrorAsync(code);
        Assert.Null(unsubscribed!.Subscription);
        Assert.Empty(unsubscribed.Positions);

        // The test's own call pays the follower; no route of the stand-in can.
        server.State.SetAccount("fol", 5m, null);
        var (subscribed, _) = await follower.SubscribeWithErrorAsync(new CopySubscribeRequest { ShareCode = code });
        Assert.Equal(code, subscribed!.Subscription!.LeaderShareCode);
        var mirror = await follower.GetMirrorAsync(code);
        // Both published positions are mirrored with their open price of 2350.
        Assert.Equal([(1L, "BUY", 2350.0), (2L, "SELL", 2350.0)], mirror!.Positions.Select(p => (p.Ticket, p.Side, p.OpenPrice)));

        // Ticket 2 is left out and AutoCloseMissingPositions is set. The mirror keeps ticket 1
        // open and stamps ticket 2 as closed.
        published = await leader.PublishAsync(new CopyPublishRequest
        {
            Mt5Account = 5001, Balance = 1000, Equity = 1000, AutoCloseMissingPositions = true, Positions = [Position(1, "BUY")],
        });
        Assert.Equal(1, published.FollowerCount);
        mirror = await follower.GetMirrorAsync(code);
        Assert.Null(mirror!.Positions.Single(p => p.Ticket == 1).ClosedAtUtc);
        Assert.NotNull(mirror.Positions.Single(p => p.Ticket == 2).ClosedAtUtc);

        var before = mirror.Subscription!.EffectiveFromUtc;
        // Moving the clock one minute makes the reset's new start strictly later. With the same
        // time, the check below would fail.
        server.Clock.Now = server.Clock.Now.AddMinutes(1);
        Assert.True((await follower.ResetFollowFromAsync(code)).Ok);
        Assert.True((await follower.GetMirrorAsync(code))!.Subscription!.EffectiveFromUtc > before);
        Assert.True(await follower.SetFavoriteAsync(code, true));
        Assert.Equal(code, Assert.Single((await follower.GetFavoritesAsync())!).ShareCode);
        // Deleting a source that still has followers removes it; the followers keep their positions.
        Assert.True((await leader.DeleteLeaderAsync(code)).Ok);
        // Once the source is deleted, the follower's mirror lookup returns null.
        Assert.Null(await follower.GetMirrorAsync(code));
    }

    [Fact]
    public async Task ProfitLossAndPerformancePages_ShowTheCurrentAccountsUploadedHistory()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("carl", "13800000033");
        using var sync = new SyncApiClient(settings);
        using var copy = new CopyTradingApiClient(settings);
        // Trade 1 closes one hour after this time and trade 2 thirty hours after it, so the two
        // closes fall on different days.
        var day = DateTime.UtcNow.Date.AddDays(-5).AddHours(10);
        Mt5HistoryTrade Trade(long position, double profit, int hours) => new()
        {
            Mt5Account = 9001, PositionId = position, Symbol = "XAUUSD", Side = "BUY", Volume = 0.1, Profit = profit,
            Costs = new Mt5TradingCosts(-0.5, 0), OpenedAtUtc = day, ClosedAtUtc = day.AddHours(hours),
        };
        // The balance upload is for the same account 9001 as the trades.
        Assert.True(await sync.UploadMt5AccountBalanceAsync(new Mt5AccountBalanceSnapshot(9001, 1000, "USD", day), default));
        Assert.NotNull(await sync.UploadMt5HistoryAsync([Trade(1, 30, 1), Trade(2, -10, 30)], default));

        // Both pages open on the connected MT5 account, as App hands it.
        var profitLoss = new ProfitLossViewModel(copy, () => 9001);
        await profitLoss.EnterAsync();
        Assert.Equal(("", 9001L), (profitLoss.ErrorText, profitLoss.SelectedAccount!.Mt5Account));
        var group = Assert.Single(profitLoss.Groups);
        Assert.Equal(2, group.TradeCount);
        // Each profit includes the -0.5 cost: 30 - 0.5 = 29.5 and -10 - 0.5 = -10.5. After the
        // reverse they are in close order, so the page lists the later day first.
        Assert.Equal([(1, 29.5), (1, -10.5)], group.Rows.Select(r => (r.TradeCount, r.Row.Profit)).Reverse());
        profitLoss.IsMonth = true;
        // Setting IsMonth reloads asynchronously, so the test polls until the chart title changes.
        await Poll.UntilAsync(() => profitLoss.Groups.FirstOrDefault()?.ChartTitle == "每月盈亏");
        Assert.Single(Assert.Single(profitLoss.Groups).Rows);

        var performance = new PersonalPerformanceViewModel(copy, () => 9001);
        await performance.EnterAsync();
        Assert.Equal("", performance.ErrorText);
        // The two trades, one with profit and one with a loss, give the counts 2, 1 and 1 and the
        // 50.0% share.
        Assert.Equal(["2 笔", "1 笔", "1 笔", "50.0%"], performance.Metrics.Take(4).Select(m => m.Value));
        // Position 2, which closed later, is listed first.
        Assert.Equal([2L, 1L], performance.Orders.Select(o => o.Ticket));
        Assert.Equal(2, performance.Growth.Count);
    }
}
