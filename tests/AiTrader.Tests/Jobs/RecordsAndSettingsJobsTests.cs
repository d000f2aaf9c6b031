using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;
using AiTrader.Tests.Mcp;
using AiTrader.Tests.Server;
using AiTrader.ViewModels;
using UglyToad.PdfPig;

namespace AiTrader.Tests.Jobs;

/// <summary>
/// Journal and MT5 history sync, closed-order history, market data and account config, run through the
/// program's classes joined as App.OnStartup joins them, against the server and MT5 terminal stand-ins.
/// </summary>
[Collection("ai-log-db")]
public sealed class RecordsAndSettingsJobsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own data folder, and Dispose
    /// puts XDG_DATA_HOME back and deletes that folder.
    /// </summary>
    private readonly DataHome _home = new();

    public void Dispose() => _home.Dispose();

    /// <summary>The MT5 terminal stand-in on a free port, and the program's connection to it.</summary>
    private sealed class Terminal : IAsyncDisposable
    {
        private readonly StandInServer _server = new();

        /// <summary>
        /// The connection gets a factory for its clients rather than a single client.
        /// </summary>
        public Mt5McpConnection Mcp { get; } = new(() => new Mt5McpClient());

        public static async Task<Terminal> StartAsync()
        {
            var terminal = new Terminal();
            // Endpoint is set only by InitializeAsync, so the server is started before any
            // ConnectAsync builds a config from it.
            await terminal._server.InitializeAsync();
            return terminal;
        }

        public async Task ConnectAsync(string symbol) => Assert.True(await Mcp.ConnectAsync(_server.Config(symbol)));

        /// <summary>
        /// Snapshot is read with the null-forgiving operator, so this is only used after
        /// ConnectAsync has succeeded.
        /// </summary>
        public long Login => Mcp.Snapshot!.Account.Login;

        /// <summary>A buy market order, as a trader places it by hand in MT5.</summary>
        public async Task<long> OpenAsync(double volume)
        {
            // Sends no stop loss, no take profit and an empty comment, like a plain order placed
            // by hand.
            var opened = await Mcp.ExecuteAsync((c, t) => c.SendMarketOrderAsync("EURUSD", true, volume, null, null, "", t));
            Assert.True(opened.Ok, opened.Message);
            // Refreshes after the order so the connection's snapshot, which the bridge and poller
            // read, already holds the new position when the ticket is returned.
            Assert.True(await Mcp.RefreshAsync());
            return opened.PositionTicket;
        }

        public async Task CloseAsync(long ticket)
        {
            var closed = await Mcp.ExecuteAsync((c, t) => c.ClosePositionAsync("EURUSD", ticket, 0, t));
            Assert.True(closed.Ok, closed.Message);
            Assert.True(await Mcp.RefreshAsync());
        }

        public async ValueTask DisposeAsync()
        {
            Mcp.Dispose();
            await _server.DisposeAsync();
        }
    }

    [Fact]
    public async Task Journal_RecordsLiveAndOfflineCloses_UploadsThem_AndAnotherMachineSyncsThemAndExportsThePdf()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("jo", "13800000061");
        await using var terminal = await Terminal.StartAsync();
        await terminal.ConnectAsync("EURUSD");
        // The poller is made without its constructor and knows only the bridge, so it reads MT5
        // status only when ticked.
        var mt5 = new Mt5Bridge(settings, true, terminal.Mcp);
        var poller = Timerless.Poller(mt5);
        var scheduler = Timerless.Bare<AnalysisScheduler>();
        var repo = new AnalysisLogRepository();
        repo.EnsureCreated();
        var fills = new TradeFillDetector(poller, scheduler);
        var journal = new AnalysisLogAdapter(scheduler, repo, poller, settings, fills, mt5);
        using var sync = new SyncService(new SyncApiClient(settings), repo, poller, fills);
        // Each close the journal persists triggers an upload, and the offline reconciler below
        // gets the same upload callback.
        journal.OnClosePersisted = () => sync.UploadPendingAsync(default);
        var offline = new OfflineCloseReconciler(mt5, repo, poller, () => sync.UploadPendingAsync(default));

        // An earlier session recorded a position that closed while the program was off; another is open now.
        var earlier = await terminal.OpenAsync(0.1);
        await terminal.CloseAsync(earlier);
        // The earlier position has a trade row but no close row, so it looks like a position that
        // closed while the program was off.
        repo.InsertTrade(new TradeRecord
        {
            Mt5Account = terminal.Login, Ticket = earlier, Symbol = "EURUSD", Side = "BUY", Volume = 0.1,
            OpenPrice = 1.1, OpenedAtUtc = DateTime.UtcNow.AddMinutes(-1),
        });
        var live = await terminal.OpenAsync(0.2);
        // The reconciler is armed before the tick, and the wait ends once the earlier ticket no
        // longer counts as open without a close.
        offline.ArmOnce();
        Timerless.Tick(poller);
        await Poll.UntilAsync(() => repo.OpenTradesWithoutClose(terminal.Login).All(t => t.Ticket != earlier));
        // The scheduler's risk close names the reason of the position it closes, not of a later one
        // closed by hand.
        var risked = await terminal.OpenAsync(0.1);
        Timerless.Tick(poller);
        // A field-like event keeps its delegate in a private field with the event's name, so
        // reading that field from the bare scheduler lets the test call the handlers the adapter
        // subscribed. The ! fails if no handler is attached.
        T Raised<T>(string name) => (T)typeof(AnalysisScheduler).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(scheduler)!;
        // The risk close is raised before the risked position closes. The next tick comes before
        // the live position is closed by hand, so DAILY_LOSS should attach only to the risked
        // ticket and the live one stays MANUAL.
        Raised<Action<TradeCommand>>(nameof(AnalysisScheduler.TradeSent))(new TradeCommand { Action = "CLOSE", Symbol = "EURUSD", Source = "RISK", Comment = "风控强制平仓: DAILY_LOSS" });
        await terminal.CloseAsync(risked);
        Timerless.Tick(poller);
        await terminal.CloseAsync(live);

        using var reader = new SyncApiClient(settings);
        SyncHistoryResponse? stored = null;
        // Each check ticks the poller so detection and uploads go on, and it stops once the server
        // holds three closes.
        await Poll.UntilAsync(async () => (stored = await reader.HistoryAsync(null, 1, 50))!.Closes.Count == 3, () => Timerless.Tick(poller));
        // The expected list is in opening order, and it matches the sorted tickets only if the
        // terminal numbers tickets in increasing order.
        Assert.Equal([earlier, live, risked], stored!.Trades.Select(t => t.Ticket).Order());
        Assert.Equal([(earlier, "OFFLINE"), (live, "MANUAL"), (risked, "DAILY_LOSS")], stored.Closes.Select(c => (c.Ticket, c.CloseReason)).Order());
        Assert.All(stored.Closes, c => Assert.True(c.ClosePrice > 0 && c.RealizedProfit is not null && c.TradeGuid is not null));
        // A scheduled round while flat: its run goes up at once, and AI-2's verdict, which comes later, follows it.
        var at = DateTime.UtcNow;
        // This raises a flat-market analysis with a buy decision. The later RiskCompleted must
        // update that same uploaded analysis, not add a second one.
        Raised<Action<AiDecision, AnalysisInput>>(nameof(AnalysisScheduler.AnalysisRecorded))(new AiDecision { DecisionRaw = "buy", Confidence = 80 },
            new AnalysisInput(new AnalysisMarketSnapshot(terminal.Login, "EURUSD", 5, at, at, []) { SourceId = "mcp-local" }, new AnalysisPromptSnapshot(1, "M5", "分析", "风控", "监控")));
        await Poll.UntilAsync(async () => (await reader.HistoryAsync(null, 1, 50))!.Analyses.Count == 1, () => Timerless.Tick(poller));
        Raised<Action<RiskReview>>(nameof(AnalysisScheduler.RiskCompleted))(new RiskReview { Verdict = RiskVerdict.Approve, RiskLevel = "low", Reason = "趋势一致" });
        await Poll.UntilAsync(async () => (await reader.HistoryAsync(null, 1, 50))!.Analyses.Single().RiskVerdict == "APPROVE", () => Timerless.Tick(poller));

        // A second machine: the history dialog's sync button downloads the three, and its export writes them.
        _home.Use("second");
        var second = new AnalysisLogRepository();
        second.EnsureCreated();
        using var download = new SyncService(new SyncApiClient(settings), second);
        // The view model gets the download as a delegate, so its sync button runs
        // DownloadOnceAsync against the second repository.
        var history = new HistoryOrdersViewModel(second, terminal.Login, download.DownloadOnceAsync, second.ListClosedOrderMt5Accounts());
        Assert.True(history.IsEmpty);
        history.SyncCommand.Execute(null);
        await Poll.UntilAsync(() => !history.IsSyncing && history.TotalCount == 3);
        var pdf = Path.Combine(_home.Root, "history.pdf");
        // QuestPDF needs a license type set before it generates a document.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        history.ExportRequested += (rows, from, to, account) => HistoryOrdersPdfExporter.Export(pdf, rows, account, from, to, DateTime.Now);
        history.ExportCommand.Execute(null);
        // The file is opened right after ExportCommand runs, so the export handler must have
        // written it synchronously.
        using var document = PdfDocument.Open(pdf);
        var text = string.Join("\n", document.GetPages().Select(p => p.Text));
        Assert.Contains(earlier.ToString(), text);
        Assert.Contains(live.ToString(), text);
        Assert.Contains("共 3 条", text);
    }

    [Fact]
    public async Task Mt5History_TheBalanceAndTheProfile_ReachTheServer_AndTheHistoryTheLocalJournal()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("kim", "13800000062");
        await using var terminal = await Terminal.StartAsync();
        var repo = new AnalysisLogRepository();
        repo.EnsureCreated();
        var syncApi = new SyncApiClient(settings);
        var mt5 = new Mt5Bridge(settings, true, terminal.Mcp);
        var poller = Timerless.Poller(mt5);
        var log = new List<string>();
        // Made before the first connect, as App.OnStartup makes them.
        using var history = new Mt5HistorySyncService("kim", terminal.Mcp, syncApi);
        history.Changed += status => log.Add(status.ToString());
        using var balance = new Mt5AccountBalanceSyncService(poller, syncApi, log.Add);
        using var profile = new Mt5AccountProfileSyncService(terminal.Mcp, syncApi);
        await terminal.ConnectAsync("EURUSD");
        var ticket = await terminal.OpenAsync(0.1);
        await terminal.CloseAsync(ticket);

        // One tick gives the balance service a poller status to upload.
        Timerless.Tick(poller);
        await history.FirstConnectedAsync();

        // The server keeps each user's accounts keyed by MT5 login.
        var account = server.State.Users.Single().Accounts[terminal.Login];
        await Poll.UntilAsync(() => account.Profile is not null && account.Balance is not null);
        Assert.Equal(("AiTrader-StandIn", (double?)100, "USD"), (account.Profile!.Server, account.Profile.Leverage, account.Balance!.Currency));
        // The collected status and error log is shown as the failure message if no history row
        // reached the server.
        Assert.True(Assert.Single(account.History.Values).PositionId > 0, string.Join("\n", log));
        var row = Assert.Single(repo.QueryRealtimeClosedOrders(terminal.Login, null, null, 1, 20).Rows);
        Assert.Equal((ticket, "EURUSD", 0.1), (row.Ticket, row.Symbol, row.Volume));
        Assert.NotNull(row.RealizedProfit);

        // The profit/loss page (J37) as App builds it: opening balance and percent from the local balance history.
        using var copy = new CopyTradingApiClient(settings);
        // The page is built with a local calculator that takes opening balances from the history
        // service's local balances and the rest from the copy-trading API.
        var profitLoss = new ProfitLossViewModel(copy, () => terminal.Login,
            new ProfitLossLocalCalculator(history.GetLocalBalancesAsync!, (a, p, f, t, ct) => copy.GetProfitLossAsync(a, p, f, t, ct)).FillAsync);
        await profitLoss.EnterAsync();
        var day = Assert.Single(Assert.Single(profitLoss.Groups).Rows);
        // An empty ErrorText means the page loaded. The opening balance of 10,000 comes from the
        // local balance history.
        Assert.Equal(("", 10_000.0), (profitLoss.ErrorText, day.Row.OpeningBalance));
        // The percent is profit over an opening balance of 10,000, times 100, which is profit /
        // 100. For example, a profit of 25 gives 0.25, checked to 6 decimal places.
        Assert.Equal(day.Row.Profit / 100, day.Row.ProfitPercent!.Value, 6);
    }

    [Fact]
    public async Task MarketData_ComesFromTheConnectedTerminal_ElseTheServer_WithHistoryBackfilledFromEach()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("lu", "13800000063");
        await using var terminal = await Terminal.StartAsync();
        await terminal.ConnectAsync("XAUUSD");
        var mt5 = new Mt5Bridge(settings, true, terminal.Mcp);
        using var api = new MarketDataApiClient(settings);
        // The bar cache lives under the test's data root, so it is deleted with that root.
        var cache = new ServerMarketCache(Path.Combine(_home.Root, "bars.db"));
        var symbol = new CurrentMarketSymbol();
        symbol.Set("XAUUSD");
        var sync = new MarketDataSyncService(api, new EaMarketDataCollector(mt5, Timerless.Poller(mt5)), cache, symbol, true);
        var errors = new List<string>();
        sync.Error += errors.Add;
        try
        {
            sync.Start();
            // The first fresh batch has to come from the connected terminal, as the SourceId check
            // below confirms.
            await sync.WaitForFreshBatchAsync("XAUUSD", CancellationToken.None);
            var local = cache.ReadBatch("XAUUSD")!;
            Assert.Equal(EaMarketDataCollector.SourceId, local.SourceId);
            Assert.Null(cache.ReadHistoryCoverage(local, "M1"));   // history waits for the first render
            sync.EnableHistory();
            await Poll.UntilAsync(() => cache.ReadHistoryCoverage(local, "M1") is not null);

            // After the disconnect the sync should switch to the server, and the wait also needs
            // the symbol to be ready again.
            terminal.Mcp.Disconnect();
            await Poll.UntilAsync(() => cache.ReadBatch("XAUUSD")!.SourceId != EaMarketDataCollector.SourceId && sync.IsReady("XAUUSD"));
            var remote = cache.ReadBatch("XAUUSD")!;
            await Poll.UntilAsync(() => cache.ReadHistoryCoverage(remote, "M5") is not null);
            // Backfilled server history must start before the first bar of the current batch, so
            // the coverage reaches back past what the batch holds.
            Assert.True(cache.ReadHistoryCoverage(remote, "M5")!.Value.From < remote.Timeframes[0].Bars[0].OpenTime, string.Join("\n", errors));
        }
        finally
        {
            // Stop runs in finally so the sync's work ends even when an assertion fails.
            sync.Stop();
        }
    }

    [Fact]
    public async Task AccountConfig_UploadedAtExit_IsOfferedToAnotherMachine_AndAppliedThere()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("mo", "13800000064");
        using var client = new AccountConfigApiClient(settings);
        // Account 1001 has no stored config yet.
        var none = await client.MetaAsync(1001);
        Assert.False(none!.Exists);
        // With nothing on the server and a local version of 0, the decision is anything but a
        // prompt.
        Assert.NotEqual(ConflictDecision.Prompt, AccountConfigConflict.Decide(none.Exists, none.Version, 0));

        // The first machine saves the account's settings and uploads them at exit (App.Cleanup).
        var first = new AccountConfigStore(Path.Combine(_home.Root, "first-accounts"));
        first.Activate("mo", 1001);
        settings.RiskControl.DailyMaxTrades = 7;
        settings.Trading.Volume = 0.3;
        first.Save(settings);
        var uploaded = await client.UploadAsync(first.BuildUpload());
        // The first store records the server's version and time, so its sync state matches what it
        // uploaded.
        first.UpdateSync(uploaded!.Version, uploaded.UpdatedAtUtc);

        // The second machine binds the login (App.onboardConfigSyncAsync) and takes the server's copy.
        var local = new AppSettings();
        var second = new AccountConfigStore(Path.Combine(_home.Root, "second-accounts"));
        second.Activate("mo", 1001);
        second.LoadInto(local);
        var meta = await client.MetaAsync(1001);
        // The second store has not synced, so its version differs from the server's, and the user
        // is asked.
        Assert.Equal(ConflictDecision.Prompt, AccountConfigConflict.Decide(meta!.Exists, meta.Version, second.Sync.Version));
        var payload = await client.GetAsync(1001);
        Assert.True(payload!.Exists);
        second.ApplyDownloaded(payload);
        second.LoadInto(local);
        Assert.Equal((7, 0.3), (local.RiskControl.DailyMaxTrades, local.Trading.Volume));
        // After ApplyDownloaded the local sync version equals the server's, so the same metadata
        // now means the local copy is kept.
        Assert.Equal(ConflictDecision.KeepLocal, AccountConfigConflict.Decide(meta.Exists, meta.Version, second.Sync.Version));
    }
}
