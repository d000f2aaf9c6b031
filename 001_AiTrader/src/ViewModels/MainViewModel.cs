/*
 * Runs the main trading window of an MT5-linked AI client. It turns poller status snapshots into
 * account text, position rows and pending-order rows, and turns scheduler events from the analysis
 * (AI-1), risk-review (AI-2) and monitor (AI-3) stages into panel text and brushes. Commands are
 * gated on IsConnectingMt5, IsAnalyzing and the shared TradeModeGate, and they call into the
 * scheduler, the trade flag writer and the MT5 bridge. Bootstrap shows the realtime page and may
 * start auto analysis. StartConnectedServices and StartOrdersAsync each need a readable snapshot
 * before polling or ordering begins. Every bound property notifies through Set, which reports
 * whether the value changed so that dependent properties are raised only on a real change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services;
using AiTrader.Services.Mcp;
using AiTrader.Services.Navigation;
using System.Globalization;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using BrushConverter = System.Windows.Media.BrushConverter;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace AiTrader.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    private readonly Mt5Bridge _bridge;
    private readonly StatusPoller _poller;
    private readonly AnalysisScheduler _scheduler;
    private readonly TradeFlagWriter _trader;
    private readonly PageRegistry _pages;
    private readonly Action<string> _errorLogger;
    /// <summary>
    /// Shared trade-mode state. Its Changed event re-raises the block reason and the publish and
    /// follow flags here, and the OrdersPaused setter writes AiOrdersActive back into it.
    /// </summary>
    private readonly TradeModeGate _modeGate;
    /// <summary>
    /// Optional. When it is null, the follow stats stay at zero, the follow nickname and status use
    /// their fallback texts, and the menu reset to the follow home page is skipped.
    /// </summary>
    private readonly CopyTradingViewModel? _copyTrading;
    private readonly MessageListViewModel? _messages;

    /// <summary>
    /// These brushes are static and frozen, so every instance shares the same immutable objects and
    /// they can be read from any thread. Because Set compares them by reference, assigning the same
    /// shared brush again raises no notification.
    /// </summary>
    private static readonly SolidColorBrush BrushDanger = FreezeBrush("#FFEF4444");
    private static readonly SolidColorBrush BrushSuccess = FreezeBrush("#FF10B981");
    private static readonly SolidColorBrush BrushMuted = FreezeBrush("#FF9CA3AF");
    private static readonly SolidColorBrush BrushText = FreezeBrush("#FFE5E7EB");

    private readonly System.Windows.Threading.DispatcherTimer _analyzingDotTimer;
    /// <summary>
    /// Cycles 1, 2, 3 to give one to three trailing dots. StartAnalyzingAnimation resets it to 1
    /// each time the animation begins.
    /// </summary>
    private int _dotCount = 1;
    /// <summary>
    /// Set by the first real verdict and never cleared here. While it is false, the in-progress,
    /// skip and failure events overwrite the whole verdict card. After it is set, they only change
    /// RiskStatusText, so the last verdict and reason stay visible.
    /// </summary>
    private bool _hasRiskResult;
    /// <summary>
    /// Same rule as _hasRiskResult, for the monitor card. Once OnMonitorCompleted has run, a
    /// skipped round only changes MonitorStatusText.
    /// </summary>
    private bool _hasMonitorResult;
    /// <summary>
    /// True only while AnalysisStatusText holds a progress line written by OnPhaseChanged. Idle
    /// clears the text only in that case, so a notice from ManualMarketNotice survives the end of
    /// the round.
    /// </summary>
    private bool _analysisStatusIsProgress;

    /// <summary>
    /// Wires the poller, scheduler, mode gate, message list and copy-trading handlers exactly once.
    /// Nothing in this class unsubscribes them, so the handlers stay attached for as long as those
    /// sources raise events.
    /// </summary>
    public MainViewModel(
        AppSettings settings,
        Mt5Bridge bridge,
        StatusPoller poller,
        AnalysisScheduler scheduler,
        TradeFlagWriter trader,
        PageRegistry pages,
        TradeSettingsViewModel tradeSettingsVm,
        NewsListViewModel newsListVm,
        Action<string> errorLogger,
        TradeModeGate modeGate,
        CopyTradingViewModel? copyTrading = null,
        MarketQuoteViewModel? marketQuotes = null,
        MessageListViewModel? messages = null)
    {
        _modeGate = modeGate;
        _copyTrading = copyTrading;
        _messages = messages;
        _settings = settings;
        _bridge = bridge;
        _poller = poller;
        _scheduler = scheduler;
        _trader = trader;
        _pages = pages;
        _errorLogger = errorLogger;
        TradeSettingsVm = tradeSettingsVm;
        NewsListVm = newsListVm;
        MarketQuotes = marketQuotes;
        if (_messages != null) _messages.Changed += Messages_Changed;
        // The scheduler calls these delegates when it needs the answer. The pause check reads the
        // live _ordersPaused field, and analysis is allowed whenever there is no billing object.
        _scheduler.IsOrdersPaused = () => _ordersPaused;
        _scheduler.CanRunAnalysis = () => _scheduler.Billing?.IsActivated ?? true;

        ToggleNavCommand = new RelayCommand(_ => IsNavCollapsed = !IsNavCollapsed);
        ToggleNewsCommand = new RelayCommand(_ => IsNewsCollapsed = !IsNewsCollapsed);
        // Both detail commands read the public action fields at click time, so those fields can be
        // assigned after construction. If a field is still null, the click does nothing.
        OpenPublishingDetailCommand = new RelayCommand(_ => OpenMyLeaderDetail?.Invoke());
        OpenFollowingDetailCommand = new RelayCommand(_ => OpenFollowingDetail?.Invoke());
        TogglePauseCommand = new RelayCommand(_ => TogglePause(), _ => !IsConnectingMt5);
        // The task from the assigned delegate is discarded. A null delegate makes the click a
        // no-op.
        ToggleMt5ConnectionCommand = new RelayCommand(_ => _ = ToggleMt5ConnectionAsync?.Invoke(), _ => !IsConnectingMt5);
        // Enabled only while the latest snapshot has a position and the bridge knows its files
        // directory.
        ClosePositionCommand = new RelayCommand(_ => _ = CloseCurrentPositionAsync(),
            _ => HasOpenPosition && _bridge.FilesDir != null);
        // _enablingTrailingPosition blocks a second request while one is running. The parameter
        // must be a PositionRowViewModel that reports CanEnableTrailing; pending-order rows never
        // set account or trailing data.
        EnableTrailingPositionCommand = new RelayCommand(async p => await EnableTrailingPositionAsync(p as PositionRowViewModel),
            p => !_enablingTrailingPosition && p is PositionRowViewModel r && r.CanEnableTrailing);
        // Enabled while trading is already active, so that the click can pause it, or when the
        // mode gate allows starting AI orders.
        ToggleOrdersPausedCommand = new RelayCommand(async _ => await ToggleOrdersAsync(),
            _ => !IsConnectingMt5 && (IsTradingActive || _modeGate.CanEnableAiOrders));
        TriggerAnalysisNowCommand = new RelayCommand(_ => TriggerAnalysisNow(), _ => !IsConnectingMt5 && !IsAnalyzing);
        TriggerMonitorNowCommand = new RelayCommand(_ => TriggerMonitorNow(), _ => !IsConnectingMt5 && _settings.Ai3.Enabled && !IsAnalyzing);

        _poller.Updated += OnStatusUpdated;
        // Dropping the cached snapshot makes CloseCurrentPositionAsync return early until the next
        // update arrives. The pill falls back to the server-quote label in the danger colour, and
        // the chart symbol is removed.
        _poller.Unavailable += _ =>
        {
            _lastStatus = null;
            StatusPillText = "服务器行情"; StatusPillBrush = BrushDanger;
            MarketQuotes?.SetEaSymbol(null);
        };
        _poller.Error += msg => _errorLogger(msg);

        _scheduler.PhaseChanged += OnPhaseChanged;
        // Every round that produces market data replaces the chart snapshot and its summary label,
        // whether or not the round goes on to a decision.
        _scheduler.MarketDataReady += input => { MarketSnapshot = input.Market; ChartLabel = input.Market.Summary; };
        _scheduler.AnalysisSkipped += msg => { _analysisStatusIsProgress = false; AnalysisStatusText = ""; };
        // The role string chooses the panel. ai1 clears the analysis status. ai2 reports the
        // failed review, and fills the verdict card with zero progress only before the first real
        // verdict. ai3 clears the monitor status. Any other role is ignored.
        _scheduler.AnalysisFailed += (role, message) =>
        {
            if (role == "ai1")
            {
                _analysisStatusIsProgress = false;
                AnalysisStatusText = "";
            }
            else if (role == "ai2")
            {
                RiskStatusText = "本轮审核失败，未下单：" + message;
                if (!_hasRiskResult)
                {
                    RiskVerdictText = "审核失败";
                    RiskVerdictBrush = BrushDanger;
                    RiskLevelText = "—";
                    RiskReasonText = message;
                    RiskProgress = 0;
                }
            }
            else if (role == "ai3")
            {
                MonitorStatusText = "";
            }
        };
        _scheduler.AnalysisCompleted += OnDecisionCompleted;
        _scheduler.ManualMarketNotice += notice => AnalysisStatusText = notice;
        _scheduler.RiskCompleted += OnRiskCompleted;
        _scheduler.RiskSkipped += msg =>
        {
            RiskStatusText = $"本轮审核已跳过：{msg}";
            if (!_hasRiskResult)
            {
                RiskVerdictText = "跳过审核";
                RiskVerdictBrush = BrushMuted;
                RiskLevelText = "—";
                RiskReasonText = msg;
                RiskProgress = 0;
            }
        };
        _scheduler.TradeSent += cmd =>
        {
            LastTradeSentText = $"已发送 {cmd.Action} {cmd.Volume:F2} 手 @ {DateTime.Now:HH:mm:ss}";
            LastTradeSentBrush = BrushSuccess;
        };
        // This event can arrive off the UI thread. In that case the update is posted to the
        // dispatcher and the handler returns; with no Application, the update runs inline.
        _scheduler.TradeFailed += (cmd, outcome, reason) =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                _ = dispatcher.BeginInvoke(new Action(ApplyTradeFailure));
                return;
            }
            ApplyTradeFailure();

            void ApplyTradeFailure()
            {
                // Only an Unknown outcome gets the unconfirmed-result title. Every other outcome
                // gets the order-failed title.
                var title = outcome == TradeWriteOutcome.Unknown ? "交易结果未确认" : "下单失败";
                LastTradeSentText = $"{title}：{reason}";
                LastTradeSentBrush = BrushDanger;
                // The source is compared case-insensitively. AI-1 failures go to the risk line,
                // prefixed with an approved-but phrase when the shown verdict is the approve text.
                // AI-3 failures go to the monitor line. Other sources change only the last-trade
                // line.
                if (cmd.Source.Equals("AI-1", StringComparison.OrdinalIgnoreCase))
                {
                    RiskStatusText = $"{(_hasRiskResult && RiskVerdictText == "通过" ? "审核通过，但" : "")}{title}：{reason}";
                }
                else if (cmd.Source.Equals("AI-3", StringComparison.OrdinalIgnoreCase))
                {
                    MonitorStatusText = $"{title}：{reason}";
                }
            }
        };
        _scheduler.MonitorCompleted += OnMonitorCompleted;
        // Follows the same first-result rule as the risk skip. If the monitor button owns the dot
        // animation, the skip also stops it, resets both button labels and asks WPF to re-query
        // command states.
        _scheduler.MonitorSkipped += msg =>
        {
            MonitorStatusText = $"本轮监控已跳过：{msg}";
            if (!_hasMonitorResult)
            {
                MonitorActionText = "待机";
                MonitorActionBrush = BrushMuted;
                MonitorConfidenceText = "—";
                MonitorReasonText = msg;
            }
            if (_monitorNowButtonIsRunning) { StopAnalyzingAnimation(); CommandManager.InvalidateRequerySuggested(); }
        };
        _scheduler.Error += msg => _errorLogger($"分析失败: {msg}");
        // Example: 125 seconds gives "2 分 05 秒" and 45 seconds gives "45 秒". Minutes are truncated
        // from TotalMinutes and are not wrapped into hours, so 3600 seconds shows 60 minutes 00
        // seconds.
        _scheduler.Countdown += secs =>
        {
            var ts = TimeSpan.FromSeconds(secs);
            NextAnalysisInText = ts.TotalSeconds >= 60
                ? $"{(int)ts.TotalMinutes} 分 {ts.Seconds:D2} 秒"
                : $"{secs} 秒";
        };
        _scheduler.MonitorCountdown += secs =>
        {
            var ts = TimeSpan.FromSeconds(secs);
            NextMonitorInText = ts.TotalSeconds >= 60
                ? $"{(int)ts.TotalMinutes} 分 {ts.Seconds:D2} 秒"
                : $"{secs} 秒";
        };
        // 分析中按钮的动画: ".", "..", "..." 逐点亮 (每 450ms 一档)
        _analyzingDotTimer = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Background);
        _analyzingDotTimer.Interval = TimeSpan.FromMilliseconds(450);
        _analyzingDotTimer.Tick += (_, _) =>
        {
            // (_dotCount % 3) + 1 steps 1 → 2 → 3 → 1. The tick only repaints the labels, and
            // UpdateAnalyzingButtonTexts decides which button animates.
            _dotCount = (_dotCount % 3) + 1;
            UpdateAnalyzingButtonTexts();
        };
        // These properties read the gate directly and have no setters here, so they must be raised
        // by hand whenever the gate changes.
        _modeGate.Changed += () =>
        {
            OnPropertyChanged(nameof(AiOrdersBlockReason));
            OnPropertyChanged(nameof(IsPublishingSignal));
            OnPropertyChanged(nameof(IsFollowingSignal));
            CommandManager.InvalidateRequerySuggested();
        };
        // Keeps the follow nickname, status and stats in step with the copy-trading model between
        // status polls.
        if (_copyTrading != null) _copyTrading.FollowInfoChanged += OnFollowingInfoChanged;
    }

    /// <summary>
    /// IsPaused ends false only when auto analysis is enabled in the settings and the scheduler's
    /// Start returns true. The || short-circuits, so Start is never called when the setting is off.
    /// </summary>
    public void Bootstrap()
    {
        Navigate("realtime");
        StatusPillText = "服务器行情";
        IsPaused = !_settings.AutoAnalysisEnabled || !_scheduler.Start();
    }

    // 行情由服务器提供, MT5 断开不影响行情; 断开时丢弃缓存快照 (避免用旧账号数据)
    // 并移除图表品种, 行情轮询照旧.
    public void DisconnectMt5()
    {
        // Unlike the Unavailable handler, this also marks no open position and resets the account
        // line. It then refreshes the connect button text and the command states.
        _bridge.Reset();
        _poller.ReadNow();
        _lastStatus = null;
        HasOpenPosition = false;
        StatusPillText = "服务器行情"; StatusPillBrush = BrushDanger;
        AccountText = "账号: —";
        MarketQuotes?.SetEaSymbol(null);
        RefreshMt5ConnectionState();
    }

    /// <summary>
    /// Mt5ConnectionButtonText is computed from the bridge rather than stored, so it has to be
    /// re-raised by hand after anything changes the MCP connection.
    /// </summary>
    public void RefreshMt5ConnectionState()
    {
        OnPropertyChanged(nameof(Mt5ConnectionButtonText));
        CommandManager.InvalidateRequerySuggested();
    }

    // 交易被 MT5 服务器拒绝: 写入错误日志, 因为 MT5 拒绝的订单不产生成交记录.
    public void OnTradeFailure(TradeFailure f)
    {
        // Blank fields fall back to the current local time, a question mark and a no-reason
        // marker, so the log line is always complete.
        var time = string.IsNullOrWhiteSpace(f.Time) ? DateTime.Now.ToString("HH:mm:ss") : f.Time;
        var action = string.IsNullOrWhiteSpace(f.Action) ? "?" : f.Action;
        var reason = string.IsNullOrWhiteSpace(f.Reason) ? "(无原因)" : f.Reason;
        _errorLogger($"[{time}] {action} 失败 retcode={f.Retcode} — {reason}");
    }

    public void Navigate(string key)
    {
        // The registry maps the key to a page control. Whatever it returns, including null,
        // becomes the bound CurrentPage.
        CurrentPage = _pages.Resolve(key);
    }

    public void NavigateFromMenu(string key)
    {
        // 从菜单「跟单」进来时重置到跟单选择首页.
        if (string.Equals(key, "跟单", StringComparison.OrdinalIgnoreCase))
            _copyTrading?.ReturnToHome();
        Navigate(key);
    }

    public void StartConnectedServices()
    {
        // Throws with the poller's reason when no snapshot is returned or positions are
        // unavailable, before polling starts. On success, the first snapshot is applied directly,
        // so the panels fill before the poller's own updates take over.
        var snapshot = _poller.ReadNow();
        if (snapshot == null || !snapshot.PositionsAvailable)
            throw new InvalidOperationException(_poller.UnavailableReason);
        OnStatusUpdated(snapshot);
        _poller.Start();
        RefreshMt5ConnectionState();
    }

    // ------------- 状态面板 -------------

    public System.Func<System.Threading.Tasks.Task<bool>>? PrepareMt5Async { get; set; }
    public Func<Task>? ToggleMt5ConnectionAsync { get; set; }

    /// <summary>
    /// Reads the bridge live, so it is only current after RefreshMt5ConnectionState raises it. A
    /// null Mcp shows the connect text.
    /// </summary>
    public string Mt5ConnectionButtonText => _bridge.Mcp?.IsConnected == true ? "断开MT5" : "连接MT5";

    public ICommand ToggleMt5ConnectionCommand { get; }
    public ICommand TogglePauseCommand { get; }
    public ICommand ClosePositionCommand { get; }
    public ICommand EnableTrailingPositionCommand { get; }
    public ICommand ToggleOrdersPausedCommand { get; }
    public ICommand TriggerAnalysisNowCommand { get; }
    public ICommand TriggerMonitorNowCommand { get; }

    private StatusSnapshot? _lastStatus;

    /// <summary>
    /// Runs for each poller update and is re-run with the cached snapshot after trailing is
    /// enabled. It rebuilds the header text, the publish and follow stats and the whole
    /// PositionRows list from that one snapshot.
    /// </summary>
    private void OnStatusUpdated(StatusSnapshot snap)
    {
        _lastStatus = snap;
        StatusPillText = snap.TradingAllowed ? "已连接" : "已连接 · 下单环境待处理";
        StatusPillBrush = snap.TradingAllowed ? BrushSuccess : BrushDanger;
        Symbol = snap.Symbol;
        MarketQuotes?.SetEaSymbol(snap.Symbol);
        AccountText = $"账号: {snap.Account.Login} | {snap.Account.Currency}";
        BalanceText = $"余额: {snap.Account.Balance:F2} {snap.Account.Currency}";
        EquityText = $"净值: {snap.Account.Equity:F2}";
        // Sums every open position. A total of exactly zero counts as profit and uses the success
        // brush.
        var totalProfit = snap.Positions.Sum(p => p.Profit);
        ProfitText = totalProfit.ToString("F2", CultureInfo.InvariantCulture);
        ProfitBrush = totalProfit >= 0 ? BrushSuccess : BrushDanger;
        RefreshPublishingStats();
        RefreshFollowingStats();

        // The summary card reflects only the first position. With none, the current price falls
        // back to the bid and the P&L shows muted zero.
        if (snap.Positions.Count == 0)
        {
            PositionTypeText = "none";
            OpenPriceText = "—";
            CurrentPriceText = snap.Quote.Bid.ToString("F2", CultureInfo.InvariantCulture);
            FloatingPnlText = "$0.00"; FloatingPnlBrush = BrushMuted;
            PositionStatusText = "空仓";
        }
        else
        {
            var pos = snap.Positions[0];
            PositionTypeText = pos.Type.ToLowerInvariant();
            OpenPriceText = pos.PriceOpen.ToString("F2", CultureInfo.InvariantCulture);
            // A BUY is valued at the bid and any other type at the ask. Example: with Bid 2350.10
            // and Ask 2350.40, a SELL shows 2350.40.
            var current = string.Equals(pos.Type, "BUY", StringComparison.OrdinalIgnoreCase) ? snap.Quote.Bid : snap.Quote.Ask;
            CurrentPriceText = current.ToString("F2", CultureInfo.InvariantCulture);
            FloatingPnlText = $"${pos.Profit:F2}";
            FloatingPnlBrush = pos.Profit >= 0 ? BrushSuccess : BrushDanger;
            PositionStatusText = "持仓中";
        }

        HasOpenPosition = snap.Positions.Count > 0;

        // Rows are cleared and rebuilt from scratch on every update: positions first, then pending
        // orders. Order rows carry no account, trailing or copy flags, and show a placed marker
        // instead of profit.
        PositionRows.Clear();
        foreach (var p in snap.Positions)
        {
            // For calendar positions, trailing comes from the optional IsCalendarTrailingPosition
            // delegate, and a missing delegate counts as not trailing. Other positions ask the
            // scheduler, keyed by account login.
            var isCalendarPosition = CalendarFollowExecution.IsCalendarPosition(p);
            PositionRows.Add(new PositionRowViewModel
            {
                Ticket = p.Ticket,
                Mt5Account = snap.Account.Login,
                IsTrailing = isCalendarPosition ? IsCalendarTrailingPosition?.Invoke(snap, p) == true : _scheduler.IsTrailingPosition(snap.Account.Login, p),
                IsCalendarFollow = isCalendarPosition,
                IsCopyPosition = CopyMagic.IsMirrored(p.Magic) || CopyOrderIdentity.IsCopyComment(p.Comment),
                Symbol = p.Symbol, Type = p.Type, Volume = p.Volume,
                PriceOpen = p.PriceOpen, Profit = p.Profit, Sl = p.Sl, Tp = p.Tp,
                Magic = p.Magic, Comment = p.Comment,
                Source = SourceForPosition(p.Comment, p.Magic), Status = "持仓",
                ProfitText = p.Profit.ToString("F2", CultureInfo.InvariantCulture),
                OpenTime = p.OpenTime
            });
        }
        foreach (var o in snap.Orders)
        {
            PositionRows.Add(new PositionRowViewModel
            {
                Ticket = o.Ticket, Symbol = o.Symbol, Type = o.Type, Volume = o.Volume,
                PriceOpen = o.PriceOpen, Sl = o.Sl, Tp = o.Tp, Magic = o.Magic, Comment = o.Comment,
                Source = SourceForPosition(o.Comment, o.Magic), Status = "挂单",
                ProfitText = "placed",
                OpenTime = o.OpenTime
            });
        }
    }

    public ObservableCollection<PositionRowViewModel> PositionRows { get; } = new();

    /// <summary>
    /// Re-reads positions through MCP rather than trusting the row. Any failure is logged and shown
    /// in a warning dialog, and finally always releases the busy flag and re-queries the commands.
    /// </summary>
    private async Task EnableTrailingPositionAsync(PositionRowViewModel? row)
    {
        if (row == null || _enablingTrailingPosition) return;
        _enablingTrailingPosition = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            var mcp = _bridge.Mcp;
            // The pattern "is not { IsConnected: true }" also catches a null Mcp. A false result
            // from RefreshAsync is handled the same way as a lost connection.
            if (mcp is not { IsConnected: true } || !await mcp.RefreshAsync()) throw new InvalidOperationException("MT5 未连接或持仓刷新失败");
            var snapshot = mcp.Snapshot;
            // The match requires the same account login, and the same ticket, symbol, open time
            // and open price. A switched account, or a ticket that now points at a different
            // position, finds nothing and is refused.
            var position = snapshot is { PositionsAvailable: true } && snapshot.Account.Login == row.Mt5Account
                ? snapshot.Positions.FirstOrDefault(p => p.Ticket == row.Ticket && p.Symbol == row.Symbol && p.OpenTime == row.OpenTime && p.PriceOpen == row.PriceOpen)
                : null;
            if (position == null) throw new InvalidOperationException("账号已切换或该持仓已不存在，请刷新后重试");
            await _scheduler.EnableTrailingPositionAsync(snapshot!.Account.Login, position);
            // Re-applying the cached snapshot rebuilds the rows, so the scheduler's new trailing
            // state shows without waiting for the next poll.
            if (_lastStatus != null) OnStatusUpdated(_lastStatus);
        }
        catch (Exception e)
        {
            _errorLogger("启用追踪止损止盈失败：" + e.Message);
            Views.DarkDialog.Warn("启用追踪止损止盈失败：" + e.Message, "警告", null);
        }
        finally
        {
            _enablingTrailingPosition = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    // 跟单/AI 订单来源标签 (持仓表「来源」列、账户详情「来源」列、交易历史「来源」列/筛选下拉共用)
    // 来源编码写在 Comment 中; 手动单 -> ""
    public static string SourceFromComment(string? comment)
    {
        // Only the Other class maps to an empty string. Every other class uses its description.
        var s = OrderSourceClassifier.FromComment(comment);
        return s == OrderSource.Other ? "" : OrderSourceClassifier.Describe(s);
    }

    /// <summary>
    /// The magic number wins over the comment. The calendar magic gives Calendar, a mirrored magic
    /// gives Copy, and only then is the comment classified. Unlike SourceFromComment, Other is
    /// described rather than blanked.
    /// </summary>
    public static string SourceForPosition(string? comment, long magic)
        => OrderSourceClassifier.Describe(magic == Mt5McpClient.CalendarFollowMagic ? OrderSource.Calendar : CopyMagic.IsMirrored(magic) ? OrderSource.Copy : OrderSourceClassifier.FromComment(comment));

    // ------------- 分析面板 -------------

    private string _analyzeNowButtonText = "立即分析";
    /// <summary>
    /// 手动分析正在进行时显示 分析中. / 分析中.. / 分析中... 循环.
    /// </summary>
    public string AnalyzeNowButtonText
    {
        get => _analyzeNowButtonText;
        set => Set(ref _analyzeNowButtonText, value);
    }

    private string _monitorNowButtonText = "立即分析";
    /// <summary>
    /// 监控的立即分析按钮, 与 <see cref="AnalyzeNowButtonText"/> 同步动画.
    /// </summary>
    public string MonitorNowButtonText
    {
        get => _monitorNowButtonText;
        set => Set(ref _monitorNowButtonText, value);
    }

    private void OnPhaseChanged(AnalysisPhase phase)
    {
        // 牛牛/风控/监控任一阶段驱动"分析中"按钮动画
        IsAnalyzing = phase != AnalysisPhase.Idle;
        // Analysis phases mark their text as progress so that Idle can clear it. CallingRisk
        // rewrites the verdict card only before the first real result. SendingTrade only touches
        // the last-trade line.
        switch (phase)
        {
            case AnalysisPhase.RequestingBars:
                _analysisStatusIsProgress = true;
                AnalysisStatusText = "正在获取最新可用 K 线...";
                break;
            case AnalysisPhase.ValidatingBars:
                _analysisStatusIsProgress = true;
                AnalysisStatusText = "正在校验 K 线并计算均线...";
                break;
            case AnalysisPhase.CallingAnalysis:
                _analysisStatusIsProgress = true;
                AnalysisStatusText = "牛牛分析中...";
                break;
            case AnalysisPhase.CallingRisk:
                // 进入风控审核
                RiskStatusText = "风控审核中...";
                // 只有首次审核时才显示 审核中, 后续轮次保留旧 verdict + 理由
                if (!_hasRiskResult)
                {
                    RiskVerdictText = "审核中";
                    RiskVerdictBrush = BrushMuted;
                    RiskReasonText = "已收到 AI-1 开仓信号，正在进行风控审核";
                    RiskProgress = 0;
                }
                break;
            case AnalysisPhase.SendingTrade:
                LastTradeSentText = "正在提交交易...";
                LastTradeSentBrush = BrushMuted;
                break;
            case AnalysisPhase.CallingMonitor:
                _analysisStatusIsProgress = false;   // 清掉残留的分析进度, 防止监控阶段矛盾
                AnalysisStatusText = "";
                MonitorStatusText = "持仓监控中...";
                break;
            case AnalysisPhase.Idle:
                // 只有自己发布的进度文本才在 Idle 清空,
                // 避免把 ManualMarketNotice 写入的提示也一起擦掉.
                if (_analysisStatusIsProgress)
                {
                    _analysisStatusIsProgress = false;
                    AnalysisStatusText = "";
                }
                break;
        }
    }

    /// <summary>
    /// Marks the first real verdict, clears the in-progress line and fills the card with full
    /// progress. Every non-Approve verdict is shown as a rejection in the danger colour.
    /// </summary>
    private void OnRiskCompleted(RiskReview r)
    {
        _hasRiskResult = true;
        RiskStatusText = "";
        if (r.Verdict == RiskVerdict.Approve)
        {
            RiskVerdictText = "通过"; RiskVerdictBrush = BrushSuccess;
        }
        else
        {
            RiskVerdictText = "拒绝"; RiskVerdictBrush = BrushDanger;
        }
        // Only "low" and "high" map explicitly. Any other value, including null or an unknown
        // level, shows medium.
        RiskLevelText = r.RiskLevel switch { "low" => "低", "high" => "高", _ => "中" };
        // A blank Reason falls back to the approve or reject reasons that match the verdict.
        RiskReasonText = string.IsNullOrWhiteSpace(r.Reason)
            ? r.Verdict == RiskVerdict.Approve ? r.ApproveReasons : r.RejectReasons
            : r.Reason;
        RiskProgress = 100;
    }

    private void OnMonitorCompleted(MonitorAction a)
    {
        _hasMonitorResult = true;
        MonitorStatusText = "";
        LastMonitoredAtText = a.AnalyzedAt.ToString("MM-dd HH:mm:ss");
        switch (a.Verdict)
        {
            case MonitorVerdict.Tighten:
                // The point count is shown only when NewSlPoints holds a value. Example: 150 gives
                // the tighten text followed by "SL 150 点"; null gives the bare tighten text.
                MonitorActionText = a.NewSlPoints is int sl
                    ? $"收紧止损 → SL {sl} 点" : "收紧止损";
                MonitorActionBrush = BrushText;
                break;
            case MonitorVerdict.Close:
                MonitorActionText = "平仓"; MonitorActionBrush = BrushDanger;
                break;
            // Every verdict other than Tighten and Close is shown as HOLD in the success colour.
            default:
                MonitorActionText = "HOLD"; MonitorActionBrush = BrushSuccess;
                break;
        }
        MonitorConfidenceText = $"{a.Confidence}%";
        MonitorReasonText = string.IsNullOrWhiteSpace(a.Reason) ? "（AI-3 未提供说明）" : a.Reason;
    }

    private AiDecision? _lastDecision;
    public AiDecision? LastDecision
    {
        get => _lastDecision;
        set => Set(ref _lastDecision, value);
    }

    /// <summary>
    /// Fills the decision card from one AiDecision and clears any progress line. Setting
    /// HasDecisionResult makes the card visible again after a pause had hidden it. The DecisionText
    /// and DecisionBrush setters also refresh the big card through their own notifications.
    /// </summary>
    private void OnDecisionCompleted(AiDecision d)
    {
        LastDecision = d;
        // The enum name is upper-cased, so Buy shows as BUY. BigCardLabel shows this text only
        // while orders are not paused.
        DecisionText = d.Decision.ToString().ToUpperInvariant();
        DecisionBrush = d.Decision switch
        {
            TradeDecision.Buy => BrushSuccess,
            TradeDecision.Sell => BrushDanger,
            _ => BrushText,
        };
        ConfidenceText = $"置信度 {d.Confidence}%";
        ConfidencePercentText = $"{d.Confidence}%";
        StopLossText = d.StopLossPoints.ToString();
        TakeProfitText = d.TakeProfitPoints.ToString();
        MarketState = string.IsNullOrWhiteSpace(d.MarketState) ? "未知" : d.MarketState;
        KeyLevelsText = string.IsNullOrWhiteSpace(d.SupportLevels) ? "—" : d.SupportLevels;
        // 理由完整展示
        ReasonText = string.IsNullOrWhiteSpace(d.Reason) ? "（AI 未提供分析理由）" : d.Reason;
        LastAnalyzedAtText = d.AnalyzedAt.ToString("MM-dd HH:mm:ss");
        _analysisStatusIsProgress = false;
        AnalysisStatusText = "";
        HasDecisionResult = true;
    }

    private bool _hasDecisionResult;
    public bool HasDecisionResult
    {
        get => _hasDecisionResult;
        // ShowDecisionCard has no setter of its own, so it is raised only when this value actually
        // changes.
        set { if (Set(ref _hasDecisionResult, value)) OnPropertyChanged(nameof(ShowDecisionCard)); }
    }

    /// <summary>AI 决策卡片显示条件 — 已有本轮决策结果.
    /// 分析停止时结果被清除, 整张卡片折叠为空白.</summary>
    public bool ShowDecisionCard => _hasDecisionResult;

    private bool _isPaused;
    /// <summary>
    /// Raises the button text, the running status and the card visibility only on a real change.
    /// Callers set it from the scheduler's Start result, so a failed start leaves analysis shown as
    /// paused.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            if (Set(ref _isPaused, value))
            {
                OnPropertyChanged(nameof(PauseButtonText));
                OnPropertyChanged(nameof(RunningStatusText));
                OnPropertyChanged(nameof(RunningStatusBrush));
                OnPropertyChanged(nameof(ShowDecisionCard));
            }
        }
    }

    private bool _hasOpenPosition;
    public bool HasOpenPosition
    {
        get => _hasOpenPosition;
        set { Set(ref _hasOpenPosition, value); }
    }

    // 「分析中」由调度阶段驱动, 驱动立即分析按钮的点动画
    private bool _isAnalyzing;
    /// <summary>
    /// On a real change, starts or stops the dot timer and re-queries commands. The trigger buttons
    /// are disabled while this is true.
    /// </summary>
    public bool IsAnalyzing
    {
        get => _isAnalyzing;
        set
        {
            if (Set(ref _isAnalyzing, value))
            {
                if (value) StartAnalyzingAnimation(); else StopAnalyzingAnimation();
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// These flags decide which button owns the dot animation. When both are false, neither label
    /// animates even while the timer is running.
    /// </summary>
    private bool _analysisNowButtonIsRunning;
    private bool _monitorNowButtonIsRunning;
    private bool _enablingTrailingPosition;

    /// <summary>
    /// 立即分析 只触发 牛牛分析(AI-1)。风控结果由风控面板独立动画展示。
    /// </summary>
    private void TriggerAnalysisNow()
    {
        if (IsConnectingMt5) return;
        _analysisNowButtonIsRunning = true;
        _monitorNowButtonIsRunning = false;
        // Setting this before the scheduler call disables the buttons at once. If it is already
        // true, the setter does nothing, the timer keeps running and the label switches to this
        // button on the next tick.
        IsAnalyzing = true;
        _scheduler.TriggerNow();
    }

    private bool _ordersStarted;
    /// <summary>
    /// Once true, it is never set back to false here. ToggleOrdersAsync reads it together with
    /// OrdersPaused to choose between pausing and starting, and StartOrdersAsync uses its old value
    /// to detect the first start.
    /// </summary>
    public bool OrdersStarted { get => _ordersStarted; set { if (Set(ref _ordersStarted, value)) OnPropertyChanged(nameof(OrdersActionButtonText)); } }
    private bool _isConnectingMt5;
    private bool _isNavCollapsed;
    private bool _isNewsCollapsed;

    private async Task ToggleOrdersAsync()
    {
        if (IsConnectingMt5) return;
        // A running state is paused at once without any checks. A paused or never-started state
        // goes through the full StartOrdersAsync sequence.
        if (OrdersStarted && !OrdersPaused) { OrdersPaused = true; return; }
        await StartOrdersAsync();
    }

    /// <summary>
    /// A real change refreshes both order button texts and re-queries every command whose
    /// CanExecute reads this flag.
    /// </summary>
    public bool IsConnectingMt5 { get => _isConnectingMt5; internal set { if (Set(ref _isConnectingMt5, value)) { OnPropertyChanged(nameof(OrdersPausedButtonText)); OnPropertyChanged(nameof(OrdersActionButtonText)); CommandManager.InvalidateRequerySuggested(); } } }

    /// <summary>
    /// Checks run in this order: the mode gate, the one-time risk disclosure, billing refresh and
    /// activation, MT5 preparation, a readable snapshot, then the trading-allowed flag. Only after
    /// all of them pass are orders unpaused. An early return leaves OrdersPaused as it was.
    /// Cancellation returns silently, and any other exception pauses orders and shows a warning.
    /// </summary>
    public async Task StartOrdersAsync()
    {
        if (IsConnectingMt5 || IsTradingActive) return;
        // Set first, so the commands disable and the button reads as connecting while the awaited
        // steps run.
        IsConnectingMt5 = true;
        try
        {
            if (!_modeGate.CanEnableAiOrders) return;
            // The disclosure is asked once per view model lifetime. The flag is kept in memory
            // only.
            if (!_riskConfirmedOrders)
            {
                var risk = new Views.RiskDisclosureDialog { Owner = Application.Current?.MainWindow };
                if (risk.ShowDialog() != true) return;
                _riskConfirmedOrders = true;
            }

            if (_scheduler.Billing is { } billing)
            {
                if (!await billing.RefreshAsync(true))
                    throw new InvalidOperationException("无法验证账户激活状态，请稍后重试");
                if (!billing.IsActivated)
                    throw new InvalidOperationException("当前账户尚未激活，请先在「我的账户」页使用激活码激活");
            }

            StatusPillText = "正在连接 MT5";
            // A missing preparation delegate, or a false result from it, aborts quietly with no
            // error dialog.
            if (PrepareMt5Async == null || !await PrepareMt5Async())
            {
                return;
            }
            var firstSnapshot = _poller.ReadNow();
            if (firstSnapshot == null || !firstSnapshot.PositionsAvailable)
                throw new InvalidOperationException(_poller.UnavailableReason);
            // The trading-allowed check reads LastSnapshot rather than the ReadNow result, and a
            // null LastSnapshot passes the check.
            var snapshot = _poller.LastSnapshot;
            if (snapshot != null && !snapshot.TradingAllowed)
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(snapshot.TradingBlockReason) ? "MT5 下单环境检查未通过，请在「MT5 实例」页检查并修复" : snapshot.TradingBlockReason!);
            var firstEnable = !OrdersStarted;
            OrdersStarted = true;
            OrdersPaused = false;
            // Starting orders also resumes analysis if it was paused, and saves that as the
            // auto-analysis setting.
            if (IsPaused) { IsPaused = !_scheduler.Start(); PersistAnalysisPreference(); }
            // Only the first start triggers an immediate AI-1 round. IsConnectingMt5 is cleared
            // first because TriggerAnalysisNow returns early while that flag is true.
            if (firstEnable) { IsConnectingMt5 = false; TriggerAnalysisNow(); }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e)
        {
            OrdersPaused = true;
            _errorLogger("开始下单失败: " + e.Message);
            Views.DarkDialog.Warn(e.Message, "未开始下单", null);
        }
        finally
        {
            // When no files directory is known, the pill falls back to the server-quote label. The
            // connecting flag is released on every path.
            if (_bridge.FilesDir == null) StatusPillText = "服务器行情";
            IsConnectingMt5 = false;
        }
    }

    /// <summary>
    /// 立即分析(监控) 只触发 AI-3，结果由 AI-3 面板独立动画展示。
    /// </summary>
    private void TriggerMonitorNow()
    {
        if (IsConnectingMt5) return;
        _analysisNowButtonIsRunning = false;
        _monitorNowButtonIsRunning = true;
        IsAnalyzing = true;
        _scheduler.TriggerMonitorNow();
    }

    /// <summary>
    /// Resets to one dot and paints the first frame at once, rather than waiting for the first 450
    /// ms tick.
    /// </summary>
    private void StartAnalyzingAnimation()
    {
        _dotCount = 1;
        UpdateAnalyzingButtonTexts();
        _analyzingDotTimer.Start();
    }

    private void StopAnalyzingAnimation()
    {
        // Stopping the timer and clearing both ownership flags leaves IsAnalyzing unchanged. Only
        // the phase change or the setter clears that flag.
        _analyzingDotTimer.Stop();
        _analysisNowButtonIsRunning = false;
        _monitorNowButtonIsRunning = false;
        AnalyzeNowButtonText = "立即分析";
        MonitorNowButtonText = "立即分析";
    }

    /// <summary>
    /// 根据 _dotCount 更新当前正在动画的按钮显示文本。
    /// </summary>
    private void UpdateAnalyzingButtonTexts()
    {
        // Example: a _dotCount of 2 gives "分析中..". The non-owning button keeps its idle label.
        var dots = new string('.', _dotCount);
        var animText = "分析中" + dots;
        AnalyzeNowButtonText = _analysisNowButtonIsRunning ? animText : "立即分析";
        MonitorNowButtonText = _monitorNowButtonIsRunning ? animText : "立即分析";
    }

    public string PauseButtonText => _isPaused ? "▶ 恢复分析" : "⏸ 暂停分析";
    public string RunningStatusText => _isPaused ? "● 分析已暂停" : "● 分析运行中";
    public Brush RunningStatusBrush => _isPaused ? BrushDanger : BrushSuccess;

    /// <summary>
    /// Resuming keeps IsPaused true if the scheduler's Start fails. Pausing stops the scheduler and
    /// hides the decision card. In both cases the resulting state is saved as the auto-analysis
    /// setting.
    /// </summary>
    public void TogglePause()
    {
        if (_isPaused)
        {
            IsPaused = !_scheduler.Start();
        }
        else
        {
            _scheduler.Stop();
            IsPaused = true;
            HasDecisionResult = false;
        }
        PersistAnalysisPreference();
    }

    /// <summary>
    /// Closes only the first position in the cached snapshot, using its symbol and full volume. It
    /// is written as an AI-1 command to trade.flag. If analysis was running, it is then stopped,
    /// the decision card is hidden and the pause is saved.
    /// </summary>
    public async Task CloseCurrentPositionAsync()
    {
        if (_lastStatus == null || _lastStatus.Positions.Count == 0) return;
        var cmd = new TradeCommand
        {
            Action = "CLOSE",
            Symbol = _lastStatus.Positions[0].Symbol,
            Volume = _lastStatus.Positions[0].Volume,
            Source = "AI-1",
            MagicNumber = _settings.Trading.MagicNumber,
            Comment = "AI 手动平仓",
        };
        // ConfigureAwait(true) resumes on the calling context, so the pause updates that follow
        // set bound properties on the thread that started the close.
        await _trader.WriteAsync(cmd, CancellationToken.None, "trade.flag", null).ConfigureAwait(true);
        if (!IsPaused)
        {
            _scheduler.Stop();
            IsPaused = true;
            HasDecisionResult = false;
            PersistAnalysisPreference();
        }
    }

    private void PersistAnalysisPreference()
    {
        // Save failures are logged and swallowed. The in-memory setting and the UI state stay as
        // they were set, even when the write fails.
        _settings.AutoAnalysisEnabled = !IsPaused;
        try { _settings.Save(); }
        catch (Exception e) { _errorLogger("保存自动分析开关失败: " + e.Message); }
    }

    // ------------- 公共 -------------
    private static SolidColorBrush FreezeBrush(string hex)
    {
        // ConvertFromString returns an object, and the cast expects the hex string to parse as a
        // solid colour. Freeze makes the shared brush immutable.
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    private string _errorBanner = "";
    public string ErrorBanner { get => _errorBanner; set => Set(ref _errorBanner, value); }

    private UserControl? _currentPage;
    public UserControl? CurrentPage { get => _currentPage; set => Set(ref _currentPage, value); }

    private string _statusPillText = "已停止";
    public string StatusPillText { get => _statusPillText; set => Set(ref _statusPillText, value); }

    private Brush _statusPillBrush = BrushDanger;
    public Brush StatusPillBrush { get => _statusPillBrush; set => Set(ref _statusPillBrush, value); }

    private string _accountText = "账号: —";
    public string AccountText { get => _accountText; set => Set(ref _accountText, value); }

    private string _balanceText = "余额: —";
    public string BalanceText { get => _balanceText; set => Set(ref _balanceText, value); }

    private string _equityText = "净值: —";
    public string EquityText { get => _equityText; set => Set(ref _equityText, value); }

    private string _profitText = "—";
    public string ProfitText { get => _profitText; set => Set(ref _profitText, value); }

    private Brush _profitBrush = BrushMuted;
    public Brush ProfitBrush { get => _profitBrush; set => Set(ref _profitBrush, value); }

    private string _symbol = "XAUUSD";
    public string Symbol { get => _symbol; set => Set(ref _symbol, value); }

    private string _modelName = "Server-issued";
    public string ModelName { get => _modelName; set => Set(ref _modelName, value); }

    private string _decisionText = "-";
    public string DecisionText
    {
        get => _decisionText;
        set { if (Set(ref _decisionText, value)) OnPropertyChanged(nameof(BigCardLabel)); }
    }

    private Brush _decisionBrush = BrushText;
    public Brush DecisionBrush
    {
        get => _decisionBrush;
        set { if (Set(ref _decisionBrush, value)) OnPropertyChanged(nameof(BigCardBrush)); }
    }

    // 下单控制独立于分析; 暂停下单不平现仓.
    public bool IsTradingActive => !_ordersPaused;

    // 中文主按钮文案保留空格, 避免和图标相连
    public string OrdersActionButtonText => IsConnectingMt5 ? "正在连接 MT5" : (_ordersPaused ? "▶ 开始下单" : "⏸ 暂停下单");

    /// <summary>
    /// Starts as true, so orders stay paused until StartOrdersAsync succeeds. The scheduler's
    /// IsOrdersPaused delegate reads this field directly.
    /// </summary>
    private bool _ordersPaused = true;
    public string OrdersPausedButtonText => OrdersActionButtonText;

    /// <summary>
    /// A real change raises every derived property that reads _ordersPaused, and mirrors the new
    /// state into _modeGate.AiOrdersActive.
    /// </summary>
    public bool OrdersPaused
    {
        get => _ordersPaused;
        set
        {
            if (Set(ref _ordersPaused, value))
            {
                OnPropertyChanged(nameof(IsTradingActive));
                OnPropertyChanged(nameof(BigCardLabel));
                OnPropertyChanged(nameof(BigCardBrush));
                OnPropertyChanged(nameof(OrdersPausedButtonText));
                OnPropertyChanged(nameof(OrdersActionButtonText));
                OnPropertyChanged(nameof(AiOrdersBlockReason));
                _modeGate.AiOrdersActive = !_ordersPaused;
            }
        }
    }

    /// <summary>
    /// Null while trading is active. Otherwise it returns whatever reason the mode gate gives,
    /// which may itself be null.
    /// </summary>
    public string? AiOrdersBlockReason => IsTradingActive ? null : _modeGate.AiOrdersBlockReason;

    // 暂停下单时, AI 决策大卡片显示「▶ 开始下单」并用成功色。
    public string BigCardLabel => _ordersPaused ? "▶ 开始下单" : _decisionText;
    /// <summary>
    /// While orders are paused, the big card shows the start-orders label in the success colour.
    /// Otherwise it shows the last decision and its colour.
    /// </summary>
    public Brush BigCardBrush => _ordersPaused ? BrushSuccess : _decisionBrush;

    /// <summary>
    /// Assigned from outside after construction. It is consulted only for calendar positions, and a
    /// null value makes them show as not trailing.
    /// </summary>
    internal Func<StatusSnapshot, PositionInfo, bool>? IsCalendarTrailingPosition { get; set; }

    /// <summary>
    /// 导航栏展开/收起状态。默认展开。
    /// </summary>
    public bool IsNavCollapsed
    {
        get => _isNavCollapsed;
        set { if (Set(ref _isNavCollapsed, value)) OnPropertyChanged(nameof(NavToggleGlyph)); }
    }

    public bool IsNewsCollapsed
    {
        get => _isNewsCollapsed;
        set { if (Set(ref _isNewsCollapsed, value)) OnPropertyChanged(nameof(NewsToggleGlyph)); }
    }

    /// <summary>
    /// Computed from the message list on each read, so it is raised by hand from Messages_Changed.
    /// </summary>
    public bool HasUnreadMessages => _messages?.HasUnread == true;

    private void Messages_Changed()
    {
        // The message list can change off the UI thread. In that case the notification is posted
        // through BeginInvoke and the inline raise is skipped.
        if (Application.Current?.Dispatcher.CheckAccess() == false) { Application.Current.Dispatcher.BeginInvoke(() => OnPropertyChanged(nameof(HasUnreadMessages))); return; }
        OnPropertyChanged(nameof(HasUnreadMessages));
    }

    /// <summary>
    /// 导航栏折叠按钮的显示字符: 收起时显示 », 展开时显示 «。
    /// </summary>
    public string NavToggleGlyph => _isNavCollapsed ? "»" : "«";

    /// <summary>
    /// 新闻栏折叠按钮的显示字符。
    /// </summary>
    public string NewsToggleGlyph => _isNewsCollapsed ? "«" : "»";

    public ICommand ToggleNavCommand { get; }
    public ICommand ToggleNewsCommand { get; }

    /// <summary>
    /// Reached only through SetPublishingSignal. A real change refreshes the nickname and the
    /// publish stats, which RefreshPublishingStats skips while not publishing.
    /// </summary>
    public bool IsPublishingSignal
    {
        get => _isPublishingSignal;
        private set
        {
            if (!Set(ref _isPublishingSignal, value)) return;
            OnPropertyChanged(nameof(PublishingNickname));
            RefreshPublishingStats();
        }
    }

    private bool _isPublishingSignal;
    public string PublishingNickname
    {
        get
        {
            // A null or whitespace-only nickname falls back to the unnamed-source text.
            var nickname = (_settings.CopyTrading.Nickname ?? "").Trim();
            return nickname.Length > 0 ? nickname : "未命名信号源";
        }
    }

    /// <summary>
    /// Seeded with an empty result: no positions, an empty whitelist and a follower count of -1,
    /// the value SetFollowerCount receives when the count can't be read.
    /// </summary>
    private PublishingSignalStats.Result _publishingStats = PublishingSignalStats.From(null, "", -1);
    /// <summary>发布中钱包面板的指标.</summary>
    public PublishingSignalStats.Result PublishingStats
    {
        get => _publishingStats;
        private set { if (Set(ref _publishingStats, value)) OnPropertyChanged(nameof(PublishingProfitBrush)); }
    }

    public Brush PublishingProfitBrush => _publishingStats.IsProfit ? BrushSuccess : BrushDanger;

    public void SetPublishingSignal(bool publishing) => IsPublishingSignal = publishing;

    public void RefreshPublishingNickname() => OnPropertyChanged(nameof(PublishingNickname));

    // ---------- 正在跟单 (钱包面板 / 跟单详情) ----------
    public bool IsFollowingSignal => _modeGate.FollowActive;
    /// <summary>
    /// Falls back to a generic source label when there is no copy-trading model or it has no
    /// nickname.
    /// </summary>
    public string FollowingNickname => _copyTrading?.FollowingNickname ?? "跟单信号源";
    /// <summary>钱包面板状态行第二段: 取自「名称 — 状态」的状态部分.</summary>
    public string FollowingStatus
    {
        get
        {
            // Example: a status of "X — running" shows "running". Text without the separator is
            // shown whole, and a missing copy-trading model gives the not-selected text.
            var ls = _copyTrading?.LeaderStatus ?? "未选择跟单对象";
            var parts = ls.Split(" — ", 2);
            return parts.Length == 2 ? parts[1] : ls;
        }
    }
    /// <summary>浮动损益文本着色: 盈 #10B981 / 亏 #EF4444</summary>
    public Brush FollowingProfitBrush => _followingFloatingProfit >= 0 ? BrushSuccess : BrushDanger;

    /// <summary>
    /// Kept as a raw number so the profit brush can test its sign without parsing the formatted
    /// text.
    /// </summary>
    private double _followingFloatingProfit;
    private int _followerCount = -1;

    /// <summary>
    /// Plain auto-properties that bypass Set. RefreshFollowingStats raises their notifications by
    /// hand each time it runs.
    /// </summary>
    public string FollowingPositionCountText { get; private set; } = "0";
    public string FollowingFloatingProfitText { get; private set; } = "0.00";

    // 关机前先停止发布; 返回 null 表示可直接关闭, 非 null 则中止关闭并提示。
    public Func<Task<string?>>? StopPublishingForShutdownAsync { get; set; }

    /// <summary>
    /// Null means the window may close. While publishing, it needs the stop delegate, and it turns
    /// a missing delegate or a thrown exception into a message that cancels closing.
    /// </summary>
    public async Task<string?> PrepareForShutdownAsync()
    {
        if (!IsPublishingSignal) return null;

        if (StopPublishingForShutdownAsync == null)
            return "当前正在发布信号，但未能提交停止发布请求，请保持程序打开后重试。";

        try
        {
            return await StopPublishingForShutdownAsync().ConfigureAwait(true);
        }
        catch (Exception e)
        {
            return "停止发布请求失败：" + e.Message;
        }
    }

    private void OnFollowingInfoChanged()
    {
        OnPropertyChanged(nameof(FollowingNickname));
        OnPropertyChanged(nameof(FollowingStatus));
        OnPropertyChanged(nameof(IsFollowingSignal));
        RefreshFollowingStats();
    }

    /// <summary>
    /// Runs on every status update and on every follow-info change. When not following, the count
    /// and profit are reset to zero, and the three notifications are still raised so the panel
    /// clears.
    /// </summary>
    private void RefreshFollowingStats()
    {
        if (!IsFollowingSignal)
        {
            FollowingPositionCountText = "0";
            FollowingFloatingProfitText = "0.00";
            _followingFloatingProfit = 0;
            OnPropertyChanged(nameof(FollowingPositionCountText));
            OnPropertyChanged(nameof(FollowingFloatingProfitText));
            OnPropertyChanged(nameof(FollowingProfitBrush));
            return;
        }
        // Without a copy-trading model, default gives a zero count and zero profit. A missing
        // snapshot passes an empty position list.
        var t = _copyTrading?.GetFollowingStats(_lastStatus?.Positions ?? new List<PositionInfo>()) ?? default;
        _followingFloatingProfit = t.FloatingProfit;
        FollowingPositionCountText = t.PositionCount.ToString(CultureInfo.InvariantCulture);
        // The format puts an explicit sign on non-zero values. For example, 1234.5 gives
        // "+1,234.50", -3 gives "-3.00" and zero gives "0.00".
        FollowingFloatingProfitText = _followingFloatingProfit.ToString("+#,0.00;-#,0.00;0.00", CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(FollowingPositionCountText));
        OnPropertyChanged(nameof(FollowingFloatingProfitText));
        OnPropertyChanged(nameof(FollowingProfitBrush));
    }

    /// <summary>跟单钱包详情: 跟随者数取自服务器状态(源无权查看时为 -1)</summary>
    public void SetFollowerCount(int count)
    {
        // A repeated count returns early, so the publish stats are rebuilt only when the count
        // changes.
        if (_followerCount == count) return;
        _followerCount = count;
        RefreshPublishingStats();
    }

    /// <summary>钱包面板 → 跟单详情页</summary>
    public Action? OpenFollowingDetail;
    /// <summary>钱包面板 → 发布详情页</summary>
    public Action? OpenMyLeaderDetail;

    public ICommand OpenFollowingDetailCommand { get; }
    public ICommand OpenPublishingDetailCommand { get; }

    private void RefreshPublishingStats()
    {
        // Does nothing while not publishing, so the earlier stats stay in place until publishing
        // resumes and triggers a refresh.
        if (!_isPublishingSignal) return;
        PublishingStats = PublishingSignalStats.From(_lastStatus?.Positions, _settings.CopyTrading.SymbolWhitelist, _followerCount);
    }
    private string _confidenceText = "置信度 -%";
    public string ConfidenceText { get => _confidenceText; set => Set(ref _confidenceText, value); }

    private string _confidencePercentText = "0%";
    public string ConfidencePercentText { get => _confidencePercentText; set => Set(ref _confidencePercentText, value); }

    private string _positionStatusText = "未知";
    public string PositionStatusText { get => _positionStatusText; set => Set(ref _positionStatusText, value); }

    private string _marketState = "Unknown";
    public string MarketState { get => _marketState; set => Set(ref _marketState, value); }

    private string _nextAnalysisInText = "—";
    public string NextAnalysisInText { get => _nextAnalysisInText; set => Set(ref _nextAnalysisInText, value); }

    private string _nextMonitorInText = "未启用";
    public string NextMonitorInText { get => _nextMonitorInText; set => Set(ref _nextMonitorInText, value); }

    private string _reasonText = "等待分析...";
    public string ReasonText { get => _reasonText; set => Set(ref _reasonText, value); }

    private string _keyLevelsText = "—";
    public string KeyLevelsText { get => _keyLevelsText; set => Set(ref _keyLevelsText, value); }

    private string _stopLossText = "—";
    public string StopLossText { get => _stopLossText; set => Set(ref _stopLossText, value); }

    private string _takeProfitText = "—";
    public string TakeProfitText { get => _takeProfitText; set => Set(ref _takeProfitText, value); }

    private string _lastAnalyzedAtText = "—";
    public string LastAnalyzedAtText { get => _lastAnalyzedAtText; set => Set(ref _lastAnalyzedAtText, value); }

    private string _lastMonitoredAtText = "—";
    /// <summary>
    /// Written only by OnMonitorCompleted, using the local month-day and time of the monitor
    /// result.
    /// </summary>
    public string LastMonitoredAtText { get => _lastMonitoredAtText; private set => Set(ref _lastMonitoredAtText, value); }

    // ========== 三位AI全程状态栏 (不受开始下单门控) ==========
    // 分析阶段 → 风控审核 → 交易是否发送 → 监控阶段 全流程可视
    private string _analysisStatusText = "";
    /// <summary>
    /// Written by the phase, skip, failure and manual-notice handlers. _analysisStatusIsProgress
    /// records whether the current text came from a phase.
    /// </summary>
    public string AnalysisStatusText { get => _analysisStatusText; private set => Set(ref _analysisStatusText, value); }

    private string _riskStatusText = "";
    public string RiskStatusText { get => _riskStatusText; private set => Set(ref _riskStatusText, value); }

    private string _monitorStatusText = "";
    public string MonitorStatusText { get => _monitorStatusText; private set => Set(ref _monitorStatusText, value); }

    private AnalysisMarketSnapshot? _marketSnapshot;
    public AnalysisMarketSnapshot? MarketSnapshot { get => _marketSnapshot; private set => Set(ref _marketSnapshot, value); }

    private string _chartLabel = "等待本轮 K 线数据";
    public string ChartLabel { get => _chartLabel; set => Set(ref _chartLabel, value); }

    private string _positionTypeText = "none";
    public string PositionTypeText { get => _positionTypeText; set => Set(ref _positionTypeText, value); }

    private string _openPriceText = "—";
    public string OpenPriceText { get => _openPriceText; set => Set(ref _openPriceText, value); }

    private string _currentPriceText = "—";
    public string CurrentPriceText { get => _currentPriceText; set => Set(ref _currentPriceText, value); }

    private string _floatingPnlText = "$0.00";
    public string FloatingPnlText { get => _floatingPnlText; set => Set(ref _floatingPnlText, value); }

    private System.Windows.Media.Brush _floatingPnlBrush = BrushMuted;
    public System.Windows.Media.Brush FloatingPnlBrush { get => _floatingPnlBrush; set => Set(ref _floatingPnlBrush, value); }

    private string _riskVerdictText = "等待审核...";
    public string RiskVerdictText { get => _riskVerdictText; set => Set(ref _riskVerdictText, value); }

    private System.Windows.Media.Brush _riskVerdictBrush = BrushMuted;
    public System.Windows.Media.Brush RiskVerdictBrush { get => _riskVerdictBrush; set => Set(ref _riskVerdictBrush, value); }

    private string _riskLevelText = "—";
    public string RiskLevelText { get => _riskLevelText; set => Set(ref _riskLevelText, value); }

    private string _riskReasonText = "等待 AI-1 给出开仓信号";
    public string RiskReasonText { get => _riskReasonText; set => Set(ref _riskReasonText, value); }

    /// <summary>
    /// Zero while waiting, failed or skipped, and 100 once a verdict arrives. No intermediate value
    /// is set here.
    /// </summary>
    private double _riskProgress;
    public double RiskProgress { get => _riskProgress; set => Set(ref _riskProgress, value); }

    private string _monitorActionText = "待机";
    public string MonitorActionText { get => _monitorActionText; set => Set(ref _monitorActionText, value); }

    private System.Windows.Media.Brush _monitorActionBrush = BrushMuted;
    public System.Windows.Media.Brush MonitorActionBrush { get => _monitorActionBrush; set => Set(ref _monitorActionBrush, value); }

    private string _monitorConfidenceText = "0%";
    public string MonitorConfidenceText { get => _monitorConfidenceText; set => Set(ref _monitorConfidenceText, value); }

    private string _monitorReasonText = "等待持仓...";
    public string MonitorReasonText { get => _monitorReasonText; set => Set(ref _monitorReasonText, value); }

    private string _lastTradeSentText = "无";
    public string LastTradeSentText { get => _lastTradeSentText; set => Set(ref _lastTradeSentText, value); }

    private System.Windows.Media.Brush _lastTradeSentBrush = BrushMuted;
    public System.Windows.Media.Brush LastTradeSentBrush { get => _lastTradeSentBrush; set => Set(ref _lastTradeSentBrush, value); }

    // ================= 子视图模型 =================
    public TradeSettingsViewModel TradeSettingsVm { get; }
    public NewsListViewModel NewsListVm { get; }
    public MarketQuoteViewModel? MarketQuotes { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Set after the risk disclosure is accepted once. It is never reset or saved here, so each new
    /// instance asks again.
    /// </summary>
    private bool _riskConfirmedOrders;

    // 返回 true 当且仅当该字段确实发生变化 (旧值 != 新值); 调用方据此决定是否发出附加通知.
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the default equality comparer, so brushes and other reference types compare by
        // reference. Reassigning one of the shared static brushes raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // The name comes from CallerMemberName, so a call from a property setter raises that
        // property's own name.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>
    /// Used for computed properties that have no backing Set call, such as the button texts and the
    /// card label.
    /// </summary>
    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
