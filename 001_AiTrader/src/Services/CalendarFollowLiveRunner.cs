/*
 * Runs live calendar-follow trading for one bound MT5 account. The binding is an account key plus
 * the auth token and MT5 connection generation captured at bind time. RestoreAsync creates the
 * binding, loads the saved runs and starts a 5-second timer. StartAsync validates and baselines a
 * run, and PauseAsync stops one. On each tick, every running or exposed run is reconciled against
 * MT5 positions and order history, which can trigger total-loss liquidation, closing positions
 * without a stop, trailing partial closes or stop/target moves. All of these operations share one
 * semaphore, so only one of them touches the runs, the binding or MT5 at a time, and a changed
 * token or account drops the binding.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;
using AiTrader.ViewModels.CalendarFollow;

namespace AiTrader.Services;

internal sealed partial class CalendarFollowLiveRunner
{
    private readonly AppSettings _settings;
    private readonly MarketAnalysisApiClient _api;
    private readonly Mt5McpConnection _mt5;
    private readonly CalendarFollowSettingsStore _store;
    private readonly CalendarFollowViewModel _view;
    private readonly Func<bool> _isActivated;
    private readonly CancellationToken _lifetime;
    /// <summary>
    /// The timer is created stopped; only RestoreAsync starts it, and HideOtherAccount, Stop and an
    /// unbinding tick stop it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Single-entry lock shared by restore, start, pause, symbol switch and tick. TickAsync takes
    /// it with Wait(0), so a tick that finds it busy is skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Rows whose pause is already waiting for the lock, so repeated pause clicks on the same row
    /// do not queue extra pauses.
    /// </summary>
    private readonly HashSet<CalendarFollowRunViewModel> _pauseRequested = [];
    /// <summary>
    /// Symbols of runs that were restored as running and have had no new baseline since.
    /// RestoreAsync clears and refills it, and StartAsync and PauseAsync remove a symbol from it.
    /// </summary>
    private readonly HashSet<string> _awaitingRecoveryBaseline = new(StringComparer.Ordinal);
    /// <summary>
    /// The bound account, token and generation together form the binding. CanManage and CanRun
    /// require all three to still equal the live values.
    /// </summary>
    private CalendarFollowAccountKey? _account;
    private string? _token;
    private long _generation;

    internal CalendarFollowLiveRunner(
        AppSettings settings,
        MarketAnalysisApiClient api,
        Mt5McpConnection mt5,
        CalendarFollowSettingsStore store,
        CalendarFollowViewModel view,
        Func<bool> isActivated,
        CancellationToken lifetime)
    {
        _settings = settings;
        _api = api;
        _mt5 = mt5;
        _store = store;
        _view = view;
        _isActivated = isActivated;
        _lifetime = lifetime;
        // Each tick awaits TickAsync, which returns at once if the lock is held, the lifetime is
        // cancelled or nothing is bound.
        _timer.Tick += async (_, _) => await TickAsync();
    }

    /// <summary>
    /// True when nothing is bound, or when the login token or MT5 generation changed since binding.
    /// For example, a bind at generation 4 followed by a reconnect to generation 5 needs a restore,
    /// unless SwitchMainSymbolAsync adopted generation 5.
    /// </summary>
    internal bool RestoreNeeded =>
        _account is null || _token != _settings.Auth.Token || _generation != _mt5.Generation;

    /// <summary>
    /// Stops polling only; the binding and the shown runs are left in place.
    /// </summary>
    internal void Stop() => _timer.Stop();

    internal bool IsTrailingPosition(StatusSnapshot snapshot, PositionInfo position)
    {
        var account = _account;
        // Because && binds tighter than ||, the last clause rejects a position only when its
        // protection is already reported and its magic is not the calendar magic. A position with
        // unreported protection passes whatever its magic.
        if (account is null || !CanManage(account) ||
            !CalendarFollowExecution.MatchesAccount(account, snapshot) ||
            !position.CalendarProtectionUnreported && position.Magic != Mt5McpClient.CalendarFollowMagic)
        {
            return false;
        }
        // Only the first row mapped to the position's MT5 symbol is consulted. The answer is true
        // when one of its orders has a trailing trigger of at least 300 points and matches the
        // position's tag.
        var run = _view.Runs.FirstOrDefault(row => row.PaperRun?.Mt5Symbol == position.Symbol)?.PaperRun;
        return run is not null && run.Orders.Any(order =>
            order.TrailingTriggerPoints >= 300 &&
            CalendarFollowExecution.MatchesTag(order, position.Symbol, position));
    }

    internal CalendarFollowAccountKey? CurrentAccount(int customerId)
    {
        // Returns null whenever MT5 is not connected, has no account snapshot, reports a login
        // that is not positive or a blank server. Otherwise the key combines the auth base URL,
        // the customer, the server and the login.
        if (_mt5.IsConnected is not true || _mt5.Snapshot?.Account is not { } mt5Account ||
            mt5Account.Login is not > 0 ||
            string.IsNullOrWhiteSpace(mt5Account.Server))
        {
            return null;
        }
        return CalendarFollowAccountKey.Create(
            _settings.Auth.BaseUrl, customerId, mt5Account.Server, mt5Account.Login);
    }

    internal void HideOtherAccount()
    {
        if (_account is null)
        {
            return;
        }
        // The binding is kept when the token is unchanged and the live account is either unknown
        // (null, e.g. while disconnected) or equal to the bound one. Only a different token or a
        // different connected account hides the runs.
        if (_token == _settings.Auth.Token &&
            (CurrentAccount(_account.CustomerId) is not { } current || current == _account))
        {
            return;
        }

        _account = null;
        _view.SetAccount(null);
        _timer.Stop();
    }

    internal async Task<bool> SwitchMainSymbolAsync(
        string symbol, Func<Task<bool>> switchConnection)
    {
        // Held for the whole switch, so no tick or start sees the connection halfway through the
        // change.
        await _operation.WaitAsync(_lifetime);
        try
        {
            // Captures the binding and the connection before the switch so the result can be
            // compared against them afterwards.
            var account = _account;
            var token = _token;
            var config = _mt5.Config;
            var generation = _mt5.Generation;
            var ready = account is not null && CanManage(account) && config is not null;
            var switched = await switchConnection();
            // The new generation is adopted only when the switch advanced it by exactly one and
            // kept the same endpoint and key, account, token, hedging mode and requested symbol.
            // For example, 4 before and 5 after with matching state sets _generation to 5. A jump
            // to 6 leaves it at 4, so RestoreNeeded turns true.
            if (switched && ready && account is not null &&
                _account == account && token == _settings.Auth.Token &&
                CurrentAccount(account.CustomerId) == account &&
                _mt5.Snapshot?.Account.MarginMode == MarginAccountMode.Hedging &&
                _mt5.Snapshot.Symbol == symbol &&
                _mt5.Generation == generation + 1 &&
                _mt5.Config is { } active &&
                active.Endpoint == config!.Endpoint && active.Key == config.Key)
            {
                _generation = _mt5.Generation;
            }
            // The switch result is returned whether or not the binding survived it.
            return switched;
        }
        finally { _operation.Release(); }
    }

    internal async Task RestoreAsync(CalendarFollowAccountKey account)
    {
        await _operation.WaitAsync(_lifetime);
        try
        {
            var token = _settings.Auth.Token;
            var generation = _mt5.Generation;
            // Already bound to the same account, token and generation, so the runs are not
            // reloaded and the timer is not restarted.
            if (_account == account && _token == token && _generation == generation)
            {
                return;
            }
            var runs = await _store.LoadLiveRunsAsync(account);
            // The load awaited, so the token, generation and live account are checked again. If
            // any changed, the method returns without binding and leaves the view untouched.
            if (token != _settings.Auth.Token || generation != _mt5.Generation ||
                CurrentAccount(account.CustomerId) != account)
            {
                return;
            }
            _view.SetAccount(account);
            // Every restored run that was running is marked as awaiting a recovery baseline;
            // paused runs are not.
            _awaitingRecoveryBaseline.Clear();
            foreach (var run in runs)
            {
                _view.ShowPaperRun(run);
                if (run.Running)
                {
                    _awaitingRecoveryBaseline.Add(run.Symbol);
                }
            }
            // The binding is recorded only after the view shows the account's runs, and the timer
            // starts last.
            _account = account;
            _token = token;
            _generation = generation;
            _timer.Start();
        }
        finally { _operation.Release(); }
    }

    /// <summary>
    /// Returns null on success, or when the symbol is already running. Otherwise it returns a
    /// user-facing message for the first check that fails, so the order of the checks decides which
    /// message is shown.
    /// </summary>
    internal async Task<string?> StartAsync(
        CalendarFollowAccountKey account,
        CalendarFollowSavedSettings settings,
        CalendarFollowPaperRules rules,
        bool newRound)
    {
        await _operation.WaitAsync(_lifetime);
        try
        {
            if (!CanRun(account))
            {
                return "请确认 MT5 已连接对冲账户，且登录与激活有效。";
            }
            // `is not > 0` rejects both null and non-positive values. This also ensures
            // TotalLossPoints has a value for the `!` used further down.
            if (rules.SingleLossPoints is not > 0 || rules.TotalLossPoints is not > 0)
            {
                return "请输入正整数的单笔止损点数和品种总止损点数。";
            }
            var current = _view.FindPaperRun(settings.Symbol);
            if (current is { Running: true })
            {
                return null;
            }
            // An exposed round can only be continued: not when its rules lack point-based total
            // loss, not as a new round, and not with a different MT5 symbol mapping.
            if (current?.HasExposure == true)
            {
                if (current.Rules.TotalLossPoints is null)
                {
                    return "旧版跟单仍有持仓或待核对订单，结束本轮后可按点数启动。";
                }
                if (newRound)
                {
                    return "请先核对并结束本轮持仓。";
                }
                if (current.Mt5Symbol != settings.Mt5Symbol)
                {
                    return "本轮仍有持仓或待核对订单，请保留原品种映射。";
                }
            }
            if (current is not null && !newRound &&
                CalendarFollowExecution.NeedsNewRound(current, rules.TotalLossPoints!.Value))
            {
                return "本轮已达品种总止损，请确认开始新一轮。";
            }
            // An order with no LastPosition has never been matched to an MT5 position, so starting
            // again is refused until it is confirmed.
            if (current?.Orders.Any(order => order.LastPosition is null) == true)
            {
                return "该品种有尚未确认的开仓，请在 MT5 核对订单。客户端确认成交或回报后可继续。";
            }
            if (current?.Liquidating == true && current.HasExposure)
            {
                return "该品种仍在执行总止损。";
            }
            // The symbol's trade mode decides the direction of the first order check.
            var symbol = await _mt5.ReadAsync(
                (client, ct) => client.GetSymbolsAsync(settings.Mt5Symbol, ct), _lifetime);
            var tradeMode = symbol.FirstOrDefault(info => info.Symbol == settings.Mt5Symbol)?.TradeMode;
            // Dry-run check with submit false: it is a buy unless the trade mode is 2, and the
            // guard re-checks CanRun inside the MT5 call. No order is submitted anywhere in
            // StartAsync.
            var order = await RunOrderAsync(
                account, settings.Mt5Symbol, tradeMode is not (2), rules,
                CalendarFollowExecution.CreateOrderTag(), false, () => CanRun(account));
            // A retry as a sell happens only when the first check failed for one of the four
            // listed reasons, the trade mode is neither 1 nor 2, and the binding still holds. For
            // example, a null trade mode with reason "direction" is retried with buy false.
            if (!order.Ready && tradeMode is not (1 or 2) && CanRun(account) &&
                order.Reason is "direction" or "loss_range" or "target" or "check")
            {
                order = await RunOrderAsync(
                    account, settings.Mt5Symbol, false, rules,
                    CalendarFollowExecution.CreateOrderTag(), false, () => CanRun(account));
            }
            if (!CanRun(account))
            {
                return "登录或 MT5 连接已变更，请重新打开跟单设置。";
            }
            if (!order.Ready)
            {
                return order.Message;
            }
            // The sample time is taken before the analysis request, so LastAnalysisAt does not
            // include the request's latency.
            var sampledAt = DateTime.UtcNow;
            var analysis = await _api.GetFollowAnalysisAsync(settings.Symbol, _lifetime);
            if (!CanRun(account))
            {
                return "登录或 MT5 连接已变更，请重新打开跟单设置。";
            }
            // A new round or a first run starts from empty rules state but carries over
            // LastTicket. A continued round keeps its orders and totals, updates the mapping and
            // rules and clears the message.
            var baseRun = current is null || newRound
                ? new CalendarFollowPaperRun(
                    settings.Symbol, settings.Mt5Symbol, rules, false, 0, default,
                    current?.LastTicket ?? 0)
                : current with { Mt5Symbol = settings.Mt5Symbol, Rules = rules, LiveMessage = null };
            // Without analysis the run simply starts running. With analysis, Baseline decides, and
            // if it leaves the run not running, StartAsync reports it and saves nothing.
            var run = analysis is null
                ? baseRun with { Running = true, LastAnalysisAt = sampledAt }
                : CalendarFollowSimulation.Baseline(baseRun, analysis);
            if (!run.Running)
            {
                return "服务器分析缺少跟单所需的品种或分析标识。";
            }
            // A false result is treated as the MT5 symbol being mapped to a different published
            // symbol.
            if (!await _store.SaveAsync(account, settings))
            {
                return "该 MT5 品种已映射到另一个发布品种。";
            }
            if (!CanRun(account))
            {
                return "设置已保存，连接已变更，请重新打开跟单设置。";
            }
            await _store.SaveLiveRunAsync(account, run);
            // The save awaited. If the binding changed meanwhile, the saved run is overwritten as
            // not running, so a later restore does not resume it.
            if (!CanRun(account))
            {
                await _store.SaveLiveRunAsync(account, run with { Running = false });
                return "登录或 MT5 连接已变更，跟单已暂停。";
            }
            // The run now has a fresh baseline, so it no longer awaits recovery.
            _awaitingRecoveryBaseline.Remove(run.Symbol);
            _view.ShowPaperRun(run);
            return null;
        }
        finally { _operation.Release(); }
    }

    internal async Task PauseAsync(CalendarFollowRunViewModel row)
    {
        // A row already waiting for a pause returns at once instead of queueing a second pause.
        if (!_pauseRequested.Add(row))
        {
            return;
        }
        try
        {
            await _operation.WaitAsync(_lifetime);
        }
        catch
        {
            // If waiting for the lock is cancelled, the marker is removed so a later pause on the
            // row can proceed.
            _pauseRequested.Remove(row);
            throw;
        }
        try
        {
            // Nothing is done unless an account is still bound, the row is still shown and its run
            // is still running.
            if (_account is not { } account || !_view.Runs.Contains(row) ||
                row.PaperRun is not { Running: true } current)
            {
                return;
            }
            var run = current with { Running = false };
            // The view is updated before the save. Removing the symbol afterwards means a paused
            // run no longer awaits recovery.
            _view.ShowPaperRun(run);
            await _store.SaveLiveRunAsync(account, run);
            _awaitingRecoveryBaseline.Remove(run.Symbol);
        }
        finally
        {
            _pauseRequested.Remove(row);
            _operation.Release();
        }
    }

    /// <summary>
    /// Stricter than CanManage: it also requires activation and a hedging account. It guards new
    /// order checks in StartAsync, while CanManage guards changes to existing positions.
    /// </summary>
    private bool CanRun(CalendarFollowAccountKey account) =>
        _account == account && _isActivated() &&
        _token == _settings.Auth.Token && _generation == _mt5.Generation &&
        CurrentAccount(account.CustomerId) == account &&
        _mt5.Snapshot is { } snapshot && snapshot.Account.MarginMode == MarginAccountMode.Hedging;

    internal async Task TickAsync()
    {
        // Wait(0) makes overlapping ticks skip instead of piling up behind a slow reconcile.
        if (_lifetime.IsCancellationRequested || _account is not { } account ||
            !_operation.Wait(0))
        {
            return;
        }
        try
        {
            // Unbinds when the token changed or a different account is connected. A null current
            // account (disconnected) keeps the binding.
            if (_token != _settings.Auth.Token ||
                CurrentAccount(account.CustomerId) is { } current && current != account)
            {
                _view.SetAccount(null);
                _account = null;
                _timer.Stop();
                return;
            }
            // Iterates over a copy, so changes to Runs during the awaits do not affect the loop.
            foreach (var row in _view.Runs.ToArray())
            {
                // A paused run is still reconciled while it has exposure; only paused runs without
                // exposure are skipped.
                if (row.PaperRun is not { } run || !run.Running && !run.HasExposure)
                {
                    continue;
                }
                try
                {
                    await UpdateAsync(account, row, run);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception) when (
                    exception is HttpRequestException or OperationCanceledException or
                        InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or
                        System.Text.Json.JsonException or ArithmeticException or InvalidDataException)
                {
                    // The interruption is shown only in the view and is not saved. It is applied
                    // only if the row is still running and the binding's account and token are
                    // unchanged.
                    if (row.PaperRun is { Running: true } interrupted &&
                        _account == account && _token == _settings.Auth.Token)
                    {
                        _view.ShowPaperRun(interrupted with
                        {
                            Running = false,
                            LiveMessage = "日历跟单暂时中断，请核对 MT5 连接和订单。"
                        });
                    }
                    Trace.TraceWarning("Calendar follow live poll: {0}", exception.Message);
                }
            }
        }
        finally { _operation.Release(); }
    }

    private async Task<CalendarFollowPaperRun> ReconcileAsync(
        CalendarFollowAccountKey account, CalendarFollowPaperRun run)
    {
        // One status snapshot is taken up front and used for both the accounting and the later
        // per-order actions.
        var snapshot = await _mt5.ReadAsync((client, ct) => client.GetStatusAsync(ct), _lifetime);
        if (!CalendarFollowExecution.MatchesAccount(account, snapshot) ||
            !snapshot.PositionsAvailable)
        {
            return run with { Running = false, LiveMessage = "无法核对 MT5 持仓，已暂停开仓。" };
        }

        var orders = new List<CalendarFollowLiveOrder>();
        var states = new List<CalendarFollowPaperPosition>();
        // Run-level totals hold profit from fully closed orders, which are then dropped. The
        // per-order sums hold the realized part of orders that are still open or partly closed.
        var realized = run.RealizedNet;
        var orderRealized = 0m;
        var realizedPoints = run.RealizedPoints;
        var orderPoints = 0m;
        var protectionPending = false;
        var pointRange = run.Rules.TotalLossPoints;
        // Symbol info is fetched only when the run uses point-based total loss, since only points
        // need a live quote.
        var current = pointRange is null
            ? null
            : (await _mt5.ReadAsync(
                    (client, ct) => client.GetSymbolsAsync(run.Mt5Symbol, ct), _lifetime))
                .FirstOrDefault(info => info.Symbol == run.Mt5Symbol);
        foreach (var order in run.Orders)
        {
            var candidates = snapshot.Positions
                .Where(p => CalendarFollowExecution.MatchesTag(order, run.Mt5Symbol, p))
                .ToArray();
            // When exactly one tagged position still has unreported protection, the client is
            // asked to read it; the return value is ignored.
            if (candidates.Length == 1 && candidates[0].CalendarProtectionUnreported)
            {
                await _mt5.ReadAsync(
                    async (client, ct) =>
                    {
                        await client.ReadCalendarPositionProtectionAsync(
                                account.Mt5Login, account.Mt5Server, candidates[0], ct)
                            .ConfigureAwait(false);
                        return true;
                    },
                    _lifetime);
            }
            // Owns is checked separately from MatchesTag, and a position is used only when exactly
            // one is owned.
            var owned = snapshot.Positions.Where(p => CalendarFollowExecution.Owns(
                order, run.Mt5Symbol, p)).ToArray();
            var position = owned.Length == 1 ? owned[0] : null;
            var resolvedOrder = order;
            // Prefers the point size stored on the order, falls back to the symbol's point, and is
            // 0 when neither is known.
            var positionPointSize = order.Point > 0 ? order.Point : (decimal)(current?.Point ?? 0);
            var closedPositionReportMissing = false;
            // History is read when the position is gone, when its volume fell below the last saved
            // volume, or when the order already carries realized profit.
            if (position is null ||
                order.LastPosition is not null && position.Volume < (double)order.LastPosition.Volume ||
                order.RealizedNet != 0)
            {
                var (closedPositionId, closed) = await _mt5.ReadAsync(
                    (client, ct) => client.ReadCalendarOrderHistoryAsync(
                        account.Mt5Login, run.Mt5Symbol, order.Tag, order.PositionId,
                        order.SubmittedAtUtc, ct),
                    _lifetime);
                if (closedPositionId > 0)
                {
                    resolvedOrder = resolvedOrder with { PositionId = closedPositionId };
                }
                // Fully closed with nothing owned: the profit and points go into the run totals
                // and the order is dropped. If points are needed but no point size is known, the
                // order is kept and reconciliation stays pending.
                if (closed is { Closed: true } history && position is null && owned.Length == 0)
                {
                    if (pointRange is not null && positionPointSize <= 0)
                    {
                        protectionPending = true;
                        orders.Add(resolvedOrder);
                    }
                    else
                    {
                        realized += (decimal)history.Profit;
                        if (pointRange is not null)
                        {
                            realizedPoints += CalendarFollowExecution.ProfitPoints(
                                order.Buy, (decimal)history.OpenPrice, (decimal)history.ClosePrice,
                                positionPointSize, (decimal)history.ClosedVolume, (decimal)history.Volume);
                        }
                    }
                    continue;
                }
                else if (closed is { Closed: false } partial &&
                    (position is null ||
                     Math.Abs(partial.Volume - partial.ClosedVolume - position.Volume) < 0.000000001))
                {
                    resolvedOrder = resolvedOrder with
                    {
                        RealizedNet = (decimal)partial.Profit,
                        OpenedVolume = (decimal)partial.Volume
                    };
                    if (pointRange is not null && positionPointSize > 0)
                    {
                        resolvedOrder = resolvedOrder with
                        {
                            RealizedPoints = CalendarFollowExecution.ProfitPoints(
                                order.Buy, (decimal)partial.OpenPrice, (decimal)partial.ClosePrice,
                                positionPointSize, (decimal)partial.ClosedVolume,
                                resolvedOrder.OpenedVolume)
                        };
                    }
                }
                else if (order.LastPosition is not null && position is not null &&
                         position.Volume < (double)order.LastPosition.Volume)
                {
                    closedPositionReportMissing = true;
                }
            }
            CalendarFollowPaperPosition? state = null;
            if (position is not null)
            {
                var costs = (decimal)(position.Profit + position.Swap + position.Commission);
                // A pending trailing half close counts as confirmed once the live volume is below
                // the volume recorded before the close.
                if (order.TrailingCloseVolumeBefore is { } confirmedBefore &&
                    (decimal)position.Volume < confirmedBefore)
                {
                    resolvedOrder = resolvedOrder with
                    {
                        TrailingCloseVolumeBefore = null,
                        TrailingHalfClosed = true
                    };
                }
                var previous = order.LastPosition;
                var currentVolume = (decimal)position.Volume;
                // The volume recorded at opening is used when known. Otherwise the current volume
                // is taken as the original, which makes the volume ratio 1.
                var originalVolume = resolvedOrder.OpenedVolume > 0
                    ? resolvedOrder.OpenedVolume
                    : currentVolume;
                var points = 0m;
                if (pointRange is not null)
                {
                    // Points cannot be valued without a point size, a positive volume no larger
                    // than the original, or a finite quote with Bid > 0 and Ask >= Bid. In that
                    // case the run waits instead of assuming zero points.
                    if (positionPointSize <= 0 || currentVolume <= 0 ||
                        originalVolume < currentVolume || current is null ||
                        !double.IsFinite(current.Bid) || !double.IsFinite(current.Ask) ||
                        current.Bid <= 0 || current.Ask < current.Bid)
                    {
                        protectionPending = true;
                    }
                    else
                    {
                        // A buy is valued at the bid and a sell at the ask, scaled by current over
                        // original volume.
                        points = CalendarFollowExecution.ProfitPoints(
                            order.Buy, (decimal)position.PriceOpen,
                            (decimal)(order.Buy ? current.Bid : current.Ask),
                            positionPointSize, currentVolume, originalVolume);
                    }
                }
                resolvedOrder = resolvedOrder with
                {
                    Point = positionPointSize,
                    OpenedVolume = originalVolume
                };
                // Stop, target, volume and price come from MT5. Extreme and TrailingApplied carry
                // over from the last saved state, starting at the open price and false.
                state = new CalendarFollowPaperPosition(
                    position.Ticket, order.Buy, (decimal)position.Volume,
                    (decimal)position.PriceOpen, (decimal)position.Sl, (decimal)position.Tp,
                    previous?.Extreme ?? (decimal)position.PriceOpen, order.TickSize,
                    default, order.TrailingTriggerPoints, previous?.TrailingApplied ?? false, costs,
                    points);
                if (closedPositionReportMissing)
                {
                    protectionPending = true;
                }
                else
                {
                    resolvedOrder = resolvedOrder with { LastPosition = state };
                }
                states.Add(state);
            }
            else
            {
                // An order with zero or several owned positions leaves the run waiting for
                // reconciliation.
                protectionPending = true;
            }
            orderRealized += resolvedOrder.RealizedNet;
            orderPoints += resolvedOrder.RealizedPoints;
            orders.Add(resolvedOrder);
        }

        // Once set, liquidation stays set. In point mode it is decided only when nothing is
        // pending. For example, with a 500-point limit, -200 realized, -100 on orders and -250
        // open sum to -550 <= -500, so the run liquidates.
        var liquidating = run.Liquidating ||
            (pointRange is null ?
                realized + orderRealized + states.Sum(position => position.NetProfit) <=
                    -run.Rules.TotalLoss :
                !protectionPending && realizedPoints + orderPoints +
                    states.Sum(position => position.ProfitPoints) <= -pointRange.Value);
        var updated = run with
        {
            RealizedNet = realized,
            RealizedPoints = realizedPoints,
            Liquidating = liquidating,
            OpenPositions = states.ToArray(),
            Orders = orders.ToArray(),
            Running = run.Running && !liquidating && !protectionPending,
            LiveMessage = liquidating ? "已触发品种总止损。" :
                protectionPending ? "等待 MT5 持仓或成交对账。" :
                null
        };
        // Once the binding is lost, the accounted state is returned paused and no MT5 change is
        // attempted.
        if (!CanManage(account))
        {
            return updated with { Running = false };
        }
        // The new liquidation state is saved before any close is sent, so it persists even if the
        // closes fail.
        if (liquidating && !run.Liquidating)
        {
            await PublishAsync(account, updated);
        }
        // Actions use the positions from the snapshot taken at the start, one order at a time, and
        // only when exactly one position is owned.
        for (var index = 0; index < orders.Count; index++)
        {
            var order = orders[index];
            if (snapshot.Positions
                    .Where(p => CalendarFollowExecution.Owns(order, run.Mt5Symbol, p))
                    .ToArray() is not [var position])
            {
                continue;
            }
            // Every owned position is closed during liquidation. Outside liquidation, a position
            // without a stop loss causes the run to be paused and saved first, and then closed.
            if (liquidating || position.Sl <= 0)
            {
                if (position.Sl <= 0 && !liquidating)
                {
                    updated = updated with
                    {
                        Running = false,
                        LiveMessage = "检测到日历跟单持仓缺少止损，正在请求平仓。"
                    };
                    await PublishAsync(account, updated);
                }
                var close = await ChangePositionAsync(
                    account, run.Mt5Symbol, order, position.Ticket,
                    (client, ct) => client.ClosePositionAsync(run.Mt5Symbol, position.Ticket, 0, ct));
                // A null result means ChangePositionAsync found the position changed and sent
                // nothing, so the message is left as it was.
                if (close is not null && !close.Ok)
                {
                    updated = updated with { LiveMessage = close.Message };
                }
                continue;
            }
            // Trailing runs only for orders with a trigger, a saved state whose volume still
            // equals the live volume, and a usable quote.
            if (order.TrailingTriggerPoints == 0 ||
                order.LastPosition is not { } savedState ||
                (double)savedState.Volume != position.Volume ||
                await ReadTrailingQuoteAsync(run.Mt5Symbol, order) is not { } trailingQuote)
            {
                continue;
            }
            var (quote, sampledVolumeMinimum) = trailingQuote;
            // The candidate state is evaluated against the bid for a buy and the ask for a sell.
            var transientState = CalendarFollowSimulation.UpdateTrailingProtection(
                savedState, quote, order.Buy ? quote.Bid : quote.Ask);
            if (order.TrailingPartialCloseEnabled && !order.TrailingHalfClosed &&
                order.TrailingCloseVolumeBefore is null &&
                CalendarFollowSimulation.HasReachedTrailingTrigger(transientState, quote.Point) &&
                TrailingPartialCloseCalculator.TryCalculate(
                    position.Volume, sampledVolumeMinimum, out var partialClose))
            {
                // The volume before the close is saved with the new extreme before the close is
                // sent. A restart then finds the marker, and the volume check when the next tick
                // reconciles confirms the half close.
                orders[index] = order with
                {
                    TrailingCloseVolumeBefore = savedState.Volume,
                    LastPosition = savedState with { Extreme = transientState.Extreme }
                };
                await PublishAsync(account, updated with { Orders = orders.ToArray() });
                var result = await CloseTrailingHalfAsync(
                        account, run.Mt5Symbol, order, position, partialClose.Volume);
                // Once a close was submitted, the marker stays, whether or not it succeeded, and
                // the stop update is skipped for this tick.
                if (result is not null && !result.NotSubmitted)
                {
                    if (result.Ok)
                    {
                        continue;
                    }
                    updated = updated with { LiveMessage = result.Message };
                    continue;
                }
                // Nothing was submitted, so the marker is cleared, saved again, and the stop
                // update below still runs.
                order = orders[index] with { TrailingCloseVolumeBefore = null };
                orders[index] = order;
                if (result is not null)
                {
                    updated = updated with { LiveMessage = result.Message };
                }
                await PublishAsync(account, updated with { Orders = orders.ToArray() });
            }

            var protectedState = await UpdateTrailingAsync(
                account, run.Mt5Symbol, order, position, savedState, transientState);
            // LastPosition is replaced only when trailing changed the extreme or the applied flag.
            if (protectedState != savedState)
            {
                orders[index] = order with { LastPosition = protectedState };
            }
        }
        return updated with
        {
            Orders = orders.ToArray(),
            LiveMessage = updated.LiveMessage ??
                (orders.Any(order => order.TrailingCloseVolumeBefore is not null)
                    ? "正在核对追踪部分平仓结果。" : null)
        };
    }

    private async Task<(CalendarFollowPaperQuote Quote, double VolumeMinimum)?>
        ReadTrailingQuoteAsync(string symbol, CalendarFollowLiveOrder order)
    {
        var current = (await _mt5.ReadAsync(
            (client, ct) => client.GetSymbolsAsync(symbol, ct), _lifetime))
            .FirstOrDefault(x => x.Symbol == symbol);
        // Returns null for a missing, non-finite or crossed quote, or when no positive point and
        // tick size can be found.
        if (current is null || current.Bid <= 0 || current.Ask < current.Bid ||
            !double.IsFinite(current.Bid) || !double.IsFinite(current.Ask))
        {
            return null;
        }
        var point = order.Point > 0 ? order.Point : (decimal)current.Point;
        var tickSize = order.TickSize > 0 ? order.TickSize : (decimal)current.TickSize;
        if (point <= 0 || tickSize <= 0)
        {
            return null;
        }
        // The minimum stop distance is the larger of the order's minimum and point times
        // StopsLevel. For example, point 0.01 and StopsLevel 30 give 0.30.
        return (new CalendarFollowPaperQuote(
            (decimal)current.Bid, (decimal)current.Ask, tickSize, point, 0m,
            Math.Max(order.MinimumStopDistance, point * (decimal)current.StopsLevel),
            current.TradeMode ?? 0), current.VolumeMin);
    }

    private async Task<Mt5McpClient.TradeResult?> CloseTrailingHalfAsync(
        CalendarFollowAccountKey account, string symbol, CalendarFollowLiveOrder order,
        PositionInfo position, double volume)
    {
        try
        {
            // The close is sent only if the position's live volume still equals the volume sampled
            // for this tick.
            return await ChangePositionAsync(
                account, symbol, order, position.Ticket,
                (client, ct) => client.CloseCalendarHalfAsync(
                    account.Mt5Login, account.Mt5Server, position, volume, ct),
                fresh => fresh.Volume == position.Volume);
        }
        catch (McpOperationRejectedException exception)
        {
            // A rejection is turned into a failed result carrying its message instead of
            // propagating out of the tick.
            return new Mt5McpClient.TradeResult(false, 0, exception.Message, 0, false, true, 0);
        }
    }

    private async Task<CalendarFollowPaperPosition> UpdateTrailingAsync(
        CalendarFollowAccountKey account, string symbol, CalendarFollowLiveOrder order,
        PositionInfo position, CalendarFollowPaperPosition state, CalendarFollowPaperPosition candidate)
    {
        // Nothing moved, so no modify request is sent.
        if (candidate.Stop == state.Stop && candidate.Target == state.Target)
        {
            return candidate;
        }
        // The modify is sent only if the live volume, stop and target still equal the sampled
        // position.
        var result = await ChangePositionAsync(
            account, symbol, order, position.Ticket,
            (client, ct) => client.ModifySlTpAsync(
                symbol, position.Ticket, true, (double)candidate.Stop, (double)candidate.Target, ct),
            fresh => fresh.Volume == position.Volume &&
                     fresh.Sl == position.Sl && fresh.Tp == position.Tp);
        // The saved stop and target are kept. The next reconcile reads the actual values from MT5,
        // and TrailingApplied becomes true once any modify succeeds.
        return state with
        {
            Extreme = candidate.Extreme,
            TrailingApplied = state.TrailingApplied ||
                result is { Ok: true }
        };
    }

    private Task<Mt5McpClient.TradeResult?> ChangePositionAsync(
        CalendarFollowAccountKey account, string symbol, CalendarFollowLiveOrder order,
        long ticket,
        Func<Mt5McpClient, CancellationToken, Task<Mt5McpClient.TradeResult>> command,
        Func<PositionInfo, bool>? unchanged = null) =>
        _mt5.ExecuteAsync(async (client, ct) =>
        {
            var snapshot = await client.GetStatusAsync(ct).ConfigureAwait(false);
            if (!CalendarFollowExecution.MatchesAccount(account, snapshot) ||
                !snapshot.PositionsAvailable)
            {
                return null;
            }
            var positions = snapshot.Positions
                .Where(p => CalendarFollowExecution.MatchesTag(order, symbol, p))
                .ToArray();
            if (positions.Length != 1)
            {
                return null;
            }
            if (positions[0].CalendarProtectionUnreported)
            {
                await client.ReadCalendarPositionProtectionAsync(
                        account.Mt5Login, account.Mt5Server, positions[0], ct)
                    .ConfigureAwait(false);
            }
            return positions[0].Ticket == ticket &&
                CalendarFollowExecution.Owns(order, symbol, positions[0]) &&
                (unchanged?.Invoke(positions[0]) ?? true)
                    ? await command.Invoke(client, ct).ConfigureAwait(false)
                    : null;
        }, _lifetime, () => CanManage(account));

    private Task<Mt5McpClient.CalendarOrderResult> RunOrderAsync(
        CalendarFollowAccountKey account,
        string symbol,
        bool buy,
        CalendarFollowPaperRules rules,
        string tag,
        bool submit,
        Func<bool> guard) =>
        _mt5.ExecuteAsync(async (client, ct) =>
        {
            var snapshot = await client.GetStatusAsync(ct).ConfigureAwait(false);
            if (!CalendarFollowExecution.MatchesAccount(account, snapshot) ||
                !snapshot.PositionsAvailable ||
                !guard())
            {
                throw new McpOperationRejectedException("MT5 账户、持仓状态或跟单设置已变更。");
            }
            if (!snapshot.TradingAllowed)
            {
                throw new McpOperationRejectedException(
                    string.IsNullOrWhiteSpace(snapshot.TradingBlockReason)
                        ? "MT5 当前不允许交易，请检查下单环境。"
                        : snapshot.TradingBlockReason);
            }
            return await client.RunCalendarOrderAsync(
                    account.Mt5Login, account.Mt5Server, symbol,
                    buy, rules.Volume,
                    rules.SingleLossPoints.GetValueOrDefault(),
                    rules.TakeProfitPoints, tag, submit, ct)
                .ConfigureAwait(false);
        }, _lifetime, guard);

    /// <summary>
    /// Compares the whole binding with the live token, generation and account. Activation and
    /// margin mode are not checked here.
    /// </summary>
    private bool CanManage(CalendarFollowAccountKey account) =>
        _account == account && _token == _settings.Auth.Token &&
        _generation == _mt5.Generation &&
        CurrentAccount(account.CustomerId) == account;

    /// <summary>
    /// The run is always saved, but shown only while the same account and token are still bound.
    /// </summary>
    private async Task PublishAsync(CalendarFollowAccountKey account, CalendarFollowPaperRun run)
    {
        await _store.SaveLiveRunAsync(account, run);
        if (_account == account && _token == _settings.Auth.Token)
        {
            _view.ShowPaperRun(run);
        }
    }
}
