/*
 * Drives timed AI trading rounds on the dispatcher. A one-second countdown runs AI-1 market
 * analysis, a second one runs AI-3 monitoring of an AI-opened position, a 30-second timer issues
 * risk force-closes, and a 2-second timer adjusts trailing stops from positions read through the
 * bridge's MCP client. Analysis and monitoring share one busy flag, one cancellation source and
 * one active input, so they do not overlap, and Stop or a symbol switch can cancel or revoke
 * whichever round is in flight. Each round captures an identity (login, symbol, files directory),
 * samples market data, checks billing, calls the AI client and raises result events. Only after
 * that does it pass a chain of identity, session, schedule, confidence and direction gates before
 * writing a TradeCommand through TradeFlagWriter. Many gates are repeated just before the write
 * because the account, symbol, connection or settings can change during any await.
 */
namespace AiTrader.Services {
    using AiTrader.Models;
    using AiTrader.Protocol;
    using AiTrader.Services.Data;
    using AiTrader.Services.Mcp;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Threading;
public sealed class AnalysisScheduler
{
	/// <summary>
	/// Supplies bar snapshots, MT5 session status and server analysis-schedule checks; when none is
	/// injected the constructor builds one over a new ServerMarketCache.
	/// </summary>
	private readonly IAnalysisMarketDataSource _marketData;
	/// <summary>
	/// Every clock read in this class goes through _clock, so an injected TimeProvider controls
	/// session, schedule, hold-time and news decisions.
	/// </summary>
	private readonly TimeProvider _clock;
	/// <summary>
	/// Optional; without it the entry-price guard gets a null point size and no symbol-table
	/// request is made.
	/// </summary>
	private readonly SymbolTablePoller? _symbols;
	/// <summary>
	/// When present, selects the read-only capture path in RunAnalysisAsync and supplies the
	/// selection version used for retry and staleness checks; when null, the poller's snapshot
	/// decides the symbol.
	/// </summary>
	private readonly CurrentMarketSymbol? _marketSymbol;
	private readonly Mt5Bridge _bridge;
	private readonly TradeAnalysisAiClient _client;
	private readonly StatusPoller _poller;
	private readonly TradeFlagWriter _trader;
	private readonly AppSettings _settings;
	private readonly RiskGuard _risk;
	private readonly NewsCalendar _news;
	private readonly PromptStore _prompts;
	/// <summary>
	/// Zero or below means the next countdown tick starts an automatic round.
	/// </summary>
	private int _secondsToNext;

	/// <summary>
	/// Set for the whole of an analysis or monitor round; the countdown, AI-3 and risk ticks, both
	/// manual triggers and OnMarketDataReady return early while it is true, but the trailing tick
	/// does not.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Written only when a billing check fails and read only right after EnsureAutoAffordableAsync
	/// returns false, so the text matches the failure just reported.
	/// </summary>
	private string? _billingSkipReason;

	// 计费联动
	public BillingService? Billing { get; set; }

	/// <summary> 服务器权威检查：余额不足则跳过本轮 </summary>
	private async Task<bool> EnsureAutoAffordableAsync() {
		// Without billing, every round is affordable; otherwise a forced refresh from the server
		// must succeed, and CanAutoAnalyze must be true afterwards.
		if (Billing == null) return true;
		if (!await Billing.RefreshAsync(true)) {
			_billingSkipReason = "无法连接计费服务器，跳过本次分析";
			return false;
		}
		if (!Billing.CanAutoAnalyze) {
			_billingSkipReason = $"余额不足（已达欠费上限 {Billing.AutoAnalyzeDebtLimit:0.00} 元），跳过本次分析";
			return false;
		}
		return true;
	}

	/// <summary>
	/// Reads the cached CanAutoAnalyze without contacting the server; it is used before the AI-2
	/// review, after EnsureAutoAffordableAsync has already refreshed it in the same round.
	/// </summary>
	private bool CanAffordAutoCached() => Billing == null || Billing.CanAutoAnalyze;

	/// <summary>
	/// Awaits in this class resume on the captured context, so when the timers run on a UI
	/// dispatcher these events are raised there too.
	/// </summary>
	public event Action<AnalysisPhase>? PhaseChanged;
	public event Action<AnalysisInput>? MarketDataReady;
	public event Action<string>? AnalysisSkipped;
	public event Action<string>? ManualMarketNotice;
	public event Action<string, string>? AnalysisFailed;
	public event Action<AiDecision, AnalysisInput>? AnalysisRecorded;
	public event Action<MonitorAction, AnalysisInput>? MonitorRecorded;
	public event Action? AnalysisStarting;
	public event Action<AiDecision>? AnalysisCompleted;
	public event Action<RiskReview>? RiskCompleted;
	public event Action<string>? RiskSkipped;
	public event Action<TradeCommand>? TradeSent;
	public event Action<TradeCommand, TradeWriteOutcome, string>? TradeFailed;
	public event Action<MonitorAction>? MonitorCompleted;
	public event Action<string>? MonitorSkipped;
	public event Action<string>? Error;
	public event Action<string>? Diagnostic;
	public event Action<int>? Countdown;
	public event Action<int>? MonitorCountdown;

	/// <summary> 暂停时只丢弃下单写盘，分析/AI 监控照常运行 </summary>
	public Func<bool>? IsOrdersPaused { get; set; }
	/// <summary>
	/// StrategyMagicProvider feeds a magic number into trailing eligibility; CanRunAnalysis
	/// returning false skips analysis and monitoring without stopping the countdowns.
	/// </summary>
	public Func<long?>? StrategyMagicProvider { get; set; }
	public Func<bool>? CanRunAnalysis { get; set; }
	/// <summary>
	/// Set by Start and cleared by Stop; order paths read it again just before writing, so a Stop
	/// during an AI call drops the order.
	/// </summary>
	private bool _isRunning;
	public bool IsRunning => _isRunning;
	private int _intervalSeconds; // 标准分析轮询间隔（秒）
	private int _ai3IntervalSeconds; // AI-3 监控轮询间隔（秒）
	private int _secondsToNextMonitor; // 距下次监控倒计时

	/// <summary>
	/// All four timers tick at background priority: countdown and AI-3 every second, risk every 30
	/// seconds, trailing every 2 seconds.
	/// </summary>
	private readonly DispatcherTimer _countdown, _ai3Timer, _riskTimer, _trailingTimer;
	/// <summary>
	/// _trailing keeps per-ticket trailing state (triggered, last applied SL/TP);
	/// _trailingPositions records per account which positions are enabled and which have already
	/// been partially closed.
	/// </summary>
	private readonly TrailingStopTakeProfitTracker _trailing = new();
	private readonly TrailingPositionRegistry _trailingPositions = new();
	/// <summary>
	/// Emptied whenever no AI position is found, so a later position starts its minimum hold time
	/// fresh.
	/// </summary>
	private readonly Dictionary<long, DateTime> _positionFirstSeen = new(); // ticket → 首次见到时间（持仓最小时长用）
	/// <summary>
	/// The login that the _trailing state belongs to; seeing a different login clears _trailing.
	/// </summary>
	private long _trailingAccount;
	/// <summary>
	/// Prevents overlapping trailing ticks when one tick takes longer than the 2-second interval;
	/// it is independent of _busy.
	/// </summary>
	private bool _trailingBusy;
	/// <summary>
	/// Belong to the current analysis or monitor round; Stop and OnMarketSelectionChanged use them
	/// to cancel sampling or revoke the captured input's trading authority.
	/// </summary>
	private CancellationTokenSource? _activeRun;
	private AnalysisInput? _activeInput;
	/// <summary>
	/// The symbol and selection version of an automatic round that failed with
	/// MarketDataUnavailableException; OnMarketDataReady zeroes the matching countdown when data
	/// for that same selection arrives.
	/// </summary>
	private (string Symbol, long AttemptId)? _retryAnalysis;
	private (string Symbol, long AttemptId)? _retryMonitor;
	/// <summary>
	/// Calendar-follow positions are excluded; any other position trails if it is registered for
	/// the account or the tracker finds it eligible for the strategy magic.
	/// </summary>
	public bool IsTrailingPosition(long account, PositionInfo position) =>
		!CalendarFollowExecution.IsCalendarPosition(position) &&
		(_trailingPositions.Contains(account, position) ||
		 TrailingStopTakeProfitTracker.IsEligible(position, StrategyMagicProvider?.Invoke()));
	/// <summary>
	/// Copy-trade positions (by magic or comment) and calendar positions are refused with
	/// InvalidOperationException; anything else is registered for the account.
	/// </summary>
	public Task EnableTrailingPositionAsync(long account, PositionInfo position) {
		if (CopyMagic.IsMirrored(position.Magic) || CopyOrderIdentity.IsCopyComment(position.Comment)) {
			throw new InvalidOperationException("跟单仓位不允许加入追踪止损止盈");
		}
		if (CalendarFollowExecution.IsCalendarPosition(position)) {
			throw new InvalidOperationException("日历跟单仓位由日历跟单策略管理追踪止损止盈");
		}
		return _trailingPositions.EnableAsync(account, position);
	}

	public AnalysisScheduler(Mt5Bridge bridge, TradeAnalysisAiClient client, StatusPoller poller, TradeFlagWriter trader, AppSettings settings, RiskGuard risk, NewsCalendar news, PromptStore prompts, IAnalysisMarketDataSource? marketData = null, TimeProvider? clock = null, SymbolTablePoller? symbols = null, CurrentMarketSymbol? marketSymbol = null)
	{
		_bridge = bridge;
		// A null clock is handed to the default data source as it is, while _clock falls back to
		// the system clock on the next line.
		_marketData = marketData ?? new AnalysisMarketDataSource(new ServerMarketCache(), clock);
		_clock = clock ?? TimeProvider.System;
		_symbols = symbols;
		_marketSymbol = marketSymbol;
		_client = client;
		_poller = poller;
		_trader = trader;
		_trader.Failed += (cmd, outcome, reason) => {
			// 只转发 AI 来源（AI-1/AI-3）的下单失败；追踪、风控等其它来源的失败不转发。
			if (cmd.Source.StartsWith("AI-", StringComparison.OrdinalIgnoreCase))
				TradeFailed?.Invoke(cmd, outcome, reason);
		};
		_settings = settings;
		_risk = risk;
		_news = news;
		_prompts = prompts;

		_countdown = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
		_countdown.Tick += OnCountdownTick;

		// Resolved here and again in UpdateFromSettings; the countdown timers tick once a second,
		// and only the counters use these values.
		_intervalSeconds = ResolveIntervalSeconds(settings);
		_ai3IntervalSeconds = ResolveAi3IntervalSeconds(settings);

		_ai3Timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
		_ai3Timer.Tick += OnAi3Tick;

		_riskTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(30) };
		_riskTimer.Tick += OnRiskTick;

		_trailingTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
		_trailingTimer.Tick += OnTrailingTick;
		// Only the trailing timer starts here, so trailing adjustments run from construction on,
		// regardless of Start and Stop; the other three timers start in Start.
		_trailingTimer.Start();
	}

	public void UpdateFromSettings()
	{
		_intervalSeconds = ResolveIntervalSeconds(_settings);
		// Clamps the remaining time so that a shorter interval takes effect at once: 600 seconds
		// left with a new 300-second interval leaves 300. A longer interval does not extend the
		// current wait.
		if (_secondsToNext > _intervalSeconds) _secondsToNext = _intervalSeconds;

		_ai3IntervalSeconds = ResolveAi3IntervalSeconds(_settings);
		if (_secondsToNextMonitor > _ai3IntervalSeconds) _secondsToNextMonitor = _ai3IntervalSeconds;
	}

	public void TriggerNow()
	{
		if (_busy) return; // 已在分析中，忽略重复触发
		_retryAnalysis = null;
		// Pushes the next automatic round a full interval out, then starts this round without
		// awaiting it; failures inside RunAnalysisAsync's try block are reported through events.
		_secondsToNext = _intervalSeconds;
		RunOnceAsync();
	}

	/// <summary> 手动立即执行一次持仓监控（不等倒计时） </summary>
	public void TriggerMonitorNow() { if (!_busy) { _retryMonitor = null; _secondsToNextMonitor = _ai3IntervalSeconds; RunImmediateMonitorAsync(); } }

	/// <summary>
	/// Early returns in RunMonitorAsync happen before its try/finally, so this wrapper resets the
	/// phase to Idle after a manual monitor in every case.
	/// </summary>
	private async Task RunImmediateMonitorAsync() {
		try { await RunMonitorOnceAsync().ConfigureAwait(true); }
		finally { PhaseChanged?.Invoke(AnalysisPhase.Idle); }
	}
	/// <summary>
	/// At least 60 seconds: 0 or 1 minute gives 60, and 5 minutes gives 300.
	/// </summary>
	private static int ResolveIntervalSeconds(AppSettings s) => Math.Max(60, s.Trading.AnalysisIntervalMinutes * 60);
	/// <summary>
	/// The minute count is clamped to at least 1 before scaling, so 0 gives 60 seconds and 3 gives
	/// 180.
	/// </summary>
	private static int ResolveAi3IntervalSeconds(AppSettings s) => Math.Max(1, s.Ai3.MonitorIntervalMinutes) * 60;
	/// <summary>
	/// Null when the poller has no snapshot or the bridge has no files directory; otherwise login,
	/// symbol and directory together identify whose account and market a round acts for.
	/// </summary>
	private AnalysisIdentity? CurrentIdentity() {
		var s = _poller.ReadNow();
		return s == null || _bridge.FilesDir == null ? null : new AnalysisIdentity(s.Account.Login, s.Symbol, _bridge.FilesDir);
	}
	/// <summary>
	/// Callers use AnalysisMarketDataSource.EnsureIdentity as a throwing guard whenever the live
	/// identity no longer equals the expected one.
	/// </summary>
	private void EnsureCurrentIdentity(AnalysisIdentity? expected) {
		AnalysisMarketDataSource.EnsureIdentity(expected, CurrentIdentity());
	}
	/// <summary>
	/// Throws with the poller's reason when there is no identity. Prompts are frozen before
	/// sampling, CurrentIdentity is passed so the data source can re-check during capture, and the
	/// identity is checked once more afterwards; ForSource receives true for any snapshot whose
	/// SourceId is not "mcp-local".
	/// </summary>
	private async Task<(AnalysisInput Input, AnalysisIdentity Identity)> CaptureInputAsync() {
		var identity = CurrentIdentity() ?? throw new InvalidOperationException(_poller.UnavailableReason);
		var prompts = _prompts.FreezeForAnalysis(_settings);
		PhaseChanged?.Invoke(AnalysisPhase.RequestingBars);
		var snapshot = await _marketData.CaptureAsync(prompts.Timeframes, identity, CurrentIdentity, _activeRun?.Token ?? CancellationToken.None).ConfigureAwait(true);
		PhaseChanged?.Invoke(AnalysisPhase.ValidatingBars);
		EnsureCurrentIdentity(identity);
		return (new AnalysisInput(snapshot, prompts.ForSource(snapshot.SourceId != "mcp-local")) { TradingIdentity = identity }, identity);
	}
	public bool Start()
	{
		// 启动前确认规则可冻结；失败则不启动。
		try { _prompts.FreezeForAnalysis(_settings); }
		catch (Exception ex) { AnalysisSkipped?.Invoke(ex.Message); return false; }
		_isRunning = true;
		// Zero makes the very next countdown tick start a round, while monitoring first waits a
		// full AI-3 interval.
		_secondsToNext = 0;
		_secondsToNextMonitor = _ai3IntervalSeconds;
		_countdown.Start();
		_ai3Timer.Start();
		_riskTimer.Start();
		return true;
	}

	public void Stop()
	{
		_isRunning = false;
		// Revoking authority on the captured input and cancelling the run's token take effect at
		// the round's later checks; the AI calls use CancellationToken.None and are not
		// interrupted.
		_activeInput?.RevokeTradingAuthority();
		_activeRun?.Cancel();
		_retryAnalysis = _retryMonitor = null;
		// The trailing timer is left running.
		_countdown.Stop();
		_ai3Timer.Stop();
		_riskTimer.Stop();
	}

	private async void OnTrailingTick(object? sender, EventArgs e) {
		// Skips the tick while the previous one is still running or the MCP client is missing or
		// disconnected.
		if (_trailingBusy || _bridge.Mcp is not { IsConnected: true } mcp) return;
		_trailingBusy = true;
		try {
			// A failed refresh, or a snapshot without position data, ends the tick without
			// touching tracker state.
			if (!await mcp.RefreshAsync().ConfigureAwait(true)) return;
			var snapshot = mcp.Snapshot;
			if (snapshot == null || !snapshot.PositionsAvailable) return;
			// A login change wipes per-ticket trailing state, so tickets from the previous account
			// are not matched.
			if (_trailingAccount != snapshot.Account.Login) {
				_trailing.Clear();
				_trailingAccount = snapshot.Account.Login;
			}
			await _trailingPositions.LoadAsync(snapshot.Account.Login);
			// Tracker entries for tickets that no longer appear in the snapshot are dropped.
			_trailing.RemoveMissing(snapshot.Positions.Select(p => p.Ticket));
			// The trigger distance never goes below 300 points: a setting of 150 is used as 300,
			// and 500 stays 500.
			var trigger = Math.Max(300, _settings.Trading.TrailingStopTakeProfitTriggerPoints);
			// Symbol info is cached for this tick under a case-insensitive key and reused for
			// later positions on the same symbol.
			var symbolInfo = new Dictionary<string, Mt5McpClient.SymbolInfo>(StringComparer.OrdinalIgnoreCase);
			foreach (var position in snapshot.Positions.ToArray()) {
				if (!IsTrailingPosition(snapshot.Account.Login, position)) continue;
				if (!symbolInfo.TryGetValue(position.Symbol, out var info)) {
					var symbols = await mcp.ReadAsync(
						(client, ct) => client.GetSymbolsAsync(position.Symbol, ct)).ConfigureAwait(true);
					info = symbols.FirstOrDefault(s => s.Symbol.Equals(position.Symbol, StringComparison.OrdinalIgnoreCase));
					// A symbol the terminal does not report is skipped for this tick.
					if (info == null) continue;
					symbolInfo[position.Symbol] = info;
				}
				var symbol = new TrailingSymbolInfo(info.Point, info.Digits, info.StopsLevel);
				// Positions that pass IsTrailingPosition only through tracker eligibility are
				// registered here, so they count as enabled on later ticks.
				if (!_trailingPositions.IsKnown(snapshot.Account.Login, position)) {
					await _trailingPositions.EnableAsync(snapshot.Account.Login, position);
				}
				TrailingCandidate candidate;
				// overrideFresh is true for registered positions; the candidate is computed before
				// any partial close and recomputed when a partial close is accepted.
				var hasCandidate = _trailing.TryGetCandidate(position, info.Bid, info.Ask, symbol, trigger, out candidate, overrideFresh: _trailingPositions.Contains(snapshot.Account.Login, position));
				// A partial close requires the setting, a triggered trail, no earlier partial
				// close recorded for the position, and a volume the calculator derives from the
				// position volume and the symbol's minimum volume.
				if (_settings.Trading.TrailingPartialCloseEnabled
					&& _trailing.IsTriggered(position.Ticket)
					&& !_trailingPositions.IsPartialClosed(snapshot.Account.Login, position)
					&& TrailingPartialCloseCalculator.TryCalculate(position.Volume, info.VolumeMin, out var partial)) {
					var close = new TradeCommand {
						Action = "CLOSE", Symbol = position.Symbol, Ticket = position.Ticket,
						Volume = partial.Volume, Source = "TRAILING", Comment = "追踪触发平仓50%"
					};
					var closeOutcome = await _trader.WriteWithOutcomeAsync(close, CancellationToken.None);
					// On Accepted, the position is marked and a fresh quote recomputes the
					// candidate; on Rejected, the earlier candidate is still used for the modify
					// below; any other outcome skips the modify for this position this tick.
					if (closeOutcome == TradeWriteOutcome.Accepted) {
						await _trailingPositions.MarkPartialClosedAsync(snapshot.Account.Login, position);
						var refreshed = (await mcp.ReadAsync(
							(client, ct) => client.GetSymbolsAsync(position.Symbol, ct)).ConfigureAwait(true))
							.FirstOrDefault(s => s.Symbol.Equals(position.Symbol, StringComparison.OrdinalIgnoreCase));
						// Without a refreshed quote, the modify waits for the next tick.
						if (refreshed == null) continue;
						symbolInfo[position.Symbol] = refreshed;
						hasCandidate = _trailing.TryGetCandidate(position, refreshed.Bid, refreshed.Ask,
							new TrailingSymbolInfo(refreshed.Point, refreshed.Digits, refreshed.StopsLevel),
							trigger, out candidate, overrideFresh: _trailingPositions.Contains(snapshot.Account.Login, position));
					} else if (closeOutcome != TradeWriteOutcome.Rejected) {
						continue;
					}
				}
				// Without a candidate there is nothing to modify for this position.
				if (!hasCandidate) continue;
				var cmd = new TradeCommand {
					Action = "MODIFY", Symbol = position.Symbol, Ticket = candidate.Ticket,
					Sl = candidate.Sl, Tp = candidate.Tp, Source = "TRAILING", Comment = "追踪止损止盈"
				};
				// MarkApplied runs only on Accepted, so the tracker does not record a failed or
				// rejected modify as applied.
				if (await _trader.WriteWithOutcomeAsync(cmd, CancellationToken.None) == TradeWriteOutcome.Accepted)
					_trailing.MarkApplied(candidate.Ticket, candidate.Sl, candidate.Tp);
			}
		} catch (Exception ex) {
			// Any exception ends the tick for all remaining positions and is reported only as a
			// diagnostic.
			Diagnostic?.Invoke($"追踪止损止盈本轮失败: {ex.Message}");
		} finally {
			_trailingBusy = false;
		}
	}

	/// <summary>
	/// A pending retry is cleared and its countdown zeroed only when the ready symbol is the failed
	/// one and its recorded selection version is still current, so the next one-second tick starts
	/// the round. While busy, the retry stays pending.
	/// </summary>
	public void OnMarketDataReady(string symbol) {
		if (!_isRunning || _busy || _marketSymbol is null) return;
		if (_retryAnalysis is var (retrySymbol, retryId) && retrySymbol == symbol && _marketSymbol.IsCurrent(symbol, retryId)) {
			_retryAnalysis = null; _secondsToNext = 0;
		}
		if (_retryMonitor is var (monitorSymbol, monitorId) && monitorSymbol == symbol && _marketSymbol.IsCurrent(symbol, monitorId)) {
			_retryMonitor = null; _secondsToNextMonitor = 0;
		}
	}

	public void OnMarketSelectionChanged() {
		// 切换品种：吊销在途输入的交易授权；尚未采样完成的本轮立即取消。
		_activeInput?.RevokeTradingAuthority();
		// Once an input exists, sampling has finished, so only its authority is revoked and the AI
		// call can still complete and be recorded.
		if (_activeInput is null) _activeRun?.Cancel();
		_retryAnalysis = _retryMonitor = null;
	}
	private async void OnCountdownTick(object? sender, EventArgs e)
	{
		// While a round runs, the counter is frozen rather than decremented.
		if (_busy) return;

		if (_secondsToNext <= 0)
		{
			// The counter is reset before the skip checks, so a skipped round waits a full
			// interval just like a completed one.
			_secondsToNext = _intervalSeconds;
			Countdown?.Invoke(_secondsToNext);

			// 未激活/未登录：暂停自动分析（循环继续倒数，激活后立即恢复）
			if (CanRunAnalysis?.Invoke() == false)
			{ AnalysisSkipped?.Invoke("未激活或未登录，跳过本轮分析"); return; }
			// Without a market selection source, a round needs a poller snapshot.
			if (_marketSymbol is null && _poller.LastSnapshot == null)
			{ AnalysisSkipped?.Invoke(_poller.UnavailableReason); return; }

			// This is the wall-clock time in UTC+8. News and session windows are evaluated in that
			// zone.
			var nowBeijing = _clock.GetUtcNow().ToOffset(TimeSpan.FromHours(8)).DateTime;
			// News blocking is checked only here, for automatic rounds; manual triggers go
			// straight to RunAnalysisAsync.
			if (_news.IsBlockedNow(_settings.NewsFilter, nowBeijing, out var newsReason))
			{ AnalysisSkipped?.Invoke(newsReason!); return; }

			await RunAnalysisAsync(automatic: true).ConfigureAwait(true);
		}
		else
		{
			_secondsToNext--;
			Countdown?.Invoke(_secondsToNext);
		}
	}

	/// <summary> 手动立即触发一次（跳过倒计时） </summary>
	private Task RunOnceAsync() => RunAnalysisAsync(false);
	/// <summary>
	/// Runs one AI-1 round: capture, bill, analyze, publish, then possibly trade. Every exit inside
	/// the try goes through finally, which clears _busy, the run source and the active input.
	/// </summary>
	private async Task RunAnalysisAsync(bool automatic) {
		_busy = true;
		_retryAnalysis = null;
		// The selection (symbol and version) is captured up front; later checks compare against it
		// to detect a symbol switch mid-round.
		var selection = _marketSymbol?.Capture();
		// The finally block nulls _activeRun before the using disposes the source at method end,
		// so Stop never cancels a disposed source.
		using var run = _activeRun = new CancellationTokenSource();
		_activeInput = null;
		try {
			// 标准分析模型尚未激活时，不打印「开始分析」
			if (CanRunAnalysis?.Invoke() == false)
			{ AnalysisSkipped?.Invoke("未激活或未登录，跳过本轮分析"); return; }
			AnalysisStarting?.Invoke();
			// 采样前捕获身份；自动触发也必须等与该身份匹配的行情。
			var identity = CurrentIdentity();
			// The MCP connection id at the start of the round; a different id at a later check
			// abandons the round.
			var mt5ConnectionId = _bridge.Mcp?.ConnectionId;
			// With a live connection, an identity is required, and the selected symbol must equal
			// the snapshot's symbol, compared case-sensitively.
			if (mt5ConnectionId != null && identity == null) throw new InvalidOperationException("当前 MT5 账号、品种或行情尚未就绪");
			if (mt5ConnectionId != null && selection != null
				&& !string.Equals(selection.Value.Symbol, identity?.Symbol, StringComparison.Ordinal)) {
				throw new InvalidOperationException("当前分析品种不在 MT5 连接中，请重新选择券商品种");
			}
			// Automatic rounds must fall inside the server analysis schedule for the selected
			// symbol, or for the identity symbol when nothing is selected; the second argument
			// says whether an MT5 identity exists.
			if (automatic) await _marketData.EnsureAnalysisScheduleOpenAsync(
				selection?.Symbol ?? identity?.Symbol ?? throw new InvalidOperationException("请先选择分析品种"),identity!=null,run.Token).ConfigureAwait(true);
			var marketStatus = await ReadAnalysisStatusAsync(identity, run.Token).ConfigureAwait(true);
			if (mt5ConnectionId != _bridge.Mcp?.ConnectionId) throw new InvalidOperationException("行情来源已切换，本轮已取消");
			AnalysisInput input;
			// With a selection source, bars are captured read-only with a staleness callback on
			// the selection version, and TradingIdentity is set only when SourceId is "mcp-local".
			if (_marketSymbol is not null) {
				var capturedSelection = selection!.Value;
				var symbol = capturedSelection.Symbol ?? throw new InvalidOperationException("请先选择分析品种");
				var prompts = _prompts.FreezeForAnalysis(_settings);
				PhaseChanged?.Invoke(AnalysisPhase.RequestingBars);
				var snapshot = await _marketData.CaptureReadOnlyAsync(
					prompts.Timeframes, symbol, () => _marketSymbol.IsCurrent(symbol, capturedSelection.Version), run.Token).ConfigureAwait(true);
				var fromMt5 = snapshot.SourceId == "mcp-local";
				PhaseChanged?.Invoke(AnalysisPhase.ValidatingBars);
				// Either a new selection version or a new connection id cancels the round after
				// capture.
				if (!_marketSymbol.IsCurrent(symbol, capturedSelection.Version) || mt5ConnectionId != _bridge.Mcp?.ConnectionId)
					throw new InvalidOperationException("行情来源或品种已切换，本轮已取消");
				if (fromMt5) EnsureCurrentIdentity(identity ?? throw new InvalidOperationException(_poller.UnavailableReason));
				// The account is attached to the snapshot only when the MT5 symbol matches the
				// analysed one after RequestSymbol normalisation.
				if (identity != null && SymbolsMatch(identity.Symbol, symbol))
					snapshot = snapshot with { Mt5Account = identity.Mt5Account };
				input = new AnalysisInput(snapshot, prompts.ForSource(snapshot.SourceId != "mcp-local")) {
					TradingIdentity = fromMt5 ? identity : null
				};
			} else (input, identity) = await CaptureInputAsync().ConfigureAwait(true);
			_activeInput = input;
			// Automatic rounds make MaybeReviewAndTradeAsync re-check the session window and
			// server schedule before trading; manual rounds skip both.
			input.RequireAnalysisSchedule = automatic;
			run.Token.ThrowIfCancellationRequested();
			// 采样完成后再检查余额（采样耗时较长，期间可能跌破门槛）。不足 → 本轮跳过。
			if (!await EnsureAutoAffordableAsync().ConfigureAwait(true))
			{ AnalysisSkipped?.Invoke(_billingSkipReason ?? "余额不足，跳过本轮分析"); return; }
			run.Token.ThrowIfCancellationRequested();
			// Only MT5 rounds re-read the market status after the billing wait; ApplyProbedQuote
			// then swaps in that status's quote.
			if (input.IsMt5Round) marketStatus = await RefreshCapturedMarketStatusAsync(input, marketStatus, run.Token).ConfigureAwait(true);
			ApplyProbedQuote(input, marketStatus);
			// Manual rounds on non-MT5 data fetch a notice from the data source; other rounds use
			// the status's last-quote notice, which may be null.
			var marketNotice = !automatic && !input.IsMt5Round
				? await _marketData.GetManualMarketNoticeAsync(input.Market.Symbol, null, run.Token).ConfigureAwait(true)
				: marketStatus?.UseLastQuoteNotice;
			// Taken before the AI call; a null status counts as permitted because the comparison
			// with false is then true.
			var permittedToTrade = marketStatus?.CanAnalyze(_clock.GetUtcNow(), false) != false;
			PhaseChanged?.Invoke(AnalysisPhase.CallingAnalysis);
			AiDecision decision;
			try {
				// 停止不会取消进行中的模型请求；旧结果由后续身份门禁丢弃。
				decision = await _client.AnalyzeAsync(input, CancellationToken.None).ConfigureAwait(true);
			} catch (AnalysisMarketUnavailableException ex) {
				AnalysisSkipped?.Invoke(ex.Message);
				return;
			} catch (Exception ex) {
				ReportAiFailure("ai1", $"AI-1 分析失败: {ex.Message}");
				return;
			}
			// Results are published before any trade gate, so an analysis is recorded even when no
			// order follows.
			MarketDataReady?.Invoke(input);
			AnalysisRecorded?.Invoke(decision, input);
			AnalysisCompleted?.Invoke(decision);
			if (!automatic && marketNotice != null) ManualMarketNotice?.Invoke(marketNotice);

			// 只有行情和当前 MT5 连接都通过身份校验后才下单。
			if (!input.CanTrade(CurrentIdentity()) || identity is null)
			{ RiskSkipped?.Invoke("本轮行情不具备当前 MT5 连接的交易授权，仅分析，不执行下单"); return; }
			if (!SymbolsMatch(identity.Symbol, input.Market.Symbol))
			{ RiskSkipped?.Invoke("分析品种与 MT5 交易品种不一致，本轮仅分析，不执行下单"); return; }
			// CheckTradeIdentity raises its own skip message when it fails.
			if (CheckTradeIdentity(identity)) {
				if (!permittedToTrade || !OriginalSessionOpen(marketStatus)) {
					RiskSkipped?.Invoke("本轮 MT5 交易时段未开放，仅保留分析结果");
					return;
				}
				await MaybeReviewAndTradeAsync(input, identity, decision, marketStatus).ConfigureAwait(true);
			}
		}
		catch (OperationCanceledException) when (run.IsCancellationRequested) { AnalysisSkipped?.Invoke("分析已取消"); }
		catch (Exception ex)
		{
			// Automatic rounds that failed for missing market data remember the selection, so
			// OnMarketDataReady can restart them early.
			if (automatic && ex is MarketDataUnavailableException) _retryAnalysis = selection;
			AnalysisSkipped?.Invoke(ex.Message);
			Diagnostic?.Invoke(ex.Message);
		}
		finally
		{
			PhaseChanged?.Invoke(AnalysisPhase.Idle);
			_busy = false;
			_activeRun = null;
			_activeInput = null;
		}
	}

	// ── AI-1 下单流程：每一步都写日志，底部面板可诊断 ──
	private void TradeLog(string msg) => Error?.Invoke($"[下单] {msg}");

	/// <summary>
	/// Both symbols go through MarketSymbolCompatibility.RequestSymbol before a case-insensitive
	/// comparison.
	/// </summary>
	private static bool SymbolsMatch(string eaSymbol, string analysisSymbol) =>
		string.Equals(MarketSymbolCompatibility.RequestSymbol(eaSymbol), MarketSymbolCompatibility.RequestSymbol(analysisSymbol),
			StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Each failure is logged as a diagnostic and also raised with a role tag: ai1, ai2 or ai3.
	/// </summary>
	private void ReportAiFailure(string role, string message) {
		Diagnostic?.Invoke(message);
		AnalysisFailed?.Invoke(role, message);
	}
	private Task<Mt5AnalysisMarketStatus?> ReadAnalysisStatusAsync(AnalysisIdentity? expected, CancellationToken ct) {
		// With no identity, a connected MCP bridge yields a default status value and otherwise
		// null; callers treat null as no constraint, while the default value still goes through
		// their checks.
		if (expected is null) return Task.FromResult<Mt5AnalysisMarketStatus?>(_bridge.Mcp?.IsConnected == true ? default(Mt5AnalysisMarketStatus) : null);
		return _marketData.ReadMt5StatusAsync(expected, ct);
	}
	/// <summary>
	/// A null status always allows. A refusal picks its message from the state: Closed when closed
	/// markets are not allowed, Open meaning the session has already ended, and any other state
	/// meaning the session could not be confirmed.
	/// </summary>
	private bool MarketAllowsAnalysis(Mt5AnalysisMarketStatus? status, bool allowClosed, Action<string>? skipped) {
		if (status is null || status.Value.CanAnalyze(_clock.GetUtcNow(), allowClosed)) return true;
		skipped?.Invoke(status.Value.State == AnalysisMarketState.Closed && !allowClosed ? "当前 MT5 品种休市，跳过本轮分析"
			: status.Value.State == AnalysisMarketState.Open ? "本轮 MT5 交易时段已结束，跳过本轮分析" : "无法确认 MT5 品种交易时段，跳过本轮分析");
		return false;
	}
	private async Task<Mt5AnalysisMarketStatus?> RefreshCapturedMarketStatusAsync(
		AnalysisInput input, Mt5AnalysisMarketStatus? capturedStatus, CancellationToken ct) {
		// When the input has already lost trading authority, the captured status is kept, since
		// the later CanTrade gates refuse such an input anyway.
		if (!input.CanTrade(CurrentIdentity())) return capturedStatus;
		// Only InvalidOperationException or OperationCanceledException are absorbed, and only when
		// this call's token was not cancelled and the input has meanwhile lost authority; anything
		// else propagates to the round.
		try {
			var current = await ReadAnalysisStatusAsync(input.TradingIdentity, ct).ConfigureAwait(true);
			// A status read while the identity changed is discarded in favour of the captured one.
			return input.CanTrade(CurrentIdentity()) ? current : capturedStatus;
		} catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException && !ct.IsCancellationRequested && !input.CanTrade(CurrentIdentity())) {
			// 采样后 MT5 可能已换身份；继续使用采样时的状态，由后续门禁清除交易授权。
			return capturedStatus;
		}
	}
	/// <summary>
	/// Applies only to MT5 rounds with a valid probed quote: that quote replaces the captured one
	/// but keeps the captured H1 ATR, which the ATR stop recalculation reads.
	/// </summary>
	private static void ApplyProbedQuote(AnalysisInput input, Mt5AnalysisMarketStatus? status) {
		if (!input.IsMt5Round) return;
		if (status?.Quote is { IsValid: true } quote) input.Market = input.Market with {
			Quote = quote with { AtrH1 = input.Market.Quote?.AtrH1 }
		};
	}
	/// <summary>
	/// True when there is no status; otherwise the clock must still be before the session end
	/// recorded at analysis time, so a later status cannot extend the window.
	/// </summary>
	private bool OriginalSessionOpen(Mt5AnalysisMarketStatus? status) => status is null || _clock.GetUtcNow() < status.Value.SessionEndsAt;
	/// <summary> AI-1 已决策。牛牛风控审核师开启时先做合规审计，关闭时继续执行现有开仓链路。 </summary>
	private async Task MaybeReviewAndTradeAsync(AnalysisInput input, AnalysisIdentity identity, AiDecision decision, Mt5AnalysisMarketStatus? originalStatus) {
		// The gates run in this order: input authority, session window for automatic rounds, ATR
		// stops, HOLD, point lookup, entry price, static risk, AI-1 confidence, direction,
		// optional AI-2 review, identity, stop resolution, pause flags, fresh status and schedule,
		// and a final write predicate. Any failing gate returns without an order.
		if (!input.CanTrade(CurrentIdentity())) { RiskSkipped?.Invoke("本轮行情来源或 MT5 连接已变化，取消下单"); return; }
		// TradeSessionAllowsOrders raises its own skip reason.
		if (input.RequireAnalysisSchedule && !TradeSessionAllowsOrders()) return;
		TradeLog($"AI-1决策={decision.DecisionRaw} 置信度={decision.Confidence}% SL={decision.StopLossPoints}pt TP={decision.TakeProfitPoints}pt 市场={decision.MarketState} 原因={decision.Reason}");
		// 审核只读取本轮冻结裁决的副本；AI-1 本身的结论一字不差地留在 AiDecision 历史里
		var executed = decision.Clone();
		// SL/TP 来源不信模型自觉：按 ATR 重算（硬下限，模型给窄了也强制变宽）
		if (_settings.Trading.StopLossTakeProfitMode == StopLossTakeProfitMode.AtrAuto) {
			// ATR comes from the captured quote, then the poller's live value, then 0; with 0, the
			// model's distances stay unchanged.
			var atr = input.Market.Quote?.AtrH1 ?? _poller.ReadNow()?.AtrH1 ?? 0;
			if (atr > 0)
			{
				// Only the executed clone changes; decision keeps the model's own numbers.
				var (slPts, tpPts) = AtrCalculator.ComputeSlTp(atr);
				executed.StopLossPoints = slPts;
				executed.TakeProfitPoints = tpPts;
			}
		}

		// ── AI-1 决策为 HOLD → 不下单，直接终止 ──
		if (decision.Decision == TradeDecision.Hold)
		{ RiskSkipped?.Invoke("AI-1 未建议开仓，跳过审核"); TradeLog("持仓不动，终止流程"); return; }
		// If entry-price rules apply to this direction and no point size is known for the identity
		// yet, a symbol-table request is awaited so the guard below can use one.
		if ((input.Prompts.EntryPriceRules ?? new EntryPriceRules(0, 0, 0, 0)).AppliesTo(decision.Decision)
			&& _symbols != null && _symbols.GetPoint(identity) is null) {
			await _symbols.RequestAsync().ConfigureAwait(true);
		}
		// AI-1 决策写盘前：开仓价位护栏
		if (!CheckEntryPrice(input, identity, decision, false)) return;
		// 风控前置（静态，毫秒级）；失败直接终止，AI-1 永不感知。
		if (!_risk.EvaluateBeforeOpen(out var preReason))
		{ RiskSkipped?.Invoke(preReason ?? "风控拦截开仓"); TradeLog($"风控前置检查未通过：{preReason}"); return; }
		TradeLog("风控前置检查通过");
		// AI-1 置信度门槛：AI-2 审核放行之前，先做硬判决
		if (decision.Confidence < _settings.Ai1.MinConfidence)
		{ RiskSkipped?.Invoke($"AI-1 置信度 {decision.Confidence}% 低于最低门槛 {_settings.Ai1.MinConfidence}%，跳过下单"); TradeLog($"置信度不足，终止流程（{decision.Confidence}% < {_settings.Ai1.MinConfidence}%）"); return; }
		// 方向过滤：AI-1 判断方向不在允许范围内 → 不下单
		var dirFilter = _settings.Trading.DirectionEnum;
		// Direction is checked here against the live setting and again in CheckEntryPrice.
		if (dirFilter == TradeDirection.BuyOnly && decision.Decision == TradeDecision.Sell)
		{ RiskSkipped?.Invoke("方向过滤：当前设置为只做多，忽略 SELL 信号"); TradeLog("方向过滤拦截（只做多），终止流程"); return; }
		if (dirFilter == TradeDirection.SellOnly && decision.Decision == TradeDecision.Buy)
		{ RiskSkipped?.Invoke("方向过滤：当前设置为只做空，忽略 BUY 信号"); TradeLog("方向过滤拦截（只做空），终止流程"); return; }
		// AI-2 审核（决策已定）：失败 → 跳过开仓（fail-safe），AI-1 永不感知
		// 开启 → 调用风控审核；关闭 → 跳过审核、直接按 AI-1 决策写入 trade.flag
		if (_settings.Ai2.Enabled)
		{
			// Uses the cached billing flag, which was refreshed from the server earlier in this
			// round.
			if (!CanAffordAutoCached())
			{ RiskSkipped?.Invoke("余额不足，跳过 AI-2 风控审核与下单"); return; }
			// 调用 AI-2 前重新确认交易时段与身份
			if (!OriginalSessionOpen(originalStatus) || !MarketAllowsAnalysis(await ReadAnalysisStatusAsync(identity, CancellationToken.None).ConfigureAwait(true), false, RiskSkipped)
				|| !CheckTradeIdentity(identity) || !input.CanTrade(CurrentIdentity())) return;
			// TradingAllowed must be exactly true; a missing snapshot also skips.
			if (_poller.ReadNow()?.TradingAllowed != true) { RiskSkipped?.Invoke("MT5 当前未允许交易，跳过 AI-2 审核"); return; }
			PhaseChanged?.Invoke(AnalysisPhase.CallingRisk);
			RiskReview review;
			try {
				// The review gets the executed clone, so it sees ATR-adjusted stops rather than
				// the model's raw ones.
				review = await _client.ReviewAsync(input, executed, CancellationToken.None).ConfigureAwait(true);
			} catch (AnalysisMarketUnavailableException ex) {
				RiskSkipped?.Invoke(ex.Message);
				return;
			} catch (Exception ex) {
				ReportAiFailure("ai2", $"风控审核失败: {ex.Message}");
				return;
			}
			RiskCompleted?.Invoke(review);
			// 审核失败（网络/解析异常）或非 Approve → 不下单（风控师只能拦，不能放行失败）
			if (!CheckTradeIdentity(identity) || !input.CanTrade(CurrentIdentity())) return;
			// Any verdict other than Approve ends silently, since RiskCompleted already published
			// it. A reported confidence of 0 is not held to MinApproveConfidence: with a minimum
			// of 70, a review at 65 blocks the order but one at 0 passes.
			if (review.Verdict != RiskVerdict.Approve) return;
			// AI-2 置信度门槛：风控师亲口说「放行」但信心不足 → 不下单
			if (review.Confidence > 0 && review.Confidence < _settings.Ai2.MinApproveConfidence)
			{ RiskSkipped?.Invoke($"AI-2 置信度 {review.Confidence}% 低于最低门槛 {_settings.Ai2.MinApproveConfidence}%，跳过下单"); return; }
		}
		else
		{
			RiskSkipped?.Invoke("牛牛风控审核师已关闭，按 AI-1 决策直接下单");
		}
		// Last identity check before the command is built.
		if (!CheckTradeIdentity(identity) || !input.CanTrade(CurrentIdentity())) return;
		PhaseChanged?.Invoke(AnalysisPhase.SendingTrade);

		// AI-2 放行 → 原子写 trade.flag
		var s = _settings.Trading;
		// The configured mode, override points and the executed decision's points feed the stop
		// selection; when it fails, the message is both raised as a skip and logged.
		if (!StopLossTakeProfitSelection.TryResolve(s.StopLossTakeProfitMode, s.OverrideSlPoints, s.OverrideTpPoints,
			executed.StopLossPoints, executed.TakeProfitPoints, out var sl, out var tp, out var stopMessage))
		{
			RiskSkipped?.Invoke(stopMessage); TradeLog(stopMessage); return;
		}
		// Volume is the configured lot size, the symbol comes from the MT5 identity rather than
		// the analysed data, and the comment carries the AI-1 confidence.
		var cmd = new TradeCommand
		{
			Action = decision.Decision == TradeDecision.Buy ? "BUY" : "SELL",
			Symbol = identity.Symbol,
			Volume = _settings.Trading.Volume,
			SlPoints = sl,
			TpPoints = tp,
			Confidence = decision.Confidence,
			Source = "AI-1",
			Comment = s.UsesTrailingStopTakeProfit ? $"AI Order TRAILING conf={decision.Confidence}"
				: $"{_settings.Trading.Comment} conf={decision.Confidence}"
		};
		// The pause flags are read again after the review, because Stop or an order pause can
		// arrive while it runs.
		if (!_isRunning) { RiskSkipped?.Invoke("已暂停，丢弃 AI-1 下单"); return; }
		if (IsOrdersPaused?.Invoke() == true) { RiskSkipped?.Invoke("交易已暂停，丢弃 AI-1 下单（分析继续）"); return; }
		// A fresh status is read for the write; both the session end from analysis time and this
		// new status must still allow trading.
		var tradeStatus = await ReadAnalysisStatusAsync(identity, CancellationToken.None).ConfigureAwait(true);
		if (!OriginalSessionOpen(originalStatus) || !MarketAllowsAnalysis(tradeStatus, false, RiskSkipped)) return;
		var scheduleEnd = default(DateTimeOffset?);
		// Automatic rounds re-check the server schedule and keep its returned end time, which the
		// write predicate compares with the clock.
		if (input.RequireAnalysisSchedule) {
			try { scheduleEnd = await _marketData.EnsureAnalysisScheduleOpenAsync(input.Market.Symbol, input.IsMt5Round, CancellationToken.None).ConfigureAwait(true); }
			catch (AnalysisMarketUnavailableException ex) { RiskSkipped?.Invoke(ex.Message); return; }
		}
		if (!CheckTradeIdentity(identity) || !input.CanTrade(CurrentIdentity())) return;
		// The predicate given to WriteAsync repeats the schedule-end, session, market and
		// entry-price checks, the latter with finalCheck true so that direction and the price
		// guard always run; TradeSent fires only when WriteAsync returns true.
		if (await _trader.WriteAsync(cmd, CancellationToken.None, "trade.flag", () => {
			if (scheduleEnd is DateTimeOffset end && _clock.GetUtcNow() >= end) {
				RiskSkipped?.Invoke("当前不在服务器分析时段，跳过本轮分析");
				return false;
			}
			return (!input.RequireAnalysisSchedule || TradeSessionAllowsOrders())
				&& OriginalSessionOpen(originalStatus)
				&& MarketAllowsAnalysis(tradeStatus, false, RiskSkipped)
				&& CheckEntryPrice(input, identity, decision, true);
		}).ConfigureAwait(true)) TradeSent?.Invoke(cmd);
	}

	// ══════════════════════════════════════════
	//  风控强平 + 交易时段守门（支持日内 + 周五特殊规则）
	// ══════════════════════════════════════════

	private bool TradeSessionAllowsOrders() {
		// Evaluated in UTC+8 wall time like the news checks; a refusal reports the filter's own
		// reason.
		var nowBeijing = _clock.GetUtcNow().ToOffset(TimeSpan.FromHours(8)).DateTime;
		if (SessionWindow.IsAllowed(_settings.SessionFilter, nowBeijing, out var sessReason)) return true;
		RiskSkipped?.Invoke(sessReason!);
		return false;
	}

	private bool CheckTradeIdentity(AnalysisIdentity identity) {
		// Builds the live identity from the poller in the same way as CurrentIdentity; a mismatch
		// or missing identity surfaces as InvalidOperationException from EnsureIdentity and
		// becomes a skip plus a trade log line.
		var current = _poller.ReadNow();
		try {
			// 行情当前可用、账号/品种已变化属于「换号」，也必须阻止旧账号的新报价与自动下单。
			AnalysisMarketDataSource.EnsureIdentity(identity,
				current == null || _bridge.FilesDir == null ? null : new AnalysisIdentity(current.Account.Login, current.Symbol, _bridge.FilesDir));
			return true;
		} catch (InvalidOperationException ex) {
			RiskSkipped?.Invoke(ex.Message);
			TradeLog(ex.Message);
			return false;
		}
	}

	private bool CheckEntryPrice(AnalysisInput input, AnalysisIdentity identity, AiDecision decision, bool finalCheck) {
		// Every refusal goes through Skip, which reports, logs and returns false, so callers can
		// return its result directly.
		bool Skip(string reason) { RiskSkipped?.Invoke(reason); TradeLog(reason); return false; }
		if (!input.CanTrade(CurrentIdentity())) return Skip("本轮行情来源或 MT5 连接已变化，取消下单");
		var current = _poller.ReadNow();
		// Position data must be available because the price guard inspects open positions.
		if (current is null || !current.PositionsAvailable) return Skip(_poller.UnavailableReason);
		var entryRules = input.Prompts.EntryPriceRules ?? new EntryPriceRules(0, 0, 0, 0);
		// The rules frozen with the prompts are compared with the live settings; any difference
		// cancels this round.
		if (entryRules != EntryPriceRules.From(_settings.Trading))
			return Skip("开仓价位风控设置已变化，本轮取消，下一轮按新设置执行");
		if (!_isRunning || IsOrdersPaused?.Invoke() == true) return Skip("交易已暂停，丢弃 AI-1 下单");
		// Identity is checked against this same snapshot, so the quote and positions used below
		// belong to the verified account and symbol.
		try { AnalysisMarketDataSource.EnsureIdentity(identity, _bridge.FilesDir == null ? null : new AnalysisIdentity(current.Account.Login, current.Symbol, _bridge.FilesDir)); }
		catch (InvalidOperationException ex) { return Skip(ex.Message); }
		if (!current.TradingAllowed) return Skip("MT5 当前未允许交易，跳过开仓");
		// Before the final check, a direction that the entry rules do not cover passes here; the
		// final check always runs the direction filter and EntryPriceGuard.
		if (!finalCheck && !entryRules.AppliesTo(decision.Decision)) return true;
		var direction = _settings.Trading.DirectionEnum;
		if ((direction == TradeDirection.BuyOnly && decision.Decision == TradeDecision.Sell)
			|| (direction == TradeDirection.SellOnly && decision.Decision == TradeDecision.Buy))
			return Skip("交易方向设置已禁止本次开仓");
		// EntryPriceGuard receives the live quote and positions, the point size if known, the
		// model's short-term support and resistance, and the frozen rules.
		var result = EntryPriceGuard.Evaluate(decision.Decision, identity.Symbol, current.Quote,
			current.PositionsAvailable ? current.Positions : null, _symbols?.GetPoint(identity),
			decision.ShortTermSupport, decision.ShortTermResistance, entryRules);
		return result.Allowed || Skip(result.Reason ?? "开仓价位风控拦截");
	}

	private async void OnAi3Tick(object? sender, EventArgs e)
	{
		if (_busy) return; // 分析进行中时跳过（避免 AI 调用冲突）
		// When AI-3 is disabled, the counter neither counts down nor fires.
		if (!_settings.Ai3.Enabled) return;

		if (_secondsToNextMonitor <= 0)
		{
			// The counter resets before the run, and busy ticks do not decrement it, so the next
			// monitor waits a full interval after this one ends.
			_secondsToNextMonitor = _ai3IntervalSeconds;
			MonitorCountdown?.Invoke(_secondsToNextMonitor);
			await RunMonitorAsync(automatic: true).ConfigureAwait(true);
		}
		else
		{
			_secondsToNextMonitor--;
			MonitorCountdown?.Invoke(_secondsToNextMonitor);
		}
	}

	private Task RunMonitorOnceAsync() => RunMonitorAsync(false);
	private async Task RunMonitorAsync(bool automatic)
	{
		// Everything up to setting _busy runs without an await, so no other round can start in
		// between; these early skips leave the phase untouched.
		if (!_settings.Ai3.Enabled) return;
		// 分析 AI 未激活 → 不做任何检查，直接跳过
		if (CanRunAnalysis?.Invoke() == false)
		{ MonitorSkipped?.Invoke("AI-3 跳过：未激活或未登录"); return; }
		if (_bridge.FilesDir == null)
		{ MonitorSkipped?.Invoke("未连接 MT5，无法读取持仓"); return; }

		var snap = _poller.ReadNow();
		if (snap == null)
		{ MonitorSkipped?.Invoke("AI-3 跳过：" + _poller.UnavailableReason); return; }
		// With a bridge client and a selection source, the selected symbol must equal the
		// snapshot's symbol.
		if (_bridge.Mcp != null && _marketSymbol != null && _marketSymbol.Value != snap.Symbol)
		{ MonitorSkipped?.Invoke("当前分析品种不在 MT5 连接中，请重新选择券商品种"); return; }

		// 找 AI-1 开的持仓
		var pos = snap.Positions.FirstOrDefault(p => p.Symbol == snap.Symbol && TradeFlagWriter.IsAiPosition(p));
		// Only the first AI-opened position on the snapshot's symbol is monitored; without one,
		// the first-seen map is emptied.
		if (!snap.PositionsAvailable || pos is null)
		{ _positionFirstSeen.Clear(); MonitorSkipped?.Invoke("当前无持仓，AI-3 待机"); return; }

		// 持仓最小时长检查：新开仓短期震荡不应触发监控
		var now = _clock.GetUtcNow().UtcDateTime;
		// A ticket's first sighting is recorded before the session and news checks, so its hold
		// time accumulates even through skipped ticks.
		if (!_positionFirstSeen.TryGetValue(pos.Ticket, out var firstSeen)) { firstSeen = now; _positionFirstSeen[pos.Ticket] = firstSeen; }
		var alignedNow = _clock.GetUtcNow().ToOffset(TimeSpan.FromHours(8)).DateTime;
		// 服务器运营时区：时段/新闻判定与采集、经济日历同一 UTC+8 语义
		if (!SessionWindow.IsAllowed(_settings.SessionFilter, alignedNow, out var sessReason))
		{ MonitorSkipped?.Invoke("AI-3 跳过：" + sessReason); return; }
		if (_news.IsBlockedNow(_settings.NewsFilter, alignedNow, out var newsReason)) { MonitorSkipped?.Invoke("AI-3 跳过：" + newsReason); return; }
		// Negative settings count as 0. With a 15-minute minimum, a ticket first seen at 10:00 is
		// skipped at 10:10 and monitored from 10:15.
		if (now - firstSeen < TimeSpan.FromMinutes(Math.Max(0, _settings.Ai3.MinHoldMinutes)))
		{ MonitorSkipped?.Invoke($"持仓不足 {_settings.Ai3.MinHoldMinutes} 分钟，AI-3 观望"); return; }

		// ── 执行 ──
		_busy = true;
		_retryMonitor = null;
		var selection = _marketSymbol?.Capture();
		using var run = _activeRun = new CancellationTokenSource();
		_activeInput = null;
		try {
			// Monitoring always needs an MT5 identity and reads the market status before sampling;
			// every monitor status check passes allowClosed as true.
			var expected = CurrentIdentity() ?? throw new InvalidOperationException(_poller.UnavailableReason);
			var marketStatus = await ReadAnalysisStatusAsync(expected, run.Token).ConfigureAwait(true);
			EnsureCurrentIdentity(expected);
			if (!MarketAllowsAnalysis(marketStatus, true, MonitorSkipped)) return;
			var (input, identity) = await CaptureInputAsync().ConfigureAwait(true);
			_activeInput = input;
			run.Token.ThrowIfCancellationRequested();
			var latest = _poller.ReadNow();
			// If the identity is unchanged, the position is looked up again by ticket and symbol
			// in the latest snapshot; a vanished position ends the round, and the fresh copy is
			// what the AI sees.
			if (latest != null && identity == CurrentIdentity()) {
				var captured = latest.Positions.FirstOrDefault(p => p.Ticket == pos.Ticket && p.Symbol == pos.Symbol);
				if (captured == null) { MonitorSkipped?.Invoke("等待行情期间持仓已关闭，取消本次监控"); return; }
				pos = captured; snap = latest;
			}
			// 采样后确认余额
			if (!await EnsureAutoAffordableAsync().ConfigureAwait(true))
			{ MonitorSkipped?.Invoke(_billingSkipReason ?? "余额不足，跳过 AI-3 持仓监控"); return; }
			run.Token.ThrowIfCancellationRequested();
			marketStatus = await RefreshCapturedMarketStatusAsync(input, marketStatus, run.Token).ConfigureAwait(true);
			if (!MarketAllowsAnalysis(marketStatus, true, MonitorSkipped)) return;
			ApplyProbedQuote(input, marketStatus);
			PhaseChanged?.Invoke(AnalysisPhase.CallingMonitor);
			MonitorAction action;
			try {
				// The AI gets the captured bid and ask when the input has a quote, and otherwise
				// the snapshot's quote.
				var liveQuote = input.Market.Quote is { } q ? new Quote { Bid = q.Bid, Ask = q.Ask } : snap.Quote;
				// 停止不取消计费中的模型读取；旧结果只能在完成后由身份门禁丢弃。
				action = await _client.MonitorAsync(input, pos, CancellationToken.None, liveQuote).ConfigureAwait(true);
			} catch (Exception ex) {
				ReportAiFailure("ai3", $"持仓监控失败: {ex.Message}");
				return;
			}
			MarketDataReady?.Invoke(input);
			MonitorRecorded?.Invoke(action, input);
			MonitorCompleted?.Invoke(action);

			// Only Close and Tighten lead to an order. Every other verdict is just recorded.
			if (action.Verdict is not (MonitorVerdict.Close or MonitorVerdict.Tighten)) return;
			var isClose = action.Verdict == MonitorVerdict.Close;
			// 收紧止损没有新止损位就没有可执行动作
			if (!isClose && action.NewSlPoints is not > 0) return;
			// 收紧止损只允许保本/盈利侧，绝不抬高一个已在亏损的持仓止损。
			if (!isClose && pos.Profit <= 0) return;
			// 行情/交易通道中途变化时仍保留本轮分析结论，但绝不执行依赖持有方向的处置。
			if (!input.CanTrade(CurrentIdentity()))
			{ MonitorSkipped?.Invoke("MT5 连接或行情来源已改变，本轮仅保留监控结果"); return; }
			if (!(isClose ? _settings.Ai3.AllowAutoClose : _settings.Ai3.AllowTightenSl))
			{ MonitorSkipped?.Invoke(isClose ? "AI-3 自动平仓已关闭" : "AI-3 收紧止损已关闭"); return; }
			// Both verdicts share MinCloseConfidence, so a tighten at 60% with a 70% minimum is
			// skipped.
			if (action.Confidence < _settings.Ai3.MinCloseConfidence)
			{ MonitorSkipped?.Invoke($"AI-3 平仓置信度 {action.Confidence}% 低于门槛 {_settings.Ai3.MinCloseConfidence}%"); return; }
			// Profit is compared directly with the configured value: with 50 set, a profit of 30
			// is skipped; 0 or less turns the check off.
			var prot = _settings.Ai3.ProfitProtectionPoints;
			if (prot > 0 && pos.Profit < prot)
			{ MonitorSkipped?.Invoke($"盈利保护：浮动盈亏 {pos.Profit:F2} 未达 {prot} 点保护起点"); return; }
			PhaseChanged?.Invoke(AnalysisPhase.SendingTrade);
			// A close sends the ticket without a new stop; a tighten sends NewSlPoints as
			// MODIFY_SL.
			var cmd = new TradeCommand
			{
				Action = isClose ? "CLOSE" : "MODIFY_SL",
				Symbol = pos.Symbol,
				Ticket = pos.Ticket,
				NewSlPoints = isClose ? null : action.NewSlPoints,
				Confidence = action.Confidence,
				Source = "AI-3",
				Comment = $"AI-3 {action.Verdict} conf={action.Confidence}"
			};
			if (!_isRunning) { MonitorSkipped?.Invoke("已暂停，丢弃 AI-3 指令"); return; }
			// This status read uses no cancellation token, so Stop cannot abort it; _isRunning was
			// checked just before.
			var tradeStatus = await ReadAnalysisStatusAsync(identity, CancellationToken.None).ConfigureAwait(true);
			if (!MarketAllowsAnalysis(tradeStatus, true, MonitorSkipped)) return;
			// The write predicate re-checks what could have changed during the AI call, including
			// that the same ticket, symbol and magic still exist as an AI position and, for a
			// tighten, still show a profit.
			if (await _trader.WriteAsync(cmd, CancellationToken.None, "trade.flag", () => input.CanTrade(CurrentIdentity())
				&& MarketAllowsAnalysis(tradeStatus, true, MonitorSkipped)
				&& (_poller.ReadNow()?.TradingAllowed ?? false)
				&& _isRunning && IsOrdersPaused?.Invoke() != true && _settings.Ai3.Enabled
				&& (isClose ? _settings.Ai3.AllowAutoClose : _settings.Ai3.AllowTightenSl)
				&& _poller.ReadNow() is { } current
				&& current.Positions.Any(p => p.Ticket == pos.Ticket && p.Symbol == pos.Symbol && p.Magic == pos.Magic && TradeFlagWriter.IsAiPosition(p) && (isClose || p.Profit > 0))).ConfigureAwait(true))
				TradeSent?.Invoke(cmd);
		}
		catch (OperationCanceledException) when (run.IsCancellationRequested) { MonitorSkipped?.Invoke("持仓监控已取消"); }
		catch (Exception ex)
		{
			// Failures, including missing market data, are reported as ai3 failures; automatic
			// rounds with missing data also schedule a retry.
			if (automatic && ex is MarketDataUnavailableException) _retryMonitor = selection;
			ReportAiFailure("ai3", $"持仓监控失败: {ex.Message}");
		}
		finally { PhaseChanged?.Invoke(AnalysisPhase.Idle); _busy = false; _activeRun = null; _activeInput = null; }
	}

	private async void OnRiskTick(object? sender, EventArgs e)
	{
		// Skips while a round runs or no files directory exists; the check simply runs again 30
		// seconds later.
		if (_busy) return;
		if (_bridge.FilesDir == null) return;

		// 检查持仓是否触发风控强平
		var snap = _poller.ReadNow();
		if (snap != null && snap.Positions.Count > 0)
		{
			var pos = snap.Positions.FirstOrDefault(p => p.Symbol == snap.Symbol); // 简化：只看当前品种的第一个持仓
			// A BUY is valued at the bid and any other type at the ask; with no position the price
			// is 0 and unused.
			var currentPrice = pos == null ? 0 : pos.Type.Equals("BUY", StringComparison.OrdinalIgnoreCase) ? snap.Quote.Bid : snap.Quote.Ask;
			if (pos != null && _risk.EvaluateForceClose(pos, currentPrice, out var reason))
			{
				// MarkFridayFrozen runs before the running check below, so it takes effect even
				// when the close is then dropped.
				if (reason == CloseReason.Friday)
					_risk.MarkFridayFrozen();
				// Any reason other than the three named ones is labelled RISK.
				var reasonStr = reason switch
				{
					CloseReason.Friday => "FRIDAY",
					CloseReason.DailyTarget => "DAILY_TARGET",
					CloseReason.DailyLoss => "DAILY_LOSS",
					_ => "RISK"
				};
				// The close command names only the symbol, with no ticket.
				var cmd = new TradeCommand { Action = "CLOSE", Symbol = snap.Symbol, Source = "RISK", Comment = $"风控强制平仓: {reasonStr}" };
				try
				{
					if (!_isRunning) { Error?.Invoke("已暂停，丢弃风控强平"); return; }
					if (await _trader.WriteAsync(cmd, CancellationToken.None).ConfigureAwait(true)) TradeSent?.Invoke(cmd);
				}
				catch (Exception ex) { Error?.Invoke($"风控平仓写盘失败: {ex.Message}"); }
			}
		}
	}
}
}
