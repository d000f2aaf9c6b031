/*
 * Runs several user-facing jobs end to end against servers started in-process: the Eagle-Eye grid
 * strategy, calendar-follow settings, runs and orders, the market calendar page, the news list and
 * the About page's support contact. MT5-side tests share the class-fixture `StandInServer` through
 * an `Mt5McpConnection`. HTTP-side tests start their own `StandIn` app, fixed at `Wednesday` where
 * the market hours matter. Each test builds the real view models and services on those servers and
 * checks what they show or store. Temporary config files and SQLite databases get GUID names so
 * parallel runs do not collide, and the tests delete them where they end.
 */
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;
using AiTrader.Tests.Mcp;
using AiTrader.Tests.Server;
using AiTrader.ViewModels;
using Microsoft.Data.Sqlite;

namespace AiTrader.Tests.Jobs;

/// <summary>
/// Eagle-Eye strategy (J26), calendar follow with its orders (J27), market calendar (J39), news (J40) and the support
/// contact (J11), run with the
/// program's classes against the stand-ins. TradingStrategyViewModel, EagleEyeStrategyRunner and
/// CalendarFollowLiveRunner make DispatcherTimers in their constructors, which can't be made here, so
/// their steps are taken through the services they call.
/// </summary>
[Collection("session")]
public class StrategyAndInfoJobsTests(StandInServer mt5Server) : IClassFixture<StandInServer>
{
    // Wednesday 12:02 at UTC+8: the stand-in's market is open.
    private static readonly DateTimeOffset Wednesday = new(2025, 1, 8, 4, 2, 10, TimeSpan.Zero);

    [Fact]
    public async Task EagleEye_OpensTheFirstGridOrderOnce_AndTheStrategyCloseEndsIt()
    {
        // Connects on XAUUSD, so `mcp.Snapshot.Symbol`, which the close command uses later, is
        // XAUUSD.
        using var mcp = await mt5Server.ConnectAsync("XAUUSD");
        var mt5 = new Mt5Bridge(new AppSettings(), true, mcp);
        // A GUID-named temp file keeps this config away from any other run's Eagle-Eye config.
        var path = Path.Combine(Path.GetTempPath(), $"eagle-eye-{Guid.NewGuid():N}.json");
        var store = new EagleEyeConfigStore(mt5, path);
        const long magic = 20250777;
        // Creates the main config file first, so the saves that follow can write into it.
        store.EnsureMainConfigExists();
        // Buys only, a first order while fewer than 22 sells, an add or take-profit $1000 away.
        store.SaveEagleEye(new EagleEyeOptions { Direction = 0, NoBuySellCnt = 22, MagicNumber = magic, InitLots = 0.02, Interval1 = 100_000 });
        store.SaveUseStrategy(true);
        Assert.True(store.LoadUseStrategy());
        // Reads the options back from the store, so the engine gets what was persisted rather than
        // the object passed to Save.
        var options = store.LoadEagleEye();

        // Each decision first refreshes the snapshot, so positions opened or closed by the
        // previous step are visible. It then looks up the XAUUSD symbol info the engine needs.
        async Task<EagleEyeDecision?> DecideAsync()
        {
            Assert.True(await mcp.RefreshAsync());
            var symbols = await mcp.ReadAsync((c, t) => c.GetSymbolsAsync("XAUUSD", t));
            return EagleEyeStrategyEngine.Decide(mcp.Snapshot!, options, symbols.Single(s => s.Symbol == "XAUUSD"));
        }

        var first = await DecideAsync();
        // The first decision is a buy at InitLots (0.02), because the snapshot holds no position
        // with this magic yet.
        Assert.Equal(("BUY", 0.02), (first!.Action, first.Volume));
        // The runner's order form.
        var sent = await mcp.ExecuteAsync((c, t) => c.SendMarketOrderAsync("XAUUSD", true, first.Volume, null, null, "Eagle eye", t, magic));
        Assert.True(sent.Ok, sent.Message);
        Assert.Null(await DecideAsync());   // one buy stands: no second entry
        Assert.Single(mcp.Snapshot!.Positions, p => p.Magic == magic);

        // CloseStrategyAsync's command.
        var closed = await new TradeFlagWriter(mt5).WriteAsync(new TradeCommand
        {
            Action = "CLOSE", Symbol = mcp.Snapshot.Symbol, Source = "STRATEGY", MagicNumber = magic, Comment = "鹰眼稳定版1.3",
        }, default, "StrategyClose.flag");
        Assert.True(closed);
        Assert.True(await mcp.RefreshAsync());
        Assert.DoesNotContain(mcp.Snapshot!.Positions, p => p.Magic == magic);
        File.Delete(path);
    }

    [Fact]
    public async Task CalendarFollow_ReadsSessionAndStrategies_KeepsSettingsAndRunPerAccount_AndTheUnpaidAccountIsRefused()
    {
        // Signing up on the `StandIn` app yields settings that carry a session, which the
        // follow-session and strategy calls need.
        await using var server = await StandIn.StartAsync(Wednesday);
        var settings = await server.SignUpAsync("erin", "13800000041");
        using var api = new MarketAnalysisApiClient(settings);
        var session = await api.GetFollowSessionAsync(default);
        // The symbol is passed in lower case, and the catalog comes back as XAUUSD. This shows the
        // lookup does not depend on letter case.
        var catalog = await api.GetFollowStrategiesAsync("xauusd", default);
        Assert.Equal((session!.CustomerId, "XAUUSD"), (catalog!.CustomerId, catalog.Symbol));
        // A symbol the server offers no strategies for yields null rather than an empty catalog.
        Assert.Null(await api.GetFollowStrategiesAsync("USDJPY", default));

        var database = Path.Combine(Path.GetTempPath(), $"calendar-follow-{Guid.NewGuid():N}.db");
        var store = new CalendarFollowSettingsStore(database);
        // The account key combines the API base URL, the customer, the MT5 server name and the MT5
        // login. Settings and runs saved under one key are not visible under another, as the check
        // with login 1 shows.
        var account = CalendarFollowAccountKey.Create(settings.Auth.BaseUrl, session.CustomerId, "AiTrader-StandIn", 51_234_567);
        var saved = new CalendarFollowSavedSettings("XAUUSD", "XAUUSD", catalog.Strategies[0].Id, 0.01m, 300, 1000, 3);
        Assert.True(await store.SaveAsync(account, saved));
        Assert.False(await store.SaveAsync(account, saved with { Symbol = "EURUSD" }));   // the MT5 symbol is taken
        // Loading by the MT5 symbol returns exactly the record that was first saved. The rejected
        // EURUSD save left nothing behind.
        Assert.Equal(saved, await store.LoadAsync(account, "XAUUSD"));

        // The paper rules merge the catalog strategy with the saved settings. TotalLossPoints 1000
        // comes from the saved record's 1000, as the check after the restore shows.
        var rules = CalendarFollowPaperRules.FromStrategy(catalog.Strategies[0], saved);
        // Baseline starts the run from the server's latest XAUUSD analysis. It records that
        // analysis id as the last one seen, so only later analyses can trigger orders.
        var run = CalendarFollowSimulation.Baseline(new CalendarFollowPaperRun("XAUUSD", "XAUUSD", rules, false, 0, default, 0),
            (await api.GetFollowAnalysisAsync("XAUUSD", default))!);
        Assert.True(run.Running);
        await store.SaveLiveRunAsync(account, run);
        var restored = Assert.Single(await store.LoadLiveRunsAsync(account));
        Assert.Equal((true, run.LastAnalysisId, 1000), (restored.Running, restored.LastAnalysisId, restored.Rules.TotalLossPoints));
        Assert.Empty(await store.LoadLiveRunsAsync(account with { Mt5Login = 1 }));
        // Microsoft.Data.Sqlite pools connections, which keep the file open. The pools are cleared
        // so that File.Delete can remove the database.
        SqliteConnection.ClearAllPools();
        File.Delete(database);
    }

    [Fact]
    public async Task CalendarFollowOrder_IsOpenedHalfClosedAndReconciledFromDeals()
    {
        // The live runner's order steps (its DispatcherTimer aside) through the MCP client.
        using var mcp = await mt5Server.ConnectAsync("EURUSD");
        long account = mcp.Snapshot!.Account.Login;
        // The tag is "CF-" plus 23 hex characters, 26 characters in all. That is the shape
        // `IsCalendarPosition` accepts as a calendar order tag.
        string server = mcp.Snapshot.Account.Server, tag = "CF-" + Guid.NewGuid().ToString("N")[..23];

        var open = await mcp.ExecuteAsync((c, t) => c.RunCalendarOrderAsync(account, server, "EURUSD", true, 0.2m, 200, 300, tag, true, t));
        // The order counts as opened only when it was attempted, returned retcode 10009 and
        // produced a position id.
        Assert.True(open.Attempted && open.Retcode == 10009 && open.PositionId > 0, open.Message);
        await mcp.RefreshAsync();
        var position = mcp.Snapshot!.Positions.Single(p => p.Ticket == open.PositionId);
        // The opened position carries the calendar-follow magic and the tag as its comment. Either
        // one identifies it as a calendar position.
        Assert.Equal((Mt5McpClient.CalendarFollowMagic, tag), (position.Magic, position.Comment));

        // Closes 0.1 of the 0.2 lots, leaving half of the position open.
        var half = await mcp.ExecuteAsync((c, t) => c.CloseCalendarHalfAsync(account, server, position, 0.1, t));
        Assert.True(half.Ok, half.Message);
        // The close deal has an order of its own, so the deals are matched by their position.
        var (id, progress) = await mcp.ReadAsync((c, t) => c.ReadCalendarOrderHistoryAsync(account, "EURUSD", tag, 0, DateTime.UtcNow, t));
        Assert.Equal(open.PositionId, id);
        // After the half close the position is still open: 0.2 was opened and 0.1 is closed.
        Assert.Equal((false, 0.2, 0.1), (progress!.Closed, progress.Volume, progress.ClosedVolume));
    }

    [Fact]
    public async Task MarketCalendar_ListsTheServersSymbols_PagesHistoryBack_AndFollowsTheSelection()
    {
        await using var server = await StandIn.StartAsync(Wednesday);
        // Only the base URL is set and there is no sign-up, so the calendar and symbol calls must
        // work without a session.
        var settings = new AppSettings();
        settings.Auth.BaseUrl = server.Url;
        using var api = new MarketAnalysisApiClient(settings);
        // The page and the realtime panel share one `MarketCalendarSelection`, so picking a symbol
        // on the page also moves the panel.
        var selection = new MarketCalendarSelection(settings);
        using var page = new MarketCalendarPageViewModel(api, selection);

        Assert.True(await page.RefreshSymbolsAsync(default));
        // Symbols keep the order the server lists them in.
        Assert.Equal(["XAUUSD", "EURUSD"], page.Symbols);
        await page.RefreshAsync();
        Assert.Equal(MarketCalendarPageViewModel.PageSize, page.Rows.Count);
        // The newest row is the hour bar at 04:00 UTC, the hour in which the fixed time of
        // 04:02:10 falls.
        Assert.Equal(new DateTime(2025, 1, 8, 4, 0, 0, DateTimeKind.Utc), page.Rows[0].Time);
        await page.LoadMoreAsync();
        Assert.Equal(2 * MarketCalendarPageViewModel.PageSize, page.Rows.Count);
        // `LoadMoreAsync` appends the next older page, and rows continue hourly across the join.
        // Row 50 is one hour before row 49.
        Assert.Equal(page.Rows[49].Time.AddHours(-1), page.Rows[50].Time);

        // Picked while the page and the realtime panel's calendar are still loading: both load it
        // once the dropped loads end.
        using var panel = new MarketAnalysisViewModel(api, selection);
        // Both loads are started before the symbol changes, so each is overtaken by the new
        // selection while in flight.
        var loads = Task.WhenAll(page.RefreshAsync(), panel.RefreshAsync());
        // The symbol is set in lower case, and the shared selection stores it as EURUSD.
        page.SelectedSymbol = "eurusd";
        await loads;
        // The loads triggered by the selection finish after `loads` completes, so the test polls
        // until the page is idle and its first row is for EURUSD.
        await Poll.UntilAsync(() => !page.IsLoading && page.Rows.FirstOrDefault()?.H1?.Source.Symbol == "EURUSD");
        Assert.Equal("EURUSD", selection.SelectedSymbol);
        // The reload after the switch starts over at a single page rather than keeping the two
        // pages loaded earlier.
        Assert.Equal(MarketCalendarPageViewModel.PageSize, page.Rows.Count);
        Assert.False(panel.IsStale);
        Assert.All(panel.Items, item => Assert.Equal(("EURUSD", "H1"), (item.Source.Symbol, item.Source.Timeframe)));
        Assert.NotEmpty(panel.Summary);
    }

    [Fact]
    public async Task NewsFeed_ShowsTheServersNewsNewestFirst_AndNoneWithoutASession()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("frank", "13800000042");
        using var news = new NewsApiClient(settings);
        var errors = new List<string>();
        var vm = new NewsListViewModel(news, errors.Add);

        await vm.RefreshAsync();
        // The server has two news items, and the list shows them newest first.
        Assert.Equal(2, vm.Items.Count);
        Assert.True(vm.Items[0].PublishedAtUtc > vm.Items[1].PublishedAtUtc);

        // With the token cleared there is no session. `RefreshAsync` then empties the list without
        // reporting anything through the error callback.
        settings.Auth.Token = "";
        await vm.RefreshAsync();
        Assert.Empty(vm.Items);
        Assert.Empty(errors);
    }

    [Fact]
    public async Task About_ShowsTheServersSupportContact_AndNoneWithoutAClient()
    {
        await using var server = await StandIn.StartAsync();
        var settings = new AppSettings();
        settings.Auth.BaseUrl = server.Url;
        using var auth = new AuthApiClient(settings, new CredentialCrypto());
        var about = new AboutViewModel();

        await about.LoadSupportWeChatAsync(auth);
        // The support contact comes from the server through the auth client.
        Assert.Equal(("aitrader-standin", true), (about.SupportWeChat, about.HasSupportWeChat));
        // With no client, the contact is cleared and `HasSupportWeChat` turns false.
        await about.LoadSupportWeChatAsync(null);
        Assert.False(about.HasSupportWeChat);
    }
}
