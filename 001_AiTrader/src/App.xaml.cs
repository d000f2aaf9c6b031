/*
 * Starts and shuts down the WPF trading client. OnStartup allows only one running instance and
 * installs global error logging. It then runs a login dialog loop and builds every service, view
 * model and page by hand, wiring them together with events and delegates. MT5 is reached through
 * one shared MCP connection. Local closures track its readiness in flags that gate orders, copy
 * trading and the strategy runner, and a single semaphore serialises every connect and repair.
 * Connecting to a new account swaps account-scoped config, prompts, copy state and pages before
 * trading is enabled, and Cleanup runs once from any exit path.
 */
using AiTrader.Protocol;
using AiTrader.Services;
using System.IO;
using System.Windows;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;
using AiTrader.Services.Navigation;
using AiTrader.ViewModels;
using AiTrader.ViewModels.AiLog;
using AiTrader.ViewModels.Prompt;
using AiTrader.ViewModels.Profile;
using AiTrader.Views;
using AiTrader.Views.AiLog;
using AiTrader.Views.Auth;
using AiTrader.Views.CalendarFollow;
using AiTrader.Views.Prompt;

namespace AiTrader;

public partial class App : Application
{
    /// <summary>
    /// Turns a billing balance into the displayed bull value. For a balance of 2, 2 × 20 = 40,
    /// which is below the 50 threshold used in WireLowBalanceReminder.
    /// </summary>
    private const decimal BullValueMultiplier = 20m;

    /// <summary>
    /// Shared cancellation for the app's background work. Cleanup cancels it, and startup steps and
    /// MCP connects stop once it is cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Used by the global exception handlers installed in OnStartup, before the per-startup
    /// errorLogger exists.
    /// </summary>
    private readonly ErrorLogWriter _globalErrorLogger = new();
    private AiTrader.Services.TradeAnalysisAiClient? _aiClient;
    private AuthApiClient? _auth;
    /// <summary>
    /// Exposes the auth client created in OnStartup to other code in the assembly. It stays null
    /// when startup ends at the single-instance check.
    /// </summary>
    internal AuthApiClient? AuthClient => _auth;
    private Mt5McpConnection? _mcpConnection;
    private System.Windows.Threading.DispatcherTimer? _mcpReconnect, _mcpRefresh;
    /// <summary>
    /// Held only as IDisposable so that Cleanup can dispose the EagleEye strategy runner.
    /// </summary>
    private IDisposable? _strategyRunner;
    private SyncService? _sync;
    private Mt5HistorySyncService? _historySync;
    private Mt5AccountBalanceSyncService? _balanceSync;
    private Mt5AccountProfileSyncService? _accountProfileSync;
    private MarketDataApiClient? _marketDataApi;
    private MarketDataSyncService? _marketDataSync;
    private BarPoller? _barPoller;
    private CopyPublisher? _copyPublisher;
    private CopyFollower? _copyFollower;
    private CustomerHeartbeatService? _customerHeartbeat;
    private CopyTradingApiClient? _copyApi;
    private ProfitLossViewModel? _profitLoss;               // 退出时销毁（停订阅）
    private SymbolTablePoller? _symbolTable;
    private AccountConfigStore? _configStore;
    private AccountConfigApiClient? _cfgSync;            // 退出时释放（关闭时也上传）
    private DefaultPromptApiClient? _defaultPromptsApi;
    private NewsApiClient? _newsApi;
    /// <summary>
    /// Single-instance guard. A failed TryAcquire in OnStartup ends the app, and Cleanup disposes
    /// it last.
    /// </summary>
    private ProcessSlots? _slots;
    private ScreenshotHotkeyService? _screenshotHotkey;
    /// <summary>
    /// Instance claims are refreshed every 60 s by _claimRefreshTimer and released during Cleanup.
    /// </summary>
    private InstanceClaimStore? _claims;
    private System.Windows.Threading.DispatcherTimer? _claimRefreshTimer;
    /// <summary>
    /// Stays 0 until Cleanup starts. Interlocked.Exchange flips it to 1, so Cleanup's body runs at
    /// most once even when ProcessExit, an unhandled exception and OnExit all call it.
    /// </summary>
    private int _cleanupStarted;
    /// <summary>
    /// Low-balance reminder level: 0 means nothing shown, 1 means the "low" reminder was shown, 2
    /// means the "negative" reminder was shown. It stops each reminder repeating on every balance
    /// change until the bull value recovers to 50 or more.
    /// </summary>
    private int _lowBalanceState;

    /// <summary>
    /// Builds the whole app in a fixed order: instance guard, error hooks, update check, login,
    /// account config, prompts, services, view models, pages, main window, then the first MCP
    /// connect. The helpers at the end are local functions so they share the closure flags declared
    /// along the way. Lambdas registered before MainViewModel exists reach it through vmRef.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Process exit passes false, so Cleanup skips the upload waits that only OnExit performs.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Cleanup(false);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Logging errors are swallowed so a failing log write cannot stop the cleanup that
            // follows.
            try { _globalErrorLogger.Write($"Unhandled exception: {args.ExceptionObject}"); } catch { }
            Cleanup(false);
        };
        // Acquired before any other service starts. When another instance holds it, the slot is
        // released and the app shuts down without touching settings or MT5.
        _slots = new ProcessSlots();
        if (!_slots.TryAcquire())
        {
            MessageBox.Show("本机已有一个 AiTrader 在运行，请使用已打开的程序。", "启动受限",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            _slots.Dispose();
            _slots = null;
            Shutdown();
            return;
        }
        // Handled = true keeps the dispatcher running after a UI-thread exception. The user sees
        // only a generic message while the detail goes to the error log.
        DispatcherUnhandledException += (_, args) =>
        {
            try { _globalErrorLogger.Write($"未处理异常: {args.Exception}"); } catch { }
            MessageBox.Show("程序发生错误，请稍后重试", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        // SetObserved keeps an unobserved faulted task, such as the fire-and-forget calls further
        // down, from being escalated; it is only logged.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            try { _globalErrorLogger.Write($"未观察的后台任务异常: {args.Exception}"); } catch { }
            args.SetObserved();
        };
        // QuestPDF requires a license type to be set before it generates documents.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        var settings = AppSettings.Load();
        // Under the default OnLastWindowClose, closing the update or login dialogs would end the
        // app before the main window exists. Explicit shutdown stays in force until the main
        // window is shown, then it is switched back.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // 启动时检查更新（阻塞，失败也继续启动）
        try
        {
            // Runs synchronously before login; any failure is ignored so startup continues.
            new UpdateService(settings.Update, _globalErrorLogger.Write).CheckForUpdatesBlocking();
        }
        catch
        {
        }
        var cryptoStartup = new CredentialCrypto();
        _auth = new AuthApiClient(settings, cryptoStartup);
        _claims = new InstanceClaimStore();
        var errorLogger = new ErrorLogWriter();
        // The connection builds each client through this factory, and every client writes its
        // diagnostics to the error log.
        _mcpConnection = new Mt5McpConnection(() =>
            new Mt5McpClient { DiagnosticLog = errorLogger.Write });
        var mt5 = new Mt5Bridge(settings, true, _mcpConnection);
        var poller = new StatusPoller(mt5);
        var currentMarketSymbol = new CurrentMarketSymbol();
        // XAUUSD is the initial analysis symbol until the user or an MCP connect selects another.
        currentMarketSymbol.Set("XAUUSD");
        var marketCollector = new EaMarketDataCollector(mt5, poller);
        var marketCache = new ServerMarketCache();
        _marketDataApi = new MarketDataApiClient(settings);
        // Market data sync starts before login, so server quotes are already flowing while the
        // login dialogs are open.
        _marketDataSync = new MarketDataSyncService(
            _marketDataApi, marketCollector, marketCache, currentMarketSymbol, true);
        _marketDataSync.Error += errorLogger.Write;
        _marketDataSync.Start();
        // Blocks in the modal login loop. A cancelled login shuts down without building the rest
        // of the app.
        var login = EnsureLoggedIn(settings, _auth);
        if (!login.Ok) { Shutdown(); return; }
        _configStore = new AccountConfigStore();
        // Activated with MT5 login 0 because no MT5 account is known yet.
        // ConnectMcpWithLoadingCoreAsync re-activates the store with the real account once MCP
        // reports one.
        _configStore.Activate(login.WebUser, 0);
        _configStore.LoadInto(settings);
        AppSettings.ActiveStore = _configStore;
        var localMessages = new LocalMessageStore(login.WebUser);
        var broadcastInbox = _auth.CreateBroadcastInbox();
        // Dialogs that close themselves are recorded in the local message store, with the dialog
        // kind mapped to a level word. Any unlisted kind falls back to the info level.
        DarkDialog.ConfigureAutoCloseRecorder((kind, title, body) =>
        {
            string level = kind switch
            {
                DarkDialogKind.Success => "成功",
                DarkDialogKind.Warning => "警告",
                DarkDialogKind.Error => "错误",
                _ => "提示"
            };
            localMessages.Add(level, title, body);
        });
        // Refreshes instance claims every 60 s until Cleanup stops the timer.
        _claimRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(60)
        };
        _claimRefreshTimer.Tick += (_, _) => _claims?.Refresh();
        _claimRefreshTimer.Start();
        // Cleared at the start of every connect attempt, repair and disconnect, and set only at
        // the end of a successful connect. Order execution, copy publishing and following, and the
        // strategy runner all test it.
        bool mcpReadyForTrading = false;
        var logRepo = new AnalysisLogRepository();
        logRepo.Error += errorLogger.Write;
        logRepo.EnsureCreated();
        var prompts = new PromptStore(_configStore.PromptsDir, _configStore.AccountKeyForDb, null, settings.Auth.BaseUrl);
        prompts.Error += errorLogger.Write;
        // Load returns a map from old string set ids to the numeric keys now in use, which the
        // migration below needs.
        var loadedSetIds = prompts.Load();
        // One-time migration: an old string prompt-set id is replaced by its numeric key, or by 0
        // when that id no longer exists. The id is then cleared and settings saved, so the
        // migration never runs twice.
        if (!string.IsNullOrWhiteSpace(settings.Trading.LegacyPromptSetId))
        {
            settings.Trading.PromptSetPk = loadedSetIds.TryGetValue(
                settings.Trading.LegacyPromptSetId, out var migratedPromptSetPk) ? migratedPromptSetPk : 0;
            settings.Trading.LegacyPromptSetId = "";
            try { settings.Save(); } catch { }
        }
        try
        {
            // MergeDuplicateCustoms returns old-to-new keys for the custom sets it merged. If the
            // selected set was merged away, the selection moves to the surviving key. A failure
            // here is only logged.
            if (prompts.MergeDuplicateCustoms().TryGetValue(
                    settings.Trading.PromptSetPk, out var mergedPromptSetPk))
            {
                settings.Trading.PromptSetPk = mergedPromptSetPk;
                try { settings.Save(); } catch { }
            }
        }
        catch (Exception ex)
        {
            errorLogger.Write("合并重复提示词集失败: " + ex.Message);
        }
        _defaultPromptsApi = new DefaultPromptApiClient(settings);
        try
        {
            // Downloads the default prompt catalog before analysis can start. Cancellation during
            // shutdown ends startup quietly; any other failure warns and falls back to cached or
            // custom prompts.
            await UpdateDefaultPromptsAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            errorLogger.Write("启动更新默认提示词失败: " + ex.Message);
            DarkDialog.Warn("默认提示词更新失败，将使用上次成功下载的缓存或您选择的自定义提示词。没有可用提示词时不能开始分析。\n" + ex.Message,
                "提示词更新失败");
        }
        // Runs after the download so the stored selection is checked against whatever prompt sets
        // now exist.
        ReconcilePromptSelection();
        var relay = new AiChatRelayClient(_auth);
        _aiClient = new TradeAnalysisAiClient(prompts, relay, settings);
        // The symbol table is keyed by account, symbol and connection id, and uses "mcp" when the
        // connection has no id. While MCP is down or no snapshot exists, it gets null.
        _symbolTable = new SymbolTablePoller(mt5, () =>
        {
            var snapshot = poller.ReadNow();
            return snapshot is not null && _mcpConnection.IsConnected
                ? new AnalysisIdentity(snapshot.Account.Login, snapshot.Symbol,
                    _mcpConnection.ConnectionId ?? "mcp")
                : null;
        });
        _symbolTable.Log += errorLogger.Write;
        var failurePoller = new TradeFailurePoller(mt5);
        var flagWriter = new TradeFlagWriter(mt5);
        // Decides which cached batch the quote panel may show. With MCP connected, only a
        // "mcp-local" batch whose BatchId starts with the current ConnectionId plus a colon is
        // accepted: id c7 accepts "c7:…" but not "c6:…". Without MCP, only batches from other
        // sources are accepted; anything else yields null.
        var marketQuotes = new MarketQuoteViewModel(
            currentMarketSymbol, symbol =>
            {
                var batch = marketCache.ReadBatch(symbol);
                if (batch is null)
                    return null;
                if (_mcpConnection.IsConnected)
                    return batch.SourceId == "mcp-local"
                        && batch.BatchId.StartsWith(_mcpConnection.ConnectionId + ":", StringComparison.Ordinal)
                            ? batch
                            : null;
                return batch.SourceId != "mcp-local" ? batch : null;
            }, errorLogger.Write);
        // Sync events arrive off the UI thread, so they are marshalled through the dispatcher
        // before touching the view model.
        _marketDataSync.Updated += symbol => Dispatcher.BeginInvoke(() =>
            marketQuotes.OnSynchronized(symbol));
        var barPoller = new BarPoller(marketCache, currentMarketSymbol, mt5);
        _barPoller = barPoller;
        var news = new NewsCalendar(mt5);
        var guard = new RiskGuard(settings, logRepo, poller);
        var analysisMarketData = new AnalysisMarketDataSource(
            marketCache, null, _marketDataSync.WaitForFreshBatchAsync,
            _marketDataApi, mt5);
        var scheduler = new AnalysisScheduler(
            mt5, _aiClient, poller, flagWriter, settings, guard, news, prompts,
            analysisMarketData, symbols: _symbolTable, marketSymbol: currentMarketSymbol);
        // A second Updated handler. The scheduler hears only about symbols whose market data the
        // sync service reports ready.
        _marketDataSync.Updated += symbol => Dispatcher.BeginInvoke(() =>
        {
            if (_marketDataSync.IsReady(symbol))
                scheduler.OnMarketDataReady(symbol);
        });
        // Changing the selected symbol tells the scheduler directly, independent of data
        // readiness.
        currentMarketSymbol.Changed += _ => scheduler.OnMarketSelectionChanged();
        var billing = new BillingService(_auth);
        scheduler.Billing = billing;
        scheduler.TradeSent += guard.OnTradeSent;
        scheduler.Diagnostic += errorLogger.Write;
        // The same fill detector is shared by the log adapter and the sync service.
        var fillDetector = new TradeFillDetector(poller, scheduler);
        var logAdapter = new AnalysisLogAdapter(scheduler, logRepo, poller, settings, fillDetector, mt5);
        var syncApi = new SyncApiClient(settings);
        var syncService = new SyncService(syncApi, logRepo, poller, fillDetector);
        syncService.Log += errorLogger.Write;
        _sync = syncService;
        // Once the adapter persists a close, pending records are uploaded at once instead of
        // waiting for the next sync.
        logAdapter.OnClosePersisted = () => syncService.UploadPendingAsync(default);
        // On an unauthorized response, token, username and expiry are cleared and saved, the P&L
        // session is reset and the inbox disposed. The app then shuts down after the message;
        // errors while clearing are swallowed so the shutdown still happens.
        SessionState.Unauthorized += reason => Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                settings.Auth.Token = "";
                _profitLoss?.ResetSession();
                broadcastInbox.Dispose();
                settings.Auth.Username = "";
                settings.Auth.ExpiresAt = null;
                settings.Save();
            }
            catch { }
            MessageBox.Show(reason, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            Application.Current?.Shutdown();
        });
        // Started here and disposed in Cleanup.
        _customerHeartbeat = new CustomerHeartbeatService(
            _auth, message => errorLogger.Write(message));
        _customerHeartbeat.Start();
        // Uses the same pending-upload routine as the log adapter. It is armed only once, after
        // the main window first renders.
        var offlineReconciler = new OfflineCloseReconciler(
            mt5, logRepo, poller, () => syncService.UploadPendingAsync(default));
        offlineReconciler.Log += errorLogger.Write;
        _cfgSync = new AccountConfigApiClient(settings);
        var aiLogVm = new AiLogViewModel(logRepo, failurePoller);
        _newsApi = new NewsApiClient(settings);
        var newsVm = new NewsListViewModel(_newsApi, errorLogger.Write);
        var marketCalendarSelection = new MarketCalendarSelection(settings);
        var realtimePanel = new RealtimePanel();
        realtimePanel.ConfigureMarketCalendar(settings, marketCalendarSelection);
        // Filled in once MainViewModel exists further down. Callbacks created before then use
        // vmRef?., so an early call does nothing.
        MainViewModel? vmRef = null;
        var followAnalysisApi = new MarketAnalysisApiClient(settings);
        // This client is disposed on the Exit event rather than in Cleanup.
        Exit += (_, _) => followAnalysisApi.Dispose();
        var calendarFollow = new CalendarFollowUi(
            settings, followAnalysisApi, _mcpConnection, _symbolTable,
            () => billing.IsActivated,
            () => vmRef?.Navigate("account"), _lifetime.Token);
        realtimePanel.ConfigureCalendarFollow(calendarFollow);
        // Guards against overlapping restores. A Changed event that arrives while RestoreAsync
        // runs still hides other accounts' data but skips the restore.
        bool calendarFollowRestoring = false;
        _mcpConnection.Changed += () => Dispatcher.InvokeAsync(
            async () =>
            {
                calendarFollow.HideOtherAccount();
                if (calendarFollowRestoring) return;
                calendarFollowRestoring = true;
                try { await calendarFollow.RestoreAsync(); }
                finally { calendarFollowRestoring = false; }
            });
        var screenshotVm = new ScreenshotPeriodViewModel(settings, mt5, errorLogger.Write);
        var tradeSettingsVm = new TradeSettingsViewModel(settings, scheduler, errorLogger.Write, prompts);
        var aiModelVm = new AiModelViewModel(settings, scheduler, errorLogger.Write);
        var promptsVm = new PromptsViewModel(prompts, settings, errorLogger.Write);
        var riskVm = new RiskSettingsViewModel(settings, scheduler, errorLogger.Write);
        var filterVm = new FilterSettingsViewModel(settings, scheduler, errorLogger.Write);
        var copyApi = new CopyTradingApiClient(settings);
        _copyApi = copyApi;
        var copyMirrorRepo = new CopyMirrorRepository();
        copyMirrorRepo.Error += errorLogger.Write;
        // 我的账户页列“策略代码”需反查持仓的 Magic 编号（仅本机已镜像的带编号跟单）
        logAdapter.ResolveLeaderCode = magic =>
            copyMirrorRepo.FindLeaderCodeByMagic(_configStore!.AccountKeyForDb, magic);
        logAdapter.ResolveLeaderCodeByTicket = (ticket, comment) =>
            copyMirrorRepo.FindLeaderCodeByPosition(_configStore!.AccountKeyForDb, ticket, comment);
        var copySymbolMapRepo = new CopySymbolMapRepository();
        copySymbolMapRepo.Error += errorLogger.Write;
        var copyLocal = new CopyLocalState(_configStore);
        copyLocal.Error += errorLogger.Write;
        copyLocal.Load();
        if (copyLocal.LeadEnabled && copyLocal.FollowEnabled)
        {
            // 发布信号与跟单互斥：本机已同时开启（如两台电脑登录后各自持有 enabled），
            // 不能两头都开（会形成循环跟单）。以发布为准，关跟单（信号仍发布）。
            copyLocal.FollowEnabled = false;
            errorLogger.Write("检测到发布信号与跟单同时开启（互斥），已自动停止跟单并保留发布");
        }
        // The gate starts from the local flags after the exclusion above, so at most one of
        // FollowActive and LeadActive is true here.
        var modeGate = new TradeModeGate { FollowActive = copyLocal.FollowEnabled, LeadActive = copyLocal.LeadEnabled };
        var copyPublisher = new CopyPublisher(copyApi, poller);
        copyPublisher.SymbolWhitelist = settings.CopyTrading.SymbolWhitelist;
        // The publisher reads, per current account key, the tickets this account holds as copy
        // mirrors.
        copyPublisher.ActiveMirrorTickets = _ =>
            copyMirrorRepo.ActiveLocalTickets(_configStore!.AccountKeyForDb);
        copyPublisher.ReadSymbolQuotesAsync = ReadSymbolQuotesAsync;
        copyPublisher.Log += errorLogger.Write;
        copyPublisher.RejectedFirstSeen += reason => DarkToast.Info($"发布信号未生效：{reason}");
        var copyFollower = new CopyFollower(copyApi, copyMirrorRepo, copySymbolMapRepo, poller, flagWriter, _symbolTable, () => settings.CopyTrading);
        copyFollower.Log += errorLogger.Write;
        copyFollower.SetAccountKey(_configStore.AccountKeyForDb);
        copyPublisher.Enabled = copyLocal.LeadEnabled;
        copyFollower.Enabled = copyLocal.FollowEnabled;
        _copyPublisher = copyPublisher;
        _copyFollower = copyFollower;
        var copyVm = new CopyTradingViewModel(settings, copyApi, copyLocal, copyFollower, _configStore, modeGate, errorLogger.Write, () =>
            new SymbolMapViewModel(copySymbolMapRepo, _configStore.AccountKeyForDb, _symbolTable),
            poller, copyMirrorRepo, flagWriter, copyPublisher.ForcePublishAsync, billing);
        // After a successful activation dialog, billing is force-refreshed so activation-gated
        // features see the new state.
        copyVm.RequestActivationAsync = async () =>
        {
            var w = new ActivateWindow(_auth!) { Owner = MainWindow };
            if (w.ShowDialog() == true) await billing.RefreshAsync(force: true);
        };
        var publishVm = new PublishSignalViewModel(settings, copyApi, copyLocal, copyPublisher, _configStore, _symbolTable, () => poller.LastSnapshot?.Account.Login ?? 0, billing, errorLogger.Write,
            copyVm.StopFollowingForPublish, modeGate, shareCode => { vmRef?.Navigate("跟单"); copyVm.OpenOwnLeaderDetailAsync(shareCode); });
        var publisherProfileVm = new MyPublisherProfileViewModel(copyApi,
            key => vmRef?.Navigate(key),
            signal => { vmRef?.Navigate("跟单"); return copyVm.OpenOwnLeaderDetailAsync(signal); });
        // Saving the publisher profile reloads the publish page and drops the copy page's cached
        // profile data.
        publisherProfileVm.ProfileSaved += () =>
        {
            publishVm.ReloadAsync();
            copyVm.InvalidateProfileData();
        };
        publisherProfileVm.SignalStopped = publishVm.OnSignalStopped;
        var personalPerformanceVm = new PersonalPerformanceViewModel(copyApi, () => poller.LastSnapshot?.Account.Login ?? 0);
        _historySync = new Mt5HistorySyncService(login.WebUser, _mcpConnection, syncApi);
        _balanceSync = new Mt5AccountBalanceSyncService(poller, syncApi, errorLogger.Write);
        _accountProfileSync = new Mt5AccountProfileSyncService(_mcpConnection, syncApi);
        // The P&L view model gets a local calculator that combines local balances from the history
        // sync with the server's profit/loss query.
        var profitLossVm = _profitLoss = new AiTrader.ViewModels.ProfitLossViewModel(copyApi, () => poller.LastSnapshot?.Account.Login ?? 0,
            new ProfitLossLocalCalculator(_historySync.GetLocalBalancesAsync!, (a, p, f, t, ct) => copyApi.GetProfitLossAsync(a, p, f, t, ct)).FillAsync);
        var promptGenVm = new PromptGenViewModel(_aiClient, prompts, errorLogger.Write, billing);
        // A newly generated prompt set is made visible on the prompts page and in the
        // trade-settings set list.
        promptGenVm.SetCreated += _ => { promptsVm.ReloadFromDisk(); tradeSettingsVm.RefreshSets(); };
        // Opens the AI prompt editor modally and hands its IsSaved result back to the prompts
        // page.
        promptsVm.EditWithAi = (set, selectedTab) =>
        {
            var win = new PromptGenResultWindow(set, selectedTab, prompts, _aiClient!, billing) { Owner = Current.MainWindow };
            win.ShowDialog();
            return win.IsSaved;
        };
        // Manual updates from the prompts page reuse the startup download routine, then refresh
        // the trade-settings set list.
        promptsVm.UpdatePromptsAsync = async () =>
        {
            var message = (await UpdateDefaultPromptsAsync())!;
            tradeSettingsVm.RefreshSets();
            return message;
        };
        var pendingWriter = new PendingFlagWriter(mt5);
        pendingWriter.Error += errorLogger.Write;
        var pendingOrderRecorder = new PendingOrderRecorder(poller, logRepo, () => syncService.UploadPendingAsync(default));
        pendingOrderRecorder.Log += errorLogger.Write;
        var kLineVm = new KLineViewModel(barPoller, errorLogger.Write,
            new KLineLayoutService(_aiClient), billing, pendingWriter, settings, logRepo, syncApi,
            () => syncService.UploadPendingAsync(default), pendingOrderRecorder,
            new ChartIndicatorRepository(), _configStore.AccountKeyForDb, mt5);
        // Before analysis, captures the selected symbol with its version and waits for a fresh
        // batch; the wait is cancelled by either the caller or app exit. It then fails if the
        // selection changed meanwhile, so a chart is never paired with another symbol's data.
        kLineVm.EnsureMarketDataReady = async ct =>
        {
            var captureSelection = currentMarketSymbol.Capture();
            var symbol = captureSelection.Symbol
                ?? throw new InvalidOperationException("请先选择分析品种");
            using var cancellation = CancellationTokenSource
                .CreateLinkedTokenSource(ct, _lifetime.Token);
            await _marketDataSync.WaitForFreshBatchAsync(symbol, cancellation.Token);
            if (!currentMarketSymbol.IsCurrent(symbol, captureSelection.Version))
                throw new InvalidOperationException(
                    "截图期间品种或连接已切换，请重新截图");
        };
        // History status is shown only for the currently selected symbol; updates for other
        // symbols are dropped.
        _marketDataSync.HistoryStatusChanged += (symbol, status) => Dispatcher.BeginInvoke(() =>
        {
            if (currentMarketSymbol.Value == symbol)
                kLineVm.HistorySyncStatus = status;
        });
        // Switching symbol resets the displayed history status to the waiting text until the new
        // symbol reports its own.
        currentMarketSymbol.Changed += _ => kLineVm.HistorySyncStatus =
            "等待最新行情后补抓历史 K 线";
        kLineVm.ReadMarketNoticeAsync = analysisMarketData.GetManualMarketNoticeAsync;
        var analyzeVm = new AnalyzeViewModel(_aiClient, settings, poller, billing, pendingWriter, logRepo, syncApi, kLineVm, errorLogger.Write, () => syncService.UploadPendingAsync(default));
        // The switch callback refuses while a connect is in progress. Otherwise it disconnects
        // MCP, resets the main view's MT5 state and clears the EA symbol before allowing the
        // switch.
        var mt5SystemVm = new Mt5SystemViewModel(settings, mt5, () =>
        {
            // 正在连接 MT5 时不允许切换
            if (vmRef?.IsConnectingMt5 == true)
                return false;
            _mcpConnection.Disconnect();
            vmRef?.DisconnectMt5();
            marketQuotes.SetEaSymbol(null);
            return true;
        }, _claims);
        var eagleEyeStore = new EagleEyeConfigStore(mt5, _configStore.EagleEyePath);
        // The magic number is read from the EagleEye store on each call, so matching follows the
        // current setting. A magic of 0 or less never counts as a strategy position.
        scheduler.StrategyMagicProvider = () => eagleEyeStore.LoadEagleEye().MagicNumber;
        logAdapter.IsStrategyMagic = magic =>
            magic > 0 && magic == eagleEyeStore.LoadEagleEye().MagicNumber;
        var tradingStrategyVm = new TradingStrategyViewModel(
            settings, eagleEyeStore, flagWriter, errorLogger.Write,
            key => vmRef?.Navigate(key), billing, modeGate);
        // The runner acts only while MCP is ready for trading, the strategy is enabled and billing
        // is activated. The closure evaluates this condition on every call.
        var eagleEyeStrategyRunner = new EagleEyeStrategyRunner(
            _mcpConnection, eagleEyeStore, () =>
            mcpReadyForTrading && tradingStrategyVm.UseStrategy && billing.IsActivated);
        tradingStrategyVm.CurrentTradingSymbol = () => _mcpConnection.Snapshot?.Symbol;
        _strategyRunner = eagleEyeStrategyRunner;
        eagleEyeStrategyRunner.Error += errorLogger.Write;
        eagleEyeStrategyRunner.Start();
        var strategyListVm = new StrategyListViewModel(key => vmRef?.Navigate(key));
        var pages = new PageRegistry(key => new ComingSoonPage(key));
        pages.Register("realtime", () => realtimePanel);    // 统一实时面板
        pages.Register("market-calendar",
            () => new MarketCalendarPage(settings, false, marketCalendarSelection, calendarFollow));
        pages.Register("ailog", () => new AiLogPage { DataContext = aiLogVm });   // AI 日志监控
        // 消息中心（媒体通告 + 个人通知）
        var messageListVm = new MessageListViewModel(
            broadcastInbox, () => localMessages.MarkAllRead());
        int localReadVersion = 0;
        // Reads local messages off the UI thread. Each call bumps localReadVersion, so a slower
        // earlier read that finishes late is discarded, and nothing is applied once shutdown has
        // started. Only IO and access errors are caught and logged.
        async void RefreshLocalMessages()
        {
            int version = ++localReadVersion;
            try
            {
                var messages = await System.Threading.Tasks.Task.Run(() => localMessages.Recent());
                if (_lifetime.IsCancellationRequested || version != localReadVersion)
                    return;
                messageListVm.UpdateLocalMessages(messages.Select(m => new MessageItemViewModel(
                    m.CreatedAtUtc, m.Type, m.Title, m.Body, false, false,
                    () => localMessages.MarkRead(m.Id))).ToArray());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                errorLogger.Write("读取本机提示失败：" + ex.Message);
            }
        }
        // Store change events are marshalled to the dispatcher before refreshing; the direct call
        // after it fills the list once at startup.
        localMessages.Changed += () => Dispatcher.BeginInvoke(RefreshLocalMessages);
        RefreshLocalMessages();
        pages.Register("messages", () => new MessageListPage(messageListVm));
        pages.Register("截图/周期", () => new ScreenshotPeriodPage { DataContext = screenshotVm });
        pages.Register("交易设置", () => new TradeSettingsPage { DataContext = tradeSettingsVm });
        pages.Register("交易策略", () => new StrategyListPage { DataContext = strategyListVm });
        pages.Register("交易策略-eagleeye", () => new TradingStrategyPage { DataContext = tradingStrategyVm });
        pages.Register("跟单", () => new CopyTradingPage
        {
            DataContext = copyVm,
            HistoryRepo = logRepo,
            CurrentMt5Account = () => poller.LastSnapshot?.Account.Login ?? 0,
            SyncHistoryFromServer = () => syncService.DownloadOnceAsync()
        });
        pages.Register("personal-performance", () => new PersonalPerformancePage { DataContext = personalPerformanceVm });
        pages.Register("profit-loss", () => new ProfitLossPage { DataContext = profitLossVm });
        pages.Register("发布信号", () => new PublishSignalPage { DataContext = publishVm });
        pages.Register("个人主页", () => new Views.Profile.MyPublisherProfilePage { DataContext = publisherProfileVm });
        pages.Register("AI 模型", () => new AiModelPage { DataContext = aiModelVm });
        pages.Register("提示词", () => new PromptsPage { DataContext = promptsVm });
        pages.Register("风控设置", () => new RiskSettingsPage { DataContext = riskVm });
        pages.Register("过滤设置", () => new FilterSettingsPage { DataContext = filterVm });
        pages.Register("AI 提示词生成", () => new PromptGenPage { DataContext = promptGenVm });
        pages.Register("ai-analyze", () => new AnalyzePage { DataContext = analyzeVm });
        pages.Register("mt5-system", () => new Mt5SystemPage { DataContext = mt5SystemVm });
        // First registration of the account page. A second registration after MainViewModel exists
        // adds the OpenOwnLeaderDetail hook.
        pages.Register("account", () => new AccountPage(
            settings, _auth!,
            billing, copyApi, copyLocal, copyPublisher, modeGate,
            () => poller.LastSnapshot?.Account.Login ?? 0));
        var vm = new MainViewModel(settings, mt5, poller, scheduler, flagWriter, pages, tradeSettingsVm, newsVm, errorLogger.Write, modeGate,
            copyVm, marketQuotes, messageListVm);
        copyPublisher.RefreshHistoryAsync = _ => _historySync!.RefreshAsync();
        bool mainContentRendered = false;
        vm.IsCalendarTrailingPosition =
            (snapshot, position) => calendarFollow.IsTrailingPosition(snapshot, position);
        vmRef = vm;
        var mcpStore = new McpConfigStore();
        // Fires every 10 s; its Tick handler is attached further down.
        var mcpReconnect = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _mcpReconnect = mcpReconnect;
        // One permit. Connects and repair hold it, so only one of them drives the MCP connection
        // at a time.
        var mcpGate = new SemaphoreSlim(1, 1);
        // Holds keys of generation and message already shown, so each trading-setup problem is
        // announced once per connection generation.
        var tradingSetupNotices = new HashSet<string>();
        // The account login captured at the start of a repair. While it is non-zero, a reconnect
        // that lands on a different account is refused.
        long repairExpectedAccount = 0;
        bool repairingTradingSetup = false;
        var mcpConnectSync = new object();
        // The in-flight connect task shared by concurrent callers, guarded by mcpConnectSync.
        Task<bool>? activeMcpConnect = null;
        // Becomes true once the follow start time has been reset for this connection, or when no
        // follow is active. copyFollower.CanOperate also requires it.
        bool mcpFollowReady = false;
        // When launched with --windows-logon, automatic connects are allowed for 2 minutes from
        // now; otherwise MinValue disables them. A manual toggle or a successful connect also
        // closes this window.
        var logonConnectUntil = e.Args.Contains(
            "--windows-logon", StringComparer.Ordinal)
                ? TimeProvider.System.GetUtcNow().AddMinutes(2)
                : DateTimeOffset.MinValue;
        // Set after a successful connect. It tells an unexpected drop apart from a manual or
        // in-progress disconnect.
        bool mcpWasConnected = false;
        // The account the current settings were loaded for. A connect to a different account
        // triggers the account switch.
        long configuredMcpAccount = _configStore!.Mt5Login;
        // Order execution and publishing need the readiness flag plus a live connection; following
        // additionally needs the follow reset.
        _mcpConnection.CanExecute = () =>
            mcpReadyForTrading && _mcpConnection.IsConnected;
        copyPublisher.CanOperate = () =>
            mcpReadyForTrading && _mcpConnection.IsConnected;
        copyFollower.CanOperate = () =>
            mcpReadyForTrading && mcpFollowReady && _mcpConnection.IsConnected;
        // Builds an identity from the live snapshot and connection id, or null when either is
        // missing. The publisher shares the same delegate.
        copyFollower.CurrentIdentity = () =>
            _mcpConnection.IsConnected
            && _mcpConnection.Snapshot is { } snapshot
            && _mcpConnection.ConnectionId is { } connectionId
                ? new AnalysisIdentity(snapshot.Account.Login,
                    snapshot.Symbol, connectionId)
                : null;
        copyPublisher.CurrentIdentity = copyFollower.CurrentIdentity;
        // A manual check from the MT5 page only logs a failed result here.
        mt5SystemVm.CheckTradingSetupAsync = async () =>
        {
            var setupCheck = await _mcpConnection.CheckTradingSetupAsync(_lifetime.Token);
            if (!setupCheck.IsReady)
                errorLogger.Write($"MT5 下单环境检查未通过：{setupCheck.Message}");
        };
        mt5SystemVm.RepairTradingSetupAsync = async () =>
            await RepairTradingSetupAsync();
        mt5SystemVm.NotifyTradingSetupMessage = message =>
            DarkDialog.Info(message, "MT5 下单环境", MainWindow);
        // Main-symbol switches go through calendar follow. The connect delegate reconnects with
        // the same endpoint and key but the chosen symbol, and only when MCP is ready and lists
        // that symbol. It reports success only if the snapshot then shows that symbol; otherwise
        // it returns false without connecting.
        marketQuotes.SelectMt5Symbol = selected =>
            calendarFollow.SwitchMainSymbolAsync(
                selected,
                async () =>
                    mcpReadyForTrading && _mcpConnection.IsConnected
                    && _mcpConnection.Config is { } configured
                    && _mcpConnection.Symbols.Any(s => s.Symbol == selected)
                        ? await ConnectMcpWithLoadingAsync(
                            new McpConfig
                            {
                                Endpoint = configured.Endpoint,
                                Key = configured.Key,
                                Symbol = selected
                            }, showErrors: true, _lifetime.Token)
                          && mcpReadyForTrading && _mcpConnection.IsConnected
                          && _mcpConnection.Snapshot?.Symbol == selected
                        : false);
        // MCP 状态变化 → 刷新 MCP 页 + MT5 总开关 + 驱动自动下单（连接后状态已就绪）
        _mcpConnection.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            vm.RefreshMt5ConnectionState();
            mt5SystemVm.Refresh();
            scheduleTradingSetupNotice();
            // On disconnect the readiness flags drop, the main view disconnects and the EA symbol
            // clears. A warning appears only for an unexpected drop (previously connected, not
            // manual, no connect in progress) while the app is not closing.
            if (!_mcpConnection.IsConnected)
            {
                mcpReadyForTrading = false;
                mcpFollowReady = false;
                vm.DisconnectMt5();
                marketQuotes.SetEaSymbol(null);
                var unexpected = mcpWasConnected
                    && !_mcpConnection.ManualDisconnect
                    && !_mcpConnection.IsConnecting
                    && !vm.IsConnectingMt5;
                mcpWasConnected = false;
                if (unexpected && !_lifetime.IsCancellationRequested)
                    DarkDialog.Warn("MT5 连接已异常断开，程序不会自动重连。\n"
                                    + "请检查 MT5 与 MCP 服务后，点击「连接 MT5」重新连接。",
                        "MT5 已断开", MainWindow);
            }
        });
        // Refreshes the MCP snapshot every second while ready. refreshingMcp skips any tick that
        // arrives while a refresh is still running.
        var refreshMcpTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _mcpRefresh = refreshMcpTimer;
        bool refreshingMcp = false;
        refreshMcpTimer.Tick += async (_, _) =>
        {
            if (refreshingMcp || !mcpReadyForTrading || !_mcpConnection.IsConnected) return;
            refreshingMcp = true;
            try { await _mcpConnection.RefreshAsync(_lifetime.Token); }
            finally { refreshingMcp = false; }
        };
        refreshMcpTimer.Start();
        // While connected and ready, each tick retries the copy-follow reset. While disconnected,
        // it auto-connects only after the first render, without a manual disconnect or a running
        // connect, and inside the Windows-logon window. Outside that window the app never
        // reconnects by itself.
        mcpReconnect.Tick += async (_, _) =>
        {
            if (_lifetime.IsCancellationRequested) return;
            if (_mcpConnection.IsConnected && mcpReadyForTrading)
                await EnsureMcpFollowResetAppliedAsync();
            else if (mainContentRendered && !_mcpConnection.IsConnected
                     && !vm.IsConnectingMt5 && !_mcpConnection.ManualDisconnect
                     && TimeProvider.System.GetUtcNow() < logonConnectUntil)
            {
                var cfg = mcpStore.Load();
                // An unusable stored config means there is nothing to try, so the tick ends.
                if (!McpConfigStore.IsUsable(cfg)) return;
                try
                {
                    await ConnectMcpWithLoadingAsync(
                        cfg, showErrors: false, _lifetime.Token);
                }
                catch (OperationCanceledException)
                    when (_lifetime.IsCancellationRequested)
                {
                }
            }
        };
        mcpReconnect.Start();
        // MT5 总开关 → MCP 连接 / 断开（失败不自动重连）
        async Task ToggleMt5ConnectionAsync()
        {
            // When connected, this is a manual disconnect: flags are cleared first so Changed
            // handlers see not-ready. When disconnected, it connects from the stored config, or
            // opens the config dialog when none is usable or the connect fails.
            if (_mcpConnection.IsConnected)
            {
                // 已连接 → 用户主动断开
                logonConnectUntil = DateTimeOffset.MinValue;
                mcpWasConnected = false;
                mcpReadyForTrading = false;
                mcpFollowReady = false;
                _mcpConnection.Disconnect();
                vm.DisconnectMt5();
                vm.RefreshMt5ConnectionState();
            }
            else
            {
                // Any user toggle ends the automatic logon-connect window.
                logonConnectUntil = DateTimeOffset.MinValue;
                var cfg = mcpStore.Load();
                // With no usable config, the dialog asks for one and connects from there without
                // error popups.
                if (!McpConfigStore.IsUsable(cfg))
                {
                    var dlg = new McpConnectDialog(mcpStore,
                        (c, ct) => ConnectMcpWithLoadingAsync(
                            c, showErrors: false, ct),
                        null)
                    { Owner = MainWindow };
                    dlg.ShowDialog();
                }
                else
                {
                    var success = await ConnectMcpWithLoadingAsync(
                        cfg, showErrors: true, _lifetime.Token);
                    // A failed connect reopens the dialog with a retry hint so the endpoint or key
                    // can be edited.
                    if (!success)
                    {
                        var again = new McpConnectDialog(mcpStore,
                            (c, ct) => ConnectMcpWithLoadingAsync(
                                c, showErrors: false, ct),
                            "连接失败，可修改配置后重试。")
                        { Owner = MainWindow };
                        again.ShowDialog();
                    }
                }
            }
        }
        vm.ToggleMt5ConnectionAsync = ToggleMt5ConnectionAsync;
        // Opens the config dialog only when no connect is running, and returns a completed task
        // either way.
        mt5SystemVm.ConfigureMcpAsync = () =>
        {
            if (!vm.IsConnectingMt5)
            {
                var dlg = new McpConnectDialog(mcpStore,
                    (c, ct) => ConnectMcpWithLoadingAsync(
                        c, showErrors: false, ct),
                    null)
                { Owner = MainWindow };
                dlg.ShowDialog();
            }
            return Task.CompletedTask;
        };
        // The main view uses the full preparation with error capture and a setup check. The pages
        // below only toggle the connection when it is down and then report readiness.
        vm.PrepareMt5Async = prepareMt5ForTradingAsync;
        tradingStrategyVm.PrepareMt5Async = async () =>
        {
            if (_mcpConnection.IsConnected == false)
                await ToggleMt5ConnectionAsync();

            return mcpReadyForTrading && _mcpConnection.IsConnected;
        };
        copyVm.PrepareMt5Async = async () =>
        {
            if (_mcpConnection.IsConnected == false)
                await ToggleMt5ConnectionAsync();

            return mcpReadyForTrading && _mcpConnection.IsConnected;
        };
        analyzeVm.PrepareMt5Async = async () =>
        {
            if (_mcpConnection.IsConnected == false)
                await ToggleMt5ConnectionAsync();
            return mcpReadyForTrading && _mcpConnection.IsConnected;
        };
        kLineVm.PrepareMt5Async = async () =>
        {
            if (_mcpConnection.IsConnected == false)
                await ToggleMt5ConnectionAsync();

            return mcpReadyForTrading && _mcpConnection.IsConnected;
        };
        // Read now so the initial connect after the window shows uses the config stored at
        // startup.
        var initialMcpConfig = mcpStore.Load();
        // Registers the account page again now that vm exists, adding OpenOwnLeaderDetail, which
        // navigates to the copy page and opens the own leader detail.
        pages.Register("account", () => new AccountPage(
            settings, _auth!,
            billing, copyApi, copyLocal, copyPublisher, modeGate,
            () => poller.LastSnapshot?.Account.Login ?? 0)
        {
            OpenOwnLeaderDetail = shareCode =>
            {
                vm.Navigate("跟单");
                copyVm.OpenOwnLeaderDetailAsync(shareCode);
            }
        });
        vm.StopPublishingForShutdownAsync = publishVm.StopForShutdownAsync;
        copyVm.SignalDeleted = publishVm.OnSignalDeleted;
        publishVm.SignalNameChanged += vm.RefreshPublishingNickname;
        copyVm.NavigateToRealtimeRequested = () => vm.Navigate("realtime");
        copyVm.EditPublisherProfileRequested = () => vm.Navigate("个人主页");
        realtimePanel.DataContext = vm;
        // The publishing indicator follows LeadActive now and on every gate change.
        vm.SetPublishingSignal(modeGate.LeadActive);
        modeGate.Changed += () => vm.SetPublishingSignal(modeGate.LeadActive);
        copyPublisher.FollowerCountChanged += count => vm.SetFollowerCount(count);
        vm.OpenMyLeaderDetail = () =>
        {
            vm.Navigate("跟单");
            copyVm.OpenOwnLeaderDetailAsync((string?)null);
        };
        vm.OpenFollowingDetail = () =>
        {
            vm.Navigate("跟单");
            copyVm.OpenFollowingDetailAsync();
        };
        realtimePanel.HistoryRepo = logRepo;
        realtimePanel.CurrentMt5Account = () => poller.LastSnapshot?.Account.Login ?? 0;
        realtimePanel.SyncHistoryFromServer = () => syncService.DownloadOnceAsync();
        realtimePanel.KLineVm = kLineVm;
        // Bar polling starts only after the K-line view model that reads from it is wired.
        barPoller.Start();
        flagWriter.Error += errorLogger.Write;
        _aiClient.Log += errorLogger.Write;
        failurePoller.Failed += vm.OnTradeFailure;
        failurePoller.Error += errorLogger.Write;
        failurePoller.Start();
        billing.Error += errorLogger.Write;
        // Started early without awaiting; ShowStartupRemindersAsync awaits the same task, so
        // reminders use the refreshed account data.
        var initialBillingRefresh = billing.RefreshAsync(true);
        WireLowBalanceReminder(billing, () => vmRef?.Navigate("account"));
        // Fill popups are skipped when the EagleEye strategy is in use or the user turned them
        // off. They centre on the main window once it is loaded, otherwise on screen.
        fillDetector.Filled += fill => Current?.Dispatcher.BeginInvoke(() =>
        {
            if (eagleEyeStore.LoadUseStrategy())
                return;
            if (!settings.Trading.ShowTradeSuccessPopup)
                return;
            var popup = new TradeFillNotificationWindow(fill);
            if (Current?.MainWindow is { IsLoaded: true } owner)
            {
                popup.Owner = owner;
                popup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                popup.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            popup.Show();
        });
        var window = new MainWindow { DataContext = vm };
        MainWindow = window;
        // Runs once because it unsubscribes itself. After the first render it sets
        // mainContentRendered, which the reconnect timer and the connect path check. It then
        // enables history fetch and starts the server download, the history sync's first pass and
        // the offline reconciler.
        void OnContentRendered(object? sender, EventArgs args)
        {
            window.ContentRendered -= OnContentRendered;
            if (_lifetime.IsCancellationRequested)
                return;
            mainContentRendered = true;
            _marketDataSync.EnableHistory();
            _ = syncService.DownloadOnceAsync();
            _ = _historySync.FirstConnectedAsync();
            offlineReconciler.ArmOnce();
        }
        window.ContentRendered += OnContentRendered;
        new BroadcastMessagePopup(window, broadcastInbox);
        window.Loaded += (_, _) => broadcastInbox.Start();
        window.Loaded += async (_, _) => await newsVm.RefreshAsync();
        window.Closed += (_, _) => broadcastInbox.Dispose();
        window.Show();
        // From here on, closing the main window ends the app; the Closed handler below also calls
        // Shutdown.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        window.Closed += (_, _) => Shutdown();
        vm.Bootstrap();
        // Auto-connects with the config stored at startup without error dialogs; failures are only
        // logged.
        if (McpConfigStore.IsUsable(initialMcpConfig))
            _ = ConnectMcpWithLoadingAsync(initialMcpConfig, showErrors: false, _lifetime.Token);
        // Queued so the reminders run after the startup sequence has returned to the dispatcher.
        Dispatcher.BeginInvoke(ShowStartupRemindersAsync);
        // The hotkey switches to the analysis page and captures charts there.
        _screenshotHotkey = new ScreenshotHotkeyService(window, async () =>
        {
            vm.Navigate("ai-analyze");
            await analyzeVm.CaptureChartsAsync();
        }, errorLogger.Write);
        _screenshotHotkey.Start();

        async Task ShowStartupRemindersAsync()
        {
            // Reminders are skipped when the billing refresh throws or returns false, so an
            // offline or unauthorized start shows nothing. "Not activated" opens the activation
            // dialog and refreshes on success; "expiring" shows the days left.
            bool refreshed;
            try
            {
                refreshed = await initialBillingRefresh;
            }
            catch (Exception ex)
            {
                errorLogger.Write("启动激活提醒：账户信息刷新异常，跳过提醒。" + ex.Message);
                return;
            }
            if (!refreshed)
            {
                errorLogger.Write("启动激活提醒：账户信息刷新失败（离线/未授权），跳过提醒。");
                return;
            }
            var prompt = ActivationReminder.Decide(billing.Info?.VipExpiresAt, DateTime.UtcNow);
            switch (prompt.Kind)
            {
                case ActivationPromptKind.NotActivated:
                    if (new ActivateWindow(_auth!) { Owner = MainWindow }.ShowDialog() == true)
                        await billing.RefreshAsync(force: true);
                    break;
                case ActivationPromptKind.Expiring:
                    ShowActivationExpiringReminder(prompt.DaysLeft);
                    break;
            }
            // The token is captured before the await. If it changed meanwhile, for example cleared
            // by an unauthorized session, or the app is closing, the subscription reminder is
            // dropped.
            string authToken = settings.Auth.Token;
            List<CopyExpiringSubscriptionDto>? expiring;
            try
            {
                expiring = await copyApi.GetExpiringPublisherSubscriptionsAsync(_lifetime.Token);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                return;
            }
            if (expiring is null || authToken != settings.Auth.Token || _lifetime.IsCancellationRequested)
                return;
            // The warning appears only when CopySubscriptionReminder returns text for these
            // subscriptions and the current balance, and the window is still loaded.
            var reminder = CopySubscriptionReminder.LowBalanceMessage(expiring, billing.Balance, DateTime.UtcNow);
            if (reminder is not null && window.IsLoaded)
                DarkDialog.Warn(reminder, "订阅即将到期，余额不足", window);
        }

        // Reads Market Watch quotes through a separate short-lived client whose CanExecute returns
        // false. The account is checked before and after the read, and the connection generation
        // must be unchanged. Any mismatch throws, so the quotes never come from another account or
        // connection.
        async Task<IReadOnlyList<Mt5McpClient.SymbolInfo>> ReadSymbolQuotesAsync(CancellationToken token)
        {
            long generation = _mcpConnection.Generation;
            var config = _mcpConnection.Config
                ?? throw new InvalidOperationException("MT5 未连接");
            long account = _mcpConnection.Snapshot?.Account.Login ?? 0;
            if (!_mcpConnection.IsConnected || account <= 0)
                throw new InvalidOperationException("MT5 未连接");
            using var client = new Mt5McpClient { CanExecute = () => false };
            client.Configure(config, config.Key);
            if (await client.GetAccountLoginAsync(token) != account)
                throw new InvalidOperationException("点差读取账号不匹配");
            var quotes = await client.GetMarketWatchSymbolsAsync(token);
            if (await client.GetAccountLoginAsync(token) != account
                || !_mcpConnection.IsConnected
                || generation != _mcpConnection.Generation)
                throw new InvalidOperationException("点差读取期间 MT5 连接已变化");
            return quotes;
        }

        // Shows at most one notice per generation and message, and only while MCP is ready and the
        // last setup check failed; it is skipped during a repair or a manual check. The dialog is
        // queued and re-checks those conditions first. It offers a one-click repair when the
        // problem is repairable, otherwise a warning.
        void scheduleTradingSetupNotice()
        {
            if (repairingTradingSetup || mt5SystemVm.CheckingTradingSetup
                || !mcpReadyForTrading
                || _mcpConnection.TradingSetup is not { IsReady: false } setup)
                return;
            string noticeKey = $"{_mcpConnection.Generation}:{setup.Message}";
            if (!tradingSetupNotices.Add(noticeKey))
                return;
            long generation = _mcpConnection.Generation;
            Dispatcher.BeginInvoke(async () =>
            {
                // 排队期间若修复已开始或 Generation 已变（账户切换、断开），则不再提示
                if (repairingTradingSetup || mt5SystemVm.CheckingTradingSetup || generation != _mcpConnection.Generation
                    || _mcpConnection.IsConnected is false)
                    return;
                if (setup.CanRepair)
                {
                    string body = setup.Message
                        + "\n\n一键修复将备份交易权限配置，正常重启当前 MT5，并重新检查。"
                        + "修复期间暂停分析和下单。";
                    if (DarkDialog.Confirm(body,
                            "MT5 下单环境需要修复", MainWindow,
                            okText: "一键修复", cancelText: "稍后处理"))
                    {
                        await RepairTradingSetupAsync(
                            confirmed: true);
                    }
                }
                else
                {
                    DarkDialog.Warn(
                        setup.Message
                        + "\n\n请处理后在「MT5 实例」页点击「检查下单环境」。"
                        + "当前继续使用行情分析，暂停下单。",
                        "MT5 下单环境检查未通过", MainWindow);
                }
            });
        }

        // Preconditions: no repair already running, MCP connected with a config, setup marked
        // repairable, and confirmation unless the caller already asked. mcpGate is held only
        // around the repair call, because the reconnect loop goes through
        // ConnectMcpWithLoadingCoreAsync, which takes the same gate.
        async Task RepairTradingSetupAsync(bool confirmed = false)
        {
            if (repairingTradingSetup)
            {
                DarkDialog.Info("正在修复并重启 MT5，请等待当前操作完成。",
                    "MT5 正在修复", MainWindow);
                return;
            }
            if (!_mcpConnection.IsConnected
                || _mcpConnection.Config is not { } currentConfig)
            {
                DarkDialog.Warn("MT5 已断开，请先重新连接后再修复。",
                    "MT5 未连接", MainWindow);
                return;
            }
            if (_mcpConnection.TradingSetup is not { CanRepair: true })
            {
                DarkDialog.Info(_mcpConnection.TradingSetup?.Message
                        ?? "请先检查 MT5 下单环境后再修复。",
                    "MT5 当前无法修复", MainWindow);
                return;
            }
            if (!confirmed && !DarkDialog.Confirm(
                    "将备份交易权限配置，正常重启当前 MT5 并重新检查。修复期间暂停分析和下单。",
                    "修复 MT5 下单环境", MainWindow,
                    okText: "修复并重启", cancelText: "取消"))
            {
                return;
            }
            // Flags are cleared and IsConnectingMt5 is set before the repair, so no trading runs
            // and no unexpected-disconnect warning fires while MT5 restarts.
            repairingTradingSetup = true;
            vm.OrdersPaused = true;
            if (!vm.IsPaused)
                vm.TogglePause();
            // The current config is copied now, because the restart drops the connection and its
            // config.
            var reconnectConfig = new McpConfig
            {
                Endpoint = currentConfig.Endpoint,
                Key = currentConfig.Key,
                Symbol = currentConfig.Symbol,
            };
            // Recorded so the reconnect refuses a terminal that comes back on another account.
            repairExpectedAccount
                = _mcpConnection.Snapshot?.Account.Login ?? 0;
            mcpWasConnected = false;
            mcpReadyForTrading = false;
            mcpFollowReady = false;
            vm.IsConnectingMt5 = true;
            try
            {
                await mcpGate.WaitAsync(_lifetime.Token);
                try
                {
                    await _mcpConnection.RepairTradingSetupAsync(
                        _lifetime.Token);
                }
                finally { mcpGate.Release(); }
                // MCP readiness stays false while MT5 is restarting. It must wait
                // through ordinary handshake/refresh failures.
                using var repairReadiness = CancellationTokenSource
                    .CreateLinkedTokenSource(_lifetime.Token);
                // Reconnect budget: up to 10 attempts, each after a 1 s delay, all within 40 s.
                // Ordinary failures just retry; the timeout cancels the delay and lands in the
                // catch like any other failure.
                repairReadiness.CancelAfter(TimeSpan.FromSeconds(40));
                bool reconnected = false;
                for (int attempt = 0; attempt < 10 && !reconnected; attempt++)
                {
                    await Task.Delay(1000, repairReadiness.Token);
                    reconnected = await ConnectMcpWithLoadingAsync(
                        reconnectConfig, showErrors: false,
                        repairReadiness.Token);
                }
                mt5SystemVm.Refresh();
                if (!reconnected)
                    throw new InvalidOperationException(
                        "MT5 已重启，但 MCP 尚未重新连接，请检查终端并点击「连接MT5」");
                // Success needs both a reconnect and a passing setup check. Either failure becomes
                // an exception, so the catch shows one warning and leaves OrdersPaused, set above,
                // as it is.
                if (_mcpConnection.TradingSetup
                    is not { IsReady: true } finalCheck)
                    throw new InvalidOperationException(
                        _mcpConnection.TradingSetup?.Message
                        ?? "修复后检查未通过");
                DarkDialog.Success(
                    "MT5 下单环境检查通过。请点击「开始下单」开启自动交易。",
                    "MT5 修复完成", MainWindow);
            }
            catch (Exception ex)
            {
                errorLogger.Write($"MT5 下单环境修复未完成：{ex.Message}");
                DarkDialog.Warn(
                    ex.Message + "\n\n自动下单保持暂停，请检查「MT5 实例」页的状态后重试。",
                    "MT5 修复未完成", MainWindow);
            }
            finally
            {
                // Always restores the repair flags and refreshes both views, whatever the outcome.
                repairExpectedAccount = 0;
                repairingTradingSetup = false;
                vm.IsConnectingMt5 = false;
                mt5SystemVm.Refresh();
                vm.RefreshMt5ConnectionState();
            }
        }

        async Task<bool> prepareMt5ForTradingAsync()
        {
            // When already ready, the setup check is re-run; it reports ready only when the check
            // passes, and schedules a notice otherwise.
            if (mcpReadyForTrading && _mcpConnection.IsConnected)
            {
                var check = await _mcpConnection.CheckTradingSetupAsync(
                    _lifetime.Token);
                if (check.IsReady)
                    return true;
                scheduleTradingSetupNotice();
                return false;
            }
            // When not ready, connects from the stored config, or shows an error when none is
            // stored.
            var cfg = mcpStore.Load();
            if (McpConfigStore.IsUsable(cfg) == false)
            {
                DarkDialog.Error("MCP 服务地址或密钥未配置，请先在「MT5 实例」页完成配置。",
                    "MCP 连接失败", MainWindow);
                return false;
            }
            // A temporary Error handler captures the last connection error for the dialog. It is
            // removed in finally, so repeated calls do not stack handlers.
            string? reason = null;
            void capture(string message) =>
                reason = message;
            _mcpConnection.Error += capture;
            bool success;
            try
            {
                success = await ConnectMcpWithLoadingAsync(
                    cfg, showErrors: false, _lifetime.Token);
            }
            finally { _mcpConnection.Error -= capture; }
            // Connected but with the setup not ready returns false after scheduling a notice,
            // instead of the connection error dialog.
            if (success && mcpReadyForTrading
                && _mcpConnection.IsConnected)
            {
                if (_mcpConnection.TradingSetup?.IsReady == true)
                    return true;
                scheduleTradingSetupNotice();
                return false;
            }
            DarkDialog.Error(
                "无法通过 MCP 连接 MT5："
                + (reason ?? "握手、账户、品种或 K 线验证未通过")
                + "\n请检查 MCP 服务地址和密钥后重试。",
                "MCP 连接失败", MainWindow);
            return false;
        }
        async Task<bool> ConnectMcpWithLoadingAsync(
            McpConfig config, bool showErrors, CancellationToken ct)
        {
            // Coalesces concurrent connects: while one is running, later callers await that same
            // task, and their own config and showErrors are not used. WaitAsync lets each caller
            // stop waiting on its own token while the shared attempt continues. The shared slot is
            // cleared only by a caller that sees that task completed.
            Task<bool> task;
            lock (mcpConnectSync)
            {
                if (activeMcpConnect is { IsCompleted: false })
                    task = activeMcpConnect;
                else
                    task = ConnectMcpWithLoadingCoreAsync(config, showErrors, ct);
                activeMcpConnect = task;
            }
            try { return await task.WaitAsync(ct); }
            finally
            {
                lock (mcpConnectSync)
                    if (ReferenceEquals(activeMcpConnect, task) && task.IsCompleted)
                        activeMcpConnect = null;
            }
        }

        async Task<bool> ConnectMcpWithLoadingCoreAsync(
            McpConfig config, bool showErrors, CancellationToken ct)
        {
            // Acquired before the try, so the finally only releases a gate that was actually
            // taken. A cancellation here throws to the caller without touching any state.
            await mcpGate.WaitAsync(ct);
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                ct, _lifetime.Token);
            var connectionToken = cancellation.Token;
            try
            {
                // All readiness flags stay down for the whole attempt, so nothing trades on a
                // half-validated connection.
                mcpWasConnected = false;
                mcpReadyForTrading = false;
                mcpFollowReady = false;
                vm.IsConnectingMt5 = true;
                bool connected = await _mcpConnection.ConnectAsync(
                    config, connectionToken);
                if (!connected)
                {
                    if (showErrors)
                        DarkDialog.Warn("MCP 未能完成握手、账户、品种或 K 线验证。"
                                        + "程序将继续使用服务器行情。",
                            "MT5 未连接");
                    return false;
                }
                // After connecting, the MQL5 folder is looked up to prepare the calendar script
                // and clean MT5 logs there.
                if (_mcpConnection.Client is { } connectedClient)
                {
                    string mql5 = await connectedClient
                        .GetMql5FolderAsync(connectionToken);
                    await connectedClient.PrepareCalendarScriptOnConnectAsync(
                        mql5, connectionToken);
                    Mt5LogCleaner.CleanFromMql5Dir(mql5);
                }

                long account = _mcpConnection.Snapshot?.Account.Login ?? 0;
                long generation = _mcpConnection.Generation;
                // A non-positive login fails the connect. During a repair, the terminal must also
                // come back on the same account.
                if (account <= 0)
                    throw new InvalidOperationException("MCP 未返回有效 MT5 账户");
                if (repairExpectedAccount > 0
                    && account != repairExpectedAccount)
                    throw new InvalidOperationException(
                        "重启后 MT5 账户发生变化，未恢复下单，请确认登录账户");
                // Account switch, run when the store or this session's configured account differs
                // from the connected one. The old account's settings are saved and the store
                // re-activated for the new login. Settings are then reset and reloaded, prompts
                // re-pointed and migrated, and server config offered. Finally every account-scoped
                // store and page reloads before settings are saved.
                if (_configStore.Mt5Login != account
                    || configuredMcpAccount != account)
                {
                    // 切账户前保存当前页（含代码框）至 DB
                    tradingStrategyVm.FlushPendingSave();
                    string oldKey = _configStore.AccountKeyForDb;
                    bool firstBind = _configStore.Mt5Login == 0;
                    _configStore.Save(settings);
                    _configStore.Activate(login.WebUser, account);
                    // On the first bind, prompt sets are moved from the old key to the new one
                    // when no folder for the old key exists under AccountsRoot.
                    if (firstBind
                        && Directory.Exists(Path.Combine(
                            _configStore.AccountsRoot, oldKey)) == false)
                    {
                        prompts.Sets.MoveAccountIfEmpty(
                            oldKey, _configStore.AccountKeyForDb);
                    }
                    // 重置账户级设置，并读取新账户配置。
                    new AccountConfigSubset().ApplyTo(settings);
                    _configStore.LoadInto(settings);
                    prompts.SetAccount(
                        _configStore.AccountKeyForDb,
                        _configStore.PromptsDir);
                    var idMap = prompts.Load();
                    // The same legacy id migration as at startup; GetValueOrDefault gives 0 for an
                    // unknown id.
                    if (!string.IsNullOrWhiteSpace(
                            settings.Trading.LegacyPromptSetId))
                    {
                        settings.Trading.PromptSetPk = idMap.GetValueOrDefault(
                            settings.Trading.LegacyPromptSetId);
                        settings.Trading.LegacyPromptSetId = "";
                    }
                    // 拉取服务端配置；存在则询问“从服务器同步”，用户选否保留本地。
                    await onboardConfigSyncAsync(account);
                    ReconcilePromptSelection();
                    if (prompts.MergeDuplicateCustoms()
                            .TryGetValue(settings.Trading.PromptSetPk,
                                         out var mergedPromptSetPk))
                    {
                        settings.Trading.PromptSetPk = mergedPromptSetPk;
                    }
                    eagleEyeStore.SetAccountPath(_configStore.EagleEyePath);
                    kLineVm.SetAccount(_configStore.AccountKeyForDb);
                    // 账户级状态（跟单绑码等）按新账户隔离加载
                    copyLocal.Load();
                    copyPublisher.Enabled = copyLocal.LeadEnabled;
                    // Re-applies the publish/follow exclusion for the newly loaded account,
                    // keeping publishing.
                    if (copyLocal.LeadEnabled && copyLocal.FollowEnabled)
                        copyLocal.FollowEnabled = false;
                    copyFollower.SetAccountKey(_configStore.AccountKeyForDb);
                    copyVm.LoadFromSettings();
                    publishVm.LoadFromSettings();
                    tradeSettingsVm.ResetCommand.Execute(null);
                    tradeSettingsVm.RefreshSets();
                    aiModelVm.ResetCommand.Execute(null);
                    riskVm.ResetCommand.Execute(null);
                    filterVm.ResetCommand.Execute(null);
                    screenshotVm.ResetCommand.Execute(null);
                    promptsVm.ReloadFromDisk();
                    tradingStrategyVm.Reload();
                    settings.Save();
                    // Recorded so a later connect to the same account skips the switch.
                    configuredMcpAccount = account;
                }
                // The awaits above may have let the connection change, so the generation, a fresh
                // refresh and the account are re-checked before anything is enabled.
                connectionToken.ThrowIfCancellationRequested();
                if (generation != _mcpConnection.Generation
                    || !await _mcpConnection.RefreshAsync(connectionToken)
                    || _mcpConnection.Snapshot?.Account.Login != account)
                    throw new InvalidOperationException(
                        "MT5 账户或连接在配置载入期间已切换");
                // Settings-driven state is applied again whether or not the account changed.
                copyPublisher.SymbolWhitelist = settings.CopyTrading.SymbolWhitelist;
                modeGate.LeadActive = copyLocal.LeadEnabled;
                scheduler.UpdateFromSettings();

                // The follow reset runs before readiness is set, so the follower cannot act before
                // its start time has been reset.
                await EnsureMcpFollowResetAppliedAsync();
                connectionToken.ThrowIfCancellationRequested();
                if (generation != _mcpConnection.Generation
                    || !_mcpConnection.IsConnected)
                    throw new InvalidOperationException("MT5 连接已失效");

                // The terminal's actual symbol is written back into the config and saved, so the
                // next start connects with it.
                config.Symbol = _mcpConnection.Snapshot!.Symbol;
                mcpStore.Save(config);
                marketQuotes.SetMt5Symbols(_mcpConnection.Symbols.Select(s => s.Symbol), config.Symbol);
                // A failed setup check does not block readiness: it is logged and later surfaced
                // by scheduleTradingSetupNotice, while prepareMt5ForTradingAsync still reports not
                // ready until the check passes.
                var setupCheck = await _mcpConnection.CheckTradingSetupAsync(connectionToken);
                if (!setupCheck.IsReady)
                    errorLogger.Write($"MT5 下单环境检查未通过：{setupCheck.Message}");
                // Readiness and the was-connected flag are set only after every check above, and
                // the logon window closes.
                mcpReadyForTrading = true;
                mcpWasConnected = true;
                logonConnectUntil = DateTimeOffset.MinValue;
                // 初始化监控
                vm.StartConnectedServices();
                // The history sync's first-connected pass runs here only if the window has already
                // rendered; otherwise OnContentRendered starts it.
                if (mainContentRendered)
                    _ = _historySync.FirstConnectedAsync();
                mt5SystemVm.Refresh();
                vm.RefreshMt5ConnectionState();
                scheduleTradingSetupNotice();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure marks the connection unavailable with the message and returns false
                // instead of throwing to callers.
                _mcpConnection.MarkUnavailable(ex.Message);
                errorLogger.Write("MCP 连接失败: " + ex.Message);
                if (showErrors)
                    DarkDialog.Warn("MT5 连接失败："
                                    + ex.Message + "\n程序将继续使用服务器行情。",
                        "MT5 未连接");
                return false;
            }
            finally
            {
                // A connect that ends disconnected never leaves readiness set, and the gate is
                // released on every path.
                if (!_mcpConnection.IsConnected) mcpReadyForTrading = false;
                vm.IsConnectingMt5 = false;
                mcpGate.Release();
            }
        }

        async Task EnsureMcpFollowResetAppliedAsync()
        {
            // Runs once per connection. With no active follow it just mirrors the connection
            // state. Otherwise it asks the server to reset the follow start for the share code,
            // and discards the answer if the generation, the connection or the code changed during
            // the call. A failed reset leaves mcpFollowReady false, so the reconnect timer
            // retries.
            if (mcpFollowReady) return;
            if (!copyFollower.Enabled
                || string.IsNullOrWhiteSpace(copyFollower.FollowShareCode))
            {
                mcpFollowReady = _mcpConnection.IsConnected;
                return;
            }
            long generation = _mcpConnection.Generation;
            string code = copyFollower.FollowShareCode;
            var reset = await copyApi.ResetFollowFromAsync(code);
            if (generation != _mcpConnection.Generation
                || !_mcpConnection.IsConnected || code != copyFollower.FollowShareCode)
                return;
            mcpFollowReady = reset.Ok;
            if (!reset.Ok)
                errorLogger.Write("恢复跟单前重置起始时间失败: " + reset.Message);
        }

        async Task onboardConfigSyncAsync(long mt5Login)
        {
            // Offers server config only when AccountConfigConflict.Decide asks for a prompt; a
            // null meta or any other decision keeps the local settings. App cancellation throws,
            // aborting the surrounding connect.
            var meta = await _cfgSync!.MetaAsync(mt5Login);
            _lifetime.Token.ThrowIfCancellationRequested();
            if (meta is null)
                return;
            if (AccountConfigConflict.Decide(meta.Exists, meta.Version, _configStore!.Sync.Version)
                != ConflictDecision.Prompt)
                return;
            if (!DarkDialog.Confirm("服务器存在更新的配置，是否从服务器同步？",
                    "配置同步", null,
                    okText: "从服务器同步", cancelText: "保留本地"))
            {
                // Declining records the server version and update time in the local sync state.
                _configStore.UpdateSync(meta.Version, meta.UpdatedAtUtc);
                return;
            }
            var payload = await _cfgSync.GetAsync(mt5Login);
            _lifetime.Token.ThrowIfCancellationRequested();
            if (payload is null || !payload.Exists)
                return;
            try
            {
                // A downloaded payload is applied to the store and loaded into settings, then
                // prompts are invalidated and the selection reconciled. Any failure here is only
                // logged.
                _configStore.ApplyDownloaded(payload);
                _configStore.LoadInto(settings);
                prompts.Invalidate();
                ReconcilePromptSelection();
                DarkToast.Success("已从服务器同步配置");
            }
            catch (Exception ex)
            {
                errorLogger.Write("配置同步失败: " + ex.Message);
            }
        }

        void ReconcilePromptSelection()
        {
            // Saves settings only when the selected set changed, then warns if the selected
            // default disappeared.
            var update = prompts.ReconcileSelectionWithNotice(settings);
            if (update.SelectionChanged)
                settings.Save();
            ApplyCatalog(update);
        }

        async Task<string> UpdateDefaultPromptsAsync()
        {
            // Downloads the default sets and applies them to the prompt store, saving settings
            // when the selection changed. It returns a count message, e.g. 5 sets gives
            // "已更新默认提示词，共 5 套". Exceptions propagate to the caller.
            var sets = await _defaultPromptsApi!.DownloadAsync(_lifetime.Token);
            var catalog = prompts.ApplyCatalog(sets, settings);
            if (catalog.SelectionChanged)
                settings.Save();
            ApplyCatalog(catalog);
            return $"已更新默认提示词，共 {sets.Count} 套";
        }
    }

    /// <summary>
    /// The only caller that passes true, so a normal exit gets the bounded upload waits.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        Cleanup(true);
        base.OnExit(e);
    }

    /// <summary>
    /// The history, profile and balance sync services are disposed first, then the lifetime token
    /// is cancelled, pollers and timers stop, and claims are released. Each upload waits at most 5
    /// s, and any error is swallowed so exit continues. The copy publisher and follower are
    /// disabled before disposal, and the instance slot is released last.
    /// </summary>
    private void Cleanup(bool uploadPending)
    {
        if (Interlocked.Exchange(ref _cleanupStarted, 1) != 0)
            return;
        _historySync?.Dispose();
        _accountProfileSync?.Dispose();
        _balanceSync?.Dispose();
        _lifetime.Cancel();
        _marketDataSync?.Stop();
        _marketDataApi?.Dispose();
        _barPoller?.Stop();
        _claimRefreshTimer?.Stop();
        _claims?.Release();
        try
        {
            if (uploadPending && _sync is not null)
                _sync.UploadPendingAsync(default).Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }
        try
        {
            // Config is uploaded only for a bound MT5 account (Mt5Login > 0). When the upload
            // finishes in time, its version and time are recorded locally.
            if (uploadPending && _cfgSync is not null && _configStore is { Mt5Login: > 0 })
            {
                var upload = _cfgSync.UploadAsync(_configStore.BuildUpload());
                if (upload.Wait(TimeSpan.FromSeconds(5)) && upload.Result is { } result)
                    _configStore.UpdateSync(result.Version, result.UpdatedAtUtc);
            }
        }
        catch
        {
        }
        _sync?.Dispose();
        _cfgSync?.Dispose();
        _defaultPromptsApi?.Dispose();
        if (_copyPublisher is not null)
            _copyPublisher.Enabled = false;
        if (_copyFollower is not null)
            _copyFollower.Enabled = false;
        _copyPublisher?.Dispose();
        _copyFollower?.Dispose();
        _profitLoss?.Dispose();
        _copyApi?.Dispose();
        _customerHeartbeat?.Dispose();
        _newsApi?.Dispose();
        _mcpReconnect?.Stop();
        _mcpRefresh?.Stop();
        _strategyRunner?.Dispose();
        _mcpConnection?.Dispose();
        _screenshotHotkey?.Dispose();
        _auth?.Dispose();
        _slots?.Dispose();
    }

    /// <summary>
    /// Loops between the login, register and password-reset windows until a login succeeds, or a
    /// dialog closes without a navigation choice, which returns Ok false. pendingUsername carries
    /// the name between windows. loginRequested goes to the next login window once after a
    /// successful reset, then is cleared.
    /// </summary>
    private static LoginResult EnsureLoggedIn(AppSettings settings, AuthApiClient auth)
    {
        string? pendingUsername = null;
        bool showRegister = false;
        bool showReset = false;
        bool loginRequested = false;
        while (true)
        {
            if (showReset)
            {
                var resetWindow = new PasswordResetWindow(auth);
                bool resetOk = resetWindow.ShowDialog() == true;
                loginRequested = resetOk && resetWindow.ResetUsername is not null;
                if (loginRequested)
                {
                    pendingUsername = resetWindow.ResetUsername;
                    // Resetting the password of the saved user clears the remembered password,
                    // token and expiry.
                    if (string.Equals(pendingUsername, settings.Auth.Username,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        settings.Auth.RememberPassword = false;
                        settings.Auth.EncryptedPassword = "";
                        settings.Auth.Token = "";
                        settings.Auth.ExpiresAt = null;
                        try { settings.Save(); } catch { }
                    }
                }
                showReset = false;
                continue;
            }
            if (!showRegister)
            {
                var loginWindow = new LoginWindow(settings, auth, pendingUsername, loginRequested);
                loginRequested = false;
                bool? dialogResult = loginWindow.ShowDialog();
                if (dialogResult == true && loginWindow.LoginSucceeded)
                {
                    // A forced password change must succeed before the login counts. Cancelling
                    // returns to the login window with the same username passed back; a successful
                    // change drops the remembered password.
                    if (loginWindow.MustChangePassword)
                    {
                        bool? changed = new ChangePasswordWindow(auth, forced: true).ShowDialog();
                        if (changed == true)
                        {
                            settings.Auth.RememberPassword = false;
                            settings.Auth.EncryptedPassword = "";
                            try { settings.Save(); } catch { }
                        }
                        else
                        {
                            // 未修改密码则回到登录窗口
                            pendingUsername = loginWindow.Username;
                            continue;
                        }
                    }
                    return new LoginResult(true, loginWindow.LoggedInUsername);
                }
                if (dialogResult == true && loginWindow.GoToRegister)
                {
                    showRegister = true;
                    pendingUsername = null;
                    continue;
                }
                if (dialogResult == true && loginWindow.GoToResetPassword)
                {
                    showReset = true;
                    pendingUsername = loginWindow.Username;
                    continue;
                }
                return new LoginResult(false, "");
            }
            var registerWindow = new RegisterWindow(auth);
            if (registerWindow.ShowDialog() == true && registerWindow.GoToLogin == true)
            {
                showRegister = false;
                pendingUsername = registerWindow.RegisteredUsername;
                continue;
            }
            return new LoginResult(false, "");
        }
    }

    /// <summary>
    /// Runs only when the selected default prompt was removed. With no replacement the user is told
    /// to pick a custom set; otherwise the first default is named as the new selection.
    /// </summary>
    internal static void ApplyCatalog(PromptCatalogUpdate update)
    {
        if (update.SelectedDefaultRemoved)
        {
            DarkDialog.Warn(update.SelectedName is null
                    ? "当前默认提示词已被删除，暂无默认提示词。请在交易设置中选择自定义提示词后再开始分析。"
                    : $"当前默认提示词已被删除，已切换到第一个默认提示词「{update.SelectedName}」，下一轮分析生效。",
                "默认提示词已更新");
        }
    }

    /// <summary>
    /// On every balance change, on the UI thread and only when billing is activated, bull value =
    /// balance × 20. Balance 3 gives 60, which resets the state. Balance 2 gives 40, which shows
    /// "low" once (state 0 → 1). Balance −0.5 gives −10, which shows "negative" once (state → 2). A
    /// negative reminder can follow a low one, but neither repeats until the value returns to 50 or
    /// above.
    /// </summary>
    private void WireLowBalanceReminder(BillingService billing,
        Action onRecharge)
    {
        billing.BalanceChanged += balance => Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!billing.IsActivated)
                return;
            var bullValue = balance * BullValueMultiplier;
            if (bullValue >= 50m)
            {
                _lowBalanceState = 0;
                return;
            }
            if (bullValue < 0)
            {
                if (_lowBalanceState < 2)
                {
                    _lowBalanceState = 2;
                    ShowLowBalanceReminder("余额不足",
                        $"当前牛气值为 {bullValue:0.00}，已为负值。请及时充值，以免影响 AI 分析与自动交易。",
                        onRecharge);
                }
            }
            else if (_lowBalanceState == 0)
            {
                _lowBalanceState = 1;
                ShowLowBalanceReminder("余额偏低",
                    $"当前牛气值为 {bullValue:0.00}，已低于 50。建议尽快充值，以免影响 AI 分析与自动交易。",
                    onRecharge);
            }
        });
    }

    private static void ShowLowBalanceReminder(string title, string message, Action? onRecharge)
    {
        // Centres on the main window only when it is loaded, otherwise on screen, and is shown
        // modeless.
        var window = new LowBalanceNotificationWindow(title, message, onRecharge);
        if (System.Windows.Application.Current?.MainWindow is { IsLoaded: true } owner)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        window.Show();
    }

    // 账号即将到期提醒
    private static void ShowActivationExpiringReminder(int daysLeft)
    {
        // Uses the same placement rule as the low-balance window.
        var window = new ActivationExpiringWindow(daysLeft);
        if (System.Windows.Application.Current?.MainWindow is { IsLoaded: true } owner)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        window.Show();
    }

    // 判断目录下是否有 MT5 终端程序
    internal static bool HasTerminalExe(string dir) =>
        !string.IsNullOrWhiteSpace(dir)
        && (File.Exists(Path.Combine(dir, "terminal64.exe"))
            || File.Exists(Path.Combine(dir, "terminal.exe")));

    // 选择 MT5 实例；取消时返回 null
    internal static AiTrader.Services.Mt5ConnectionTarget? ShowSelectorDialog(
        Window? owner, InstanceClaimStore? claims = null)
    {
        var picker = new AiTrader.ViewModels.Mt5InstanceSelectorViewModel(claims);
        var win = new AiTrader.Views.Mt5InstanceSelectorWindow { DataContext = picker };
        if (owner is not null)
        {
            win.Owner = owner;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // A chosen detected instance gives its install and files folders. A manual pick gives only
        // the path, with no files folder. Anything else, including a cancelled dialog, returns
        // null.
        if (win.ShowDialog() != true) return null;
        if (picker.SelectedInstance is { } inst)
            return new AiTrader.Services.Mt5ConnectionTarget(inst.Source.InstallDir, inst.Source.FilesDir);
        if (picker.ManualPicked && !string.IsNullOrWhiteSpace(picker.ManualPath))
            return new AiTrader.Services.Mt5ConnectionTarget(picker.ManualPath, null);
        return null;
    }

    /// <summary>
    /// WebUser is empty whenever Ok is false.
    /// </summary>
    private readonly record struct LoginResult(bool Ok, string WebUser);
}
