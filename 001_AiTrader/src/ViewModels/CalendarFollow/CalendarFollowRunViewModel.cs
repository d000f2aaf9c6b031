/*
 * Holds one symbol's follow-trading state for display: open positions, closed positions newest
 * first, an event log newest first, and status text. Open positions come either from a paper-run
 * snapshot, which replaces the open list wholesale, or from SimulateAnalysis, which creates one
 * demo position per call while running. Start, Stop, ClearRound and ClosePositions change the
 * running flag and the lists. Every mutator except ClearRound ends with NotifyState, because the
 * profit, count and availability properties are computed on read and raise no change events of
 * their own.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using AiTrader.Services;

namespace AiTrader.ViewModels.CalendarFollow;

public sealed class CalendarFollowRunViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Replaced by Start, UpdateSettings and ShowPaperRun; Symbol, StrategyLabel, PositionLimit and
    /// the simulated prices all read it.
    /// </summary>
    private CalendarFollowSettings _settings;
    private readonly ObservableCollection<CalendarFollowDemoPosition> _positions = new();
    private readonly ObservableCollection<CalendarFollowDemoPosition> _closed = new();
    private readonly ObservableCollection<string> _events = new();
    /// <summary>
    /// Counts simulated openings only and is never reset, so its parity and the tickets it produces
    /// keep advancing across rounds.
    /// </summary>
    private int _analysisCount;

    public string Status { get; private set; } = "等待新分析";
    public string LastAnalysis { get; private set; } = "—";

    internal CalendarFollowRunViewModel(CalendarFollowSettings settings)
    {
        _settings = settings;
        Positions = new ReadOnlyObservableCollection<CalendarFollowDemoPosition>(_positions);
        ClosedPositions = new ReadOnlyObservableCollection<CalendarFollowDemoPosition>(_closed);
        Events = new ReadOnlyObservableCollection<string>(_events);
    }

    internal CalendarFollowPaperRun? PaperRun { get; private set; }
    internal CalendarFollowSettings Settings => _settings;
    public string Symbol => _settings.Symbol;
    public string StrategyLabel => _settings.Strategy?.Label ?? "—";
    public bool IsRunning { get; private set; }
    public int PositionCount => _positions.Count;
    public bool HasPositions => PositionCount > 0;
    public bool CanResume => !IsRunning;
    public bool CanStartNewRound => !IsRunning && !HasPositions;
    public string PositionLimit => $"{PositionCount} / {_settings.MaxPositions}";
    /// <summary>
    /// Once a paper-run snapshot has been shown, its RealizedNet is used and the closed list is
    /// ignored; otherwise realized profit is the sum of the closed positions' Profit.
    /// </summary>
    public decimal RealizedProfit => PaperRun?.RealizedNet ?? _closed.Sum(static position => position.Profit);
    public decimal FloatingProfit => _positions.Sum(static position => position.Profit);
    public decimal TotalProfit => RealizedProfit + FloatingProfit;

    /// <summary>
    /// Takes the first non-null of the snapshot's TotalLossPoints, the settings' TotalLossPoints
    /// and the snapshot's TotalLoss, falling back to 0, then negates it so the limit reads as a
    /// loss; e.g. 500 gives -500.
    /// </summary>
    public decimal TotalLossLimit => -(PaperRun?.Rules.TotalLossPoints
        ?? _settings.TotalLossPoints
        ?? PaperRun?.Rules.TotalLoss
        ?? 0m);

    public ReadOnlyObservableCollection<CalendarFollowDemoPosition> Positions { get; }
    public ReadOnlyObservableCollection<CalendarFollowDemoPosition> ClosedPositions { get; }
    public ReadOnlyObservableCollection<string> Events { get; }

    internal void Start(CalendarFollowSettings settings)
    {
        _settings = settings;
        IsRunning = true;
        Status = "等待新分析";
        _events.Insert(0, "已建立模拟分析基线，等待下一份分析。");
        NotifyState();
    }

    internal void UpdateSettings(CalendarFollowSettings settings)
    {
        _settings = settings;
        NotifyState();
    }

    internal void Stop()
    {
        IsRunning = false;
        if (PaperRun is not null)
        {
            // The record copy keeps the last snapshot's figures but marks it as not running.
            PaperRun = PaperRun with { Running = false };
        }
        Status = "已暂停开仓";
        _events.Insert(0, "已停止跟单，保留已有模拟持仓。");
        NotifyState();
    }

    internal void ShowPaperRun(CalendarFollowPaperRun snapshot, CalendarFollowSettings settings)
    {
        PaperRun = snapshot;
        _settings = settings;
        IsRunning = snapshot.Running;
        // A live message that starts with the fixed not-loaded text is replaced by a fixed paused
        // message. Any other message is shown as is, and with no message the status follows the
        // running flag.
        Status = snapshot.LiveMessage?.StartsWith("日历跟单脚本尚未加载。", StringComparison.Ordinal) == true
            ? "已暂停开仓，MT5 下单环境暂未就绪。"
            : snapshot.LiveMessage ?? (IsRunning ? "跟单中" : "已暂停开仓");
        // The open list is rebuilt from the snapshot each time, so positions absent from a newer
        // snapshot drop out of the view.
        _positions.Clear();
        foreach (var position in snapshot.OpenPositions)
        {
            _positions.Add(new CalendarFollowDemoPosition(position.Ticket, Symbol, position.Buy ? "买入" : "卖出", position.Volume,
                position.OpenPrice, position.Stop, position.Target, position.NetProfit));
        }
        NotifyState();
    }

    /// <summary>
    /// Raises no notifications itself; Restart calls Start right after, and Start does.
    /// </summary>
    internal void ClearRound()
    {
        _closed.Clear();
        _events.Clear();
        LastAnalysis = "—";
    }

    internal void ClosePositions()
    {
        foreach (var position in _positions)
        {
            // Each copy is stamped with local time and inserted at the front, so the closed list
            // stays newest first.
            _closed.Insert(0, position with { ClosedAt = DateTime.Now.ToString("HH:mm:ss") });
        }
        _positions.Clear();
        Status = "已停止并平仓";
        _events.Insert(0, "已平掉该品种的模拟仓位。");
        NotifyState();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SimulateAnalysis()
    {
        if (!IsRunning)
        {
            return;
        }
        // Stamped before the limit check, so skipped analyses are logged with their time too.
        LastAnalysis = DateTime.Now.ToString("HH:mm:ss");

        if (PositionCount >= _settings.MaxPositions)
        {
            _events.Insert(0, $"{LastAnalysis} 已达持仓上限，跳过开仓。");
            NotifyState();
            return;
        }

        // The count is incremented before the parity test. For XAUUSD the first call (count 1)
        // buys and the second sells; for other symbols the first call sells.
        var isBuy = ++_analysisCount % 2 == (Symbol == "XAUUSD" ? 1 : 0);
        var basePrice = Symbol == "XAUUSD" ? 2668.42m : 31.42m;
        var direction = isBuy ? "买入" : "卖出";
        var profit = Symbol == "XAUUSD" ? (isBuy ? -14.16m : 1.68m) : 3.20m;
        var step = Symbol == "XAUUSD" ? 0.01m : 0.001m;
        // Points become prices through step. E.g. an XAUUSD buy with 500 take-profit points and
        // 300 single-loss points gives a target of 2668.42 + 5.00 = 2673.42 and a stop of 2668.42
        // − 3.00 = 2665.42. A null loss setting puts the stop at the open price, and 0 take-profit
        // points leave the target at 0.
        var takeProfit = _settings.TakeProfitPoints * step;
        var stopLoss = (_settings.SingleLossPoints ?? 0) * step;
        var stop = isBuy ? basePrice - stopLoss : basePrice + stopLoss;
        var target = takeProfit == 0m ? 0m : isBuy ? basePrice + takeProfit : basePrice - takeProfit;
        var ticket = (Symbol == "XAUUSD" ? 58321640L : 58421640L) + _analysisCount;
        _positions.Add(new CalendarFollowDemoPosition(ticket, Symbol, direction, _settings.Volume, basePrice, stop, target, profit));

        Status = "跟单中";
        _events.Insert(0, $"{LastAnalysis} 模拟分析达标，已创建{direction}仓位。");
        NotifyState();
    }

    /// <summary>
    /// Raises change events for all the computed properties at once, because none of them track
    /// their own sources.
    /// </summary>
    private void NotifyState()
    {
        foreach (string name in new[] { nameof(Status), nameof(StrategyLabel), nameof(LastAnalysis), nameof(IsRunning),
            nameof(PositionCount), nameof(HasPositions), nameof(CanResume), nameof(CanStartNewRound),
            nameof(PositionLimit), nameof(RealizedProfit), nameof(FloatingProfit), nameof(TotalProfit), nameof(TotalLossLimit) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/// <summary>
/// ClosedAt stays null while a position is open; ClosePositions sets it only on the copy it moves
/// to the closed list. Direction holds display text.
/// </summary>
public sealed record CalendarFollowDemoPosition(long Ticket, string Symbol, string Direction, decimal Volume, decimal OpenPrice,
    decimal StopPrice, decimal TakeProfitPrice, decimal Profit, string? ClosedAt = null);
