using System.Diagnostics;
using System.Reflection;
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;
using AiTrader.Tests.Mcp;
using AiTrader.ViewModels;
using AiTrader.Views.Controls;

namespace AiTrader.Tests.Jobs;

/// <summary>
/// The MT5 jobs (J12-J15, J20-J22, J25, and J30's close of one copy) run through the services App.OnStartup joins, against a
/// fresh MCP stand-in per test. MainViewModel, AnalysisScheduler, StatusPoller, BarPoller and the
/// calendar-follow runner own DispatcherTimers, which can't be made here: each test starts at the
/// service their timer tick or command handler calls. AppPaths (mcp.json, the log and bars
/// databases, claims) points at a temp folder, so these run in the non-parallel collection.
/// </summary>
[Collection("ai-log-db")]
public sealed class Mt5JobsTests : IAsyncLifetime
{
    private readonly DataHome _home = new();
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly List<string> _log = [];
    private readonly AppSettings _settings = new();
    private readonly StandInServer _standIn = new();
    private Mt5McpConnection _mcp = null!;
    private Mt5Bridge _mt5 = null!;

    private string Terminal => _standIn.Folder;

    public async Task InitializeAsync()
    {
        await _standIn.InitializeAsync();
        // As App.OnStartup makes them.
        _mcp = new Mt5McpConnection(() => new Mt5McpClient { DiagnosticLog = _log.Add });
        _mcp.Error += _log.Add;
        _mt5 = new Mt5Bridge(_settings, true, _mcp);
    }

    public async Task DisposeAsync()
    {
        _mcp.Dispose();
        await _standIn.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        _home.Dispose();
    }

    private McpConfig Config(string? symbol) => _standIn.Config(symbol);

    private async Task ConnectAsync(string symbol = "EURUSD") =>
        Assert.True(await _mcp.ConnectAsync(Config(symbol)), string.Join("\n", _log));

    private async Task<long> OpenAsync(double volume, long magic, string comment)
    {
        var opened = await _mcp.ExecuteAsync((c, t) => c.SendMarketOrderAsync("EURUSD", true, volume, null, null, comment, t, magic: magic));
        Assert.True(opened.Ok, opened.Message);
        Assert.True(await _mcp.RefreshAsync());
        return opened.PositionTicket;
    }

    private PositionInfo? Position(long ticket) => _mcp.Snapshot!.Positions.SingleOrDefault(p => p.Ticket == ticket);

    [Fact]
    public async Task J12_Connect_PreparesTheTerminal_SavesMcpJson_AndANewKeyDisconnects()
    {
        var logs = Directory.CreateDirectory(Path.Combine(Terminal, "MQL5", "Logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "old.log"), "");
        File.SetLastWriteTimeUtc(Path.Combine(logs, "old.log"), DateTime.UtcNow.AddDays(-3));
        File.WriteAllText(Path.Combine(logs, "today.log"), "");
        // The MT5 page with App's release hook (disconnect before the key changes).
        var page = new Mt5SystemViewModel(_settings, _mt5, () => { _mcp.Disconnect(); return true; }, null);
        Assert.StartsWith("未连接 · 请先填写", page.ConnectionStatusText);

        // ConnectMcpWithLoadingCoreAsync's steps, the account switch and follow reset aside.
        var config = Config(null);
        Assert.True(await _mcp.ConnectAsync(config), string.Join("\n", _log));
        var mql5 = await _mcp.Client!.GetMql5FolderAsync(default);
        await _mcp.Client.PrepareCalendarScriptOnConnectAsync(mql5!, default);
        Mt5LogCleaner.CleanFromMql5Dir(mql5);
        config.Symbol = _mcp.Snapshot!.Symbol;
        new McpConfigStore().Save(config);
        Assert.True((await _mcp.CheckTradingSetupAsync()).IsReady);
        // StartConnectedServices' first snapshot.
        Assert.True(Timerless.Poller(_mt5).ReadNow()!.PositionsAvailable);

        Assert.Single(Directory.GetFiles(Path.Combine(Terminal, "MQL5", "Scripts", "AiTrader"), "McpCalendarFollow_*.ex5"));
        Assert.Equal(["today.log"], Directory.GetFiles(logs).Select(Path.GetFileName));
        var saved = new McpConfigStore().Load();
        Assert.Equal((_standIn.Endpoint, StandInServer.Key, "EURUSD"), (saved.Endpoint, saved.Key, saved.Symbol));
        Assert.Contains($"\"key\": \"{StandInServer.Key}\"", File.ReadAllText(AppPaths.McpConfigPath));
        page.Refresh();
        Assert.Equal("已连接 · " + _standIn.Endpoint, page.ConnectionStatusText);
        Assert.Contains("账号 51234567", page.AccountText);

        page.SaveMcpKey("another-key");
        Assert.False(_mcp.IsConnected);
        Assert.True(_mcp.ManualDisconnect);
        Assert.Null(_mt5.FilesDir);
        Assert.Null(Timerless.Poller(_mt5).ReadNow());
        Assert.False(await _mcp.TryReconnectAsync());
        // The next connect takes the saved key, which the terminal refuses.
        Assert.Equal("another-key", new McpConfigStore().Load().Key);
        Assert.False(await _mcp.ConnectAsync(new McpConfigStore().Load()));
        Assert.Contains(new McpUnauthorizedException().Message, _log);
        Assert.Equal("未连接 · " + _standIn.Endpoint, page.ConnectionStatusText);
    }

    [Fact]
    public async Task J13_SetupCheck_PassesOnTheStandIn_AndABlockedConfigStopsOrdersButCannotBeRepairedHere()
    {
        await ConnectAsync();
        var page = new Mt5SystemViewModel(_settings, _mt5, () => true, null);
        // App.xaml.cs: the page's check hook.
        page.CheckTradingSetupAsync = async () =>
        {
            var check = await _mcp.CheckTradingSetupAsync();
            if (!check.IsReady) _log.Add(check.Message);
        };
        async Task<string> CheckAsync()
        {
            var shown = new TaskCompletionSource<string>();
            page.NotifyTradingSetupMessage = shown.SetResult;
            page.CheckTradingSetupCommand.Execute(null);
            return await shown.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        Assert.Equal("MT5 下单环境检查通过。", await CheckAsync());
        Assert.Equal("下单环境正常", page.TradingSetupText);

        // MCP trading switched off in the terminal's config: the check names it and orders stop.
        // The one-click repair stops and relaunches the local terminal64.exe process, which does
        // not exist here, so the check offers no repair and the connection refuses it.
        File.WriteAllText(Path.Combine(Terminal, "config", "assistant.ini"), "[Assistant]\r\nPermissionsTrade=1\r\n");
        var message = await CheckAsync();
        Assert.Contains("MCP 执行权限配置未放行", message);
        Assert.Contains("无法确认当前 MCP 对应的本机终端进程", message);
        Assert.False(_mcp.TradingSetup!.CanRepair);
        Assert.False(_mcp.Snapshot!.TradingAllowed);
        Assert.Equal(TradeWriteOutcome.Rejected, await new TradeFlagWriter(_mt5).WriteWithOutcomeAsync(
            new TradeCommand { Action = "BUY", Symbol = "EURUSD", Volume = 0.1, Source = "AI-1" }, default));
        await Assert.ThrowsAsync<McpOperationRejectedException>(() => _mcp.RepairTradingSetupAsync());
        Assert.Empty(_mcp.Snapshot!.Positions);
    }

    [Fact]
    public async Task J14_PickingAnotherMt5Symbol_ReconnectsOnIt_AndTheMarketSymbolFollows()
    {
        await ConnectAsync();
        var current = new CurrentMarketSymbol();
        var quotes = new MarketQuoteViewModel(current, _ => null, _log.Add);
        var store = new McpConfigStore();
        // The end of ConnectMcpWithLoadingCoreAsync: the symbol MT5 reports is saved and offered.
        void Connected(McpConfig config)
        {
            config.Symbol = _mcp.Snapshot!.Symbol;
            store.Save(config);
            quotes.SetMt5Symbols(_mcp.Symbols.Select(s => s.Symbol), config.Symbol);
        }
        Connected(Config("EURUSD"));
        var switched = new TaskCompletionSource<bool>();
        // App.xaml.cs's hook, less CalendarFollowUi.SwitchMainSymbolAsync around it (its runner owns
        // a DispatcherTimer): reconnect with the same endpoint and key on the chosen symbol.
        quotes.SelectMt5Symbol = async selected =>
        {
            var configured = _mcp.Config!;
            var config = new McpConfig { Endpoint = configured.Endpoint, Key = configured.Key, Symbol = selected };
            var ok = _mcp.Symbols.Any(s => s.Symbol == selected) && await _mcp.ConnectAsync(config);
            if (ok) Connected(config);
            switched.SetResult(ok);
            return ok && _mcp.Snapshot?.Symbol == selected;
        };
        long generation = _mcp.Generation;

        quotes.SelectedSymbol = "AUDUSD";   // not in MT5's market watch: not offered
        Assert.False(switched.Task.IsCompleted);
        quotes.SelectedSymbol = "XAUUSD";
        Assert.True(await switched.Task.WaitAsync(TimeSpan.FromSeconds(30)), string.Join("\n", _log));
        Assert.Equal(("XAUUSD", "XAUUSD", "XAUUSD"), (_mcp.Snapshot!.Symbol, current.Value, quotes.SelectedSymbol));
        // One reconnect: CalendarFollowLiveRunner adopts the switch only then.
        Assert.Equal(generation + 1, _mcp.Generation);
        Assert.Equal("XAUUSD", store.Load().Symbol);
    }

    [Fact]
    public void J15_LegacyInstancePick_ListsTerminals_RefusesAClaimedOne_AndBindsTheFilesFolder()
    {
        // %APPDATA% is $XDG_CONFIG_HOME here. What stays Windows-only: launching terminal64.exe
        // (Mt5Launcher) and Mt5ConnectionService's wait for status.json, which builds a StatusPoller.
        var appData = Directory.CreateDirectory(Path.Combine(_home.Root, "appdata")).FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        string Terminal(char hash, long login)
        {
            var data = Path.Combine(appData, "MetaQuotes", "Terminal", new string(hash, 32));
            var install = Directory.CreateDirectory(Path.Combine(_home.Root, "MT5-" + hash)).FullName;
            File.WriteAllText(Path.Combine(install, "terminal64.exe"), "");
            var files = Directory.CreateDirectory(Path.Combine(data, "MQL5", "Files")).FullName;
            File.WriteAllText(Path.Combine(data, "origin.txt"), install + "\r\n");
            File.WriteAllText(Path.Combine(files, "status.json"), JsonSerializer.Serialize(new
            {
                symbol = "XAUUSD", account = new { login }, quote = new { bid = 2350.1, ask = 2350.4 },
                positions = Array.Empty<object>()
            }));
            return files;
        }
        var free = Terminal('a', 1001);
        var taken = Terminal('b', 1002);
        using var other = Process.Start("sleep", "60");
        try
        {
            File.WriteAllText(Path.Combine(AppPaths.ClaimsDir, ClaimPolicy.FileNameFor(taken)), JsonSerializer.Serialize(new ClaimFile
            {
                Pid = other.Id, ProcessStartUtc = other.StartTime.ToUniversalTime(), UpdatedAtUtc = DateTime.UtcNow, Mt5FilesDir = taken
            }));
            var claims = new InstanceClaimStore();
            var picker = new Mt5InstanceSelectorViewModel(claims);

            Assert.Equal(2, picker.Instances.Count);
            Assert.Equal(free, picker.SelectedInstance!.Source.FilesDir);
            var claimed = picker.Instances.Single(i => i.Source.FilesDir == taken);
            Assert.Contains("已被其他 AiTrader 占用", claimed.StatusText);
            picker.SelectedInstance = claimed;
            Assert.Equal(free, picker.SelectedInstance!.Source.FilesDir);

            // Mt5ConnectionService's steps for the picked target: claim, bind, read status.json.
            Assert.False(claims.TryClaim(taken));
            Assert.True(claims.TryClaim(free));
            var bridge = new Mt5Bridge(new AppSettings(), explicitBindingOnly: true);
            bridge.BindFilesDir(free);
            Assert.Equal(free, bridge.DetectFilesDir());
            var status = Timerless.Poller(bridge).ReadNow()!;
            Assert.Equal((1001L, "XAUUSD", true), (status.Account.Login, status.Symbol, status.PositionsAvailable));
            // A second AiTrader sees the folder as taken until this one lets it go.
            var ownClaim = Path.Combine(AppPaths.ClaimsDir, ClaimPolicy.FileNameFor(free));
            Assert.True(File.Exists(ownClaim));
            claims.Release();
            Assert.False(File.Exists(ownClaim));
        }
        finally
        {
            other.Kill();
        }
    }

    [Fact]
    public async Task J20_RiskGuard_ForceClosesTheAiPositions_OnceTodaysLossReachesTheLimit()
    {
        await ConnectAsync();
        _settings.RiskControl.DailyMaxLossEnabled = true;
        _settings.RiskControl.DailyMaxLossUsd = 100;
        var repo = new AnalysisLogRepository();
        repo.EnsureCreated();
        var poller = Timerless.Poller(_mt5);
        var guard = new RiskGuard(_settings, repo, poller);
        var writer = new TradeFlagWriter(_mt5);
        // An AI-1 order as the scheduler writes it, and a position of the user's own.
        var buy = new TradeCommand { Action = "BUY", Symbol = "EURUSD", Volume = 0.1, Source = "AI-1", Comment = "AI Order conf=80" };
        Assert.True(await writer.WriteAsync(buy, default));
        long own = await OpenAsync(0.1, 0, "manual");

        // OnRiskTick's check: the first position of the snapshot, today's realized P&L from the log.
        var snap = poller.ReadNow()!;
        Assert.False(guard.EvaluateForceClose(snap.Positions[0], snap.Quote.Bid, out _));
        var run = repo.BeginRun(new AiDecision { DecisionRaw = "buy" }, "EURUSD", "m", snap.Account.Login);
        repo.AttachTrade(run, buy);
        repo.AttachClose(run, -150, "SL");
        Assert.True(guard.EvaluateForceClose(snap.Positions[0], snap.Quote.Bid, out var reason));
        Assert.Equal(CloseReason.DailyLoss, reason);

        var close = new TradeCommand { Action = "CLOSE", Symbol = snap.Symbol, Source = "RISK", Comment = "风控强制平仓: DAILY_LOSS" };
        Assert.True(await writer.WriteAsync(close, default));
        Assert.True(await _mcp.RefreshAsync());
        Assert.Null(Position(buy.BrokerPositionTicket!.Value));
        Assert.NotNull(Position(own));
    }

    [Fact]
    public async Task J21_TrailingPosition_IsKeptInTheLogDb_ItsStopMovesAndHalfIsClosedByTicket()
    {
        await ConnectAsync();
        var writer = new TradeFlagWriter(_mt5);
        long ticket = await OpenAsync(0.2, TradeFlagWriter.DefaultAiMagic, "AI Order conf=80");
        long account = _mcp.Snapshot!.Account.Login;
        var position = Position(ticket)!;

        // The manual enable (MainViewModel → AnalysisScheduler.EnableTrailingPositionAsync) lands in
        // the registry; copy positions are refused there too.
        await new TrailingPositionRegistry().EnableAsync(account, position);
        var copy = new PositionInfo { Ticket = 9, Symbol = "EURUSD", PriceOpen = 1.1, Magic = CopyMagic.Base };
        await Assert.ThrowsAsync<InvalidOperationException>(() => new TrailingPositionRegistry().EnableAsync(account, copy));
        var registry = new TrailingPositionRegistry();
        await registry.LoadAsync(account);
        Assert.True(registry.Contains(account, position));

        // OnTrailingTick's writes for a triggered position (the tracker's 300-point trigger is a
        // price move the stand-in does not make in a test; TrailingStopTakeProfitTrackerTests covers
        // it): MODIFY to the candidate, then CLOSE half by ticket.
        var info = (await _mcp.ReadAsync((c, t) => c.GetSymbolsAsync("EURUSD", t))).Single(s => s.Symbol == "EURUSD");
        double sl = Math.Round(info.Bid - 0.002, 5), tp = Math.Round(info.Bid + 0.004, 5);
        var modify = new TradeCommand { Action = "MODIFY", Symbol = "EURUSD", Ticket = ticket, Sl = sl, Tp = tp, Source = "TRAILING", Comment = "追踪止损止盈" };
        Assert.Equal(TradeWriteOutcome.Accepted, await writer.WriteWithOutcomeAsync(modify, default));
        Assert.True(TrailingPartialCloseCalculator.TryCalculate(position.Volume, info.VolumeMin, out var partial));
        var close = new TradeCommand { Action = "CLOSE", Symbol = "EURUSD", Ticket = ticket, Volume = partial.Volume, Source = "TRAILING", Comment = "追踪触发平仓50%" };
        Assert.Equal(TradeWriteOutcome.Accepted, await writer.WriteWithOutcomeAsync(close, default));
        await registry.MarkPartialClosedAsync(account, position);

        Assert.True(await _mcp.RefreshAsync());
        Assert.Equal((sl, tp, 0.1), (Position(ticket)!.Sl, Position(ticket)!.Tp, Position(ticket)!.Volume));
        var reloaded = new TrailingPositionRegistry();
        await reloaded.LoadAsync(account);
        Assert.True(reloaded.IsPartialClosed(account, Position(ticket)!));
    }

    [Fact]
    public async Task J22_ManualClose_ClosesThePositionsOfTheConfiguredMagicOnTheSymbol()
    {
        await ConnectAsync();
        long layout = await OpenAsync(0.1, _settings.Trading.MagicNumber, "AI Layout");
        long ai = await OpenAsync(0.1, TradeFlagWriter.DefaultAiMagic, "AI Order conf=80");
        var snap = Timerless.Poller(_mt5).ReadNow()!;

        // The command CloseCurrentPositionAsync writes (MainViewModel itself owns a DispatcherTimer).
        var cmd = new TradeCommand
        {
            Action = "CLOSE", Symbol = snap.Symbol, Volume = snap.Positions[0].Volume, Source = "AI-1",
            MagicNumber = _settings.Trading.MagicNumber, Comment = "AI 手动平仓",
        };
        Assert.True(await new TradeFlagWriter(_mt5).WriteAsync(cmd, CancellationToken.None, "trade.flag", null));
        Assert.True(await _mcp.RefreshAsync());
        Assert.Null(Position(layout));
        Assert.NotNull(Position(ai));
    }

    [Fact]
    public async Task J30_ClosingOneCopyFromTheFollowTable_LeavesTheOtherPositionsOnTheSymbol()
    {
        await ConnectAsync();
        // Copies carry magic 0 and are known by their CP: comment; the third position was opened by hand.
        long copy = await OpenAsync(0.1, 0, CopyOrderIdentity.CommentFor("ABC123", 1));
        long other = await OpenAsync(0.1, 0, CopyOrderIdentity.CommentFor("ABC123", 2));
        long manual = await OpenAsync(0.1, 0, "");
        // The follow table's close handler on the view model's App-given writer (its constructor starts
        // the CopyFollower, whose DispatcherTimer can't be created here).
        var vm = Timerless.Bare<CopyTradingViewModel>();
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(CopyTradingViewModel).GetField("_trader", Private)!.SetValue(vm, new TradeFlagWriter(_mt5));
        vm.ConfirmClosePosition = _ => true;
        var row = new CopyFollowPositionRow
        {
            Ticket = copy, Symbol = "EURUSD", Side = "BUY", Volume = 0.1, LeaderStateKnown = true, LeaderClosed = true,
        };
        await (Task)typeof(CopyTradingViewModel).GetMethod("CloseMirroredPositionAsync", Private)!.Invoke(vm, [row])!;
        Assert.StartsWith("平仓指令已下发", vm.Status);
        Assert.True(await _mcp.RefreshAsync());
        Assert.Null(Position(copy));
        Assert.NotNull(Position(other));
        Assert.NotNull(Position(manual));
    }

    [Fact]
    public async Task J25_Chart_ReadsMt5BarsIntoTheBarsDb_AndDrawnIndicatorsAreSavedOnceAndDeleted()
    {
        await ConnectAsync();
        // App.OnStartup's market data path while MCP is connected.
        var symbol = new CurrentMarketSymbol();
        symbol.Set("EURUSD");
        var cache = new ServerMarketCache();
        using var api = new MarketDataApiClient(_settings);
        var sync = new MarketDataSyncService(api, new EaMarketDataCollector(_mt5, Timerless.Poller(_mt5)), cache, symbol, true);
        sync.Start();
        try { await sync.WaitForFreshBatchAsync("EURUSD", CancellationToken.None); }
        finally { sync.Stop(); }

        // What BarPoller.Refresh reads for the H1 tab.
        var batch = cache.ReadBatch("EURUSD")!;
        Assert.Equal("mcp-local", batch.SourceId);
        Assert.StartsWith(_mcp.ConnectionId + ":", batch.BatchId);
        var bars = cache.GetBars("EURUSD", "H1", 3000);
        Assert.True(bars.Count >= 279);

        // KLineViewModel.SaveIndicator / DeleteIndicator on the last 75 bars; the table comes from
        // the log database App creates at startup.
        new AnalysisLogRepository().EnsureCreated();
        var repo = new ChartIndicatorRepository();
        string scope = KLineViewModel.BuildIndicatorScope(batch.SourceId, "EURUSD"), account = "u|51234567";
        // The stand-in's prices follow the clock, so the newest 75-bar viewport with a trend line
        // is taken, moving back 25 bars at a time.
        int start = bars.Count - 75;
        var lines = TrendLines.Detect(bars, start, 75);
        for (; lines.Count == 0 && start >= 25; lines = TrendLines.Detect(bars, start, 75)) start -= 25;
        Assert.NotEmpty(lines);
        int last = start + 74;
        var geometry = new IndicatorGeometryDto
        {
            Lines = lines.Select(l => IndicatorGeometry.FromTrendLine(l, bars, Math.Max(start, Math.Min(l.StartIndex, l.EndIndex)), last)).ToList()
        };
        var row = repo.Save(account, scope, geometry)!;
        Assert.Equal(("指标1", ChartIndicatorRepository.Palette[0]), (row.Name, row.ColorHex));
        Assert.Null(repo.Save(account, scope, geometry));
        Assert.Equal("该指标已保存过", repo.LastRejectReason);
        Assert.Single(repo.List(account, scope));
        Assert.Empty(repo.List("u|other", scope));
        repo.Delete(row.Id);
        Assert.Empty(repo.List(account, scope));
    }
}
