using AiTrader.Services.Data;
using AiTrader.Services.Mcp;
using AiTrader.ViewModels.CalendarFollow;

namespace AiTrader.Services;

internal sealed partial class CalendarFollowLiveRunner
{
    /// <summary>
    /// One poll of a run: reconcile it with MT5, then act on a newer server analysis, and save and
    /// show the result.
    /// </summary>
    private async Task UpdateAsync(
        CalendarFollowAccountKey account, CalendarFollowRunViewModel row, CalendarFollowPaperRun run)
    {
        var updated = await ReconcileAsync(account, run);
        if (updated.Running && CanRun(account) && !_pauseRequested.Contains(row) &&
            await _api.GetFollowAnalysisAsync(run.Symbol, _lifetime) is { } analysis && CanRun(account))
        {
            if (_awaitingRecoveryBaseline.Contains(run.Symbol))
            {
                // A run restored as running first takes the current analysis as its baseline, so
                // an analysis published while the client was closed never opens a position late.
                var baseline = CalendarFollowSimulation.Baseline(updated, analysis);
                if (baseline.Running)
                {
                    updated = baseline;
                    _awaitingRecoveryBaseline.Remove(run.Symbol);
                }
            }
            else if (CalendarFollowExecution.ConsumeAnalysis(updated, analysis, out var next, out var direction))
            {
                updated = direction is { } buy ? await OpenAsync(account, next, buy) : next;
            }
        }
        await PublishAsync(account, updated);
    }

    /// <summary>
    /// Sends one calendar-follow market order. The order is saved before it is sent, so a crash or
    /// a lost receipt leaves an unconfirmed order that blocks new opens until MT5 history or
    /// positions reconcile it. An order MT5 surely did not take is dropped again.
    /// </summary>
    private async Task<CalendarFollowPaperRun> OpenAsync(
        CalendarFollowAccountKey account, CalendarFollowPaperRun run, bool buy)
    {
        var rules = run.Rules;
        var order = new CalendarFollowLiveOrder(
            CalendarFollowExecution.CreateOrderTag(), buy, DateTime.UtcNow,
            rules.TrailingEnabled ? rules.TrailingTriggerPoints : 0, 0m, 0m, 0m,
            TrailingPartialCloseEnabled: rules.TrailingEnabled && rules.TrailingPartialCloseEnabled);
        var pending = run with { Orders = [.. run.Orders, order] };
        await PublishAsync(account, pending);
        Mt5McpClient.CalendarOrderResult result;
        try
        {
            result = await RunOrderAsync(
                account, run.Mt5Symbol, buy, rules, order.Tag, true, () => CanRun(account));
        }
        catch (Mt5TradingEnvironmentUnavailableException)
        {
            return run with { Running = false, LiveMessage = "日历跟单脚本尚未加载。请稍后重新开始跟单。" };
        }
        catch (McpOperationRejectedException exception)
        {
            return run with { LiveMessage = exception.Message };
        }
        if (result.Rejected)
        {
            return run with { LiveMessage = result.Message };
        }
        return run with
        {
            Orders = [.. run.Orders, order with
            {
                PositionId = result.PositionId,
                Point = (decimal)result.Point,
                TickSize = (decimal)result.TickSize,
                MinimumStopDistance = (decimal)result.Point * result.StopsLevel
            }],
            LiveMessage = result.Retcode is 10008 or 10009 or 10010 ? null : result.Message
        };
    }
}
