/*
 * Loads market analysis for one symbol and timeframe from the API client and exposes it as
 * bindable rows, a summary, a status text and a staleness flag. The symbol comes from a calendar
 * selection, from a current-symbol source, or falls back to XAUUSD. Each symbol change cancels the
 * running request, clears the view and starts RefreshAsync if none is running. RefreshAsync
 * fetches the current analysis and then the history, drops results that no longer match the
 * selection, rejects responses whose symbols disagree, and runs itself again if the selection
 * moved during the fetch. A failure marks the data stale and starts one retry loop that refreshes
 * every two seconds until a request succeeds or the model is disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>
/// A display row for one history entry, paired with the point of the next older analysis of the
/// same timeframe, which is used only to choose the marker and color.
/// </summary>
public sealed record MarketCalendarItem(
    MarketAnalysisHistoryItemDto Source,
    double? PreviousPoint = null)
{
    /// <summary>
    /// Shows ▲ when the point rose against the previous one, ▼ when it fell and ● when it is equal,
    /// and nothing when there is no comparison.
    /// </summary>
    public string PointMarker => PointComparison is { } comparison
        ? comparison > 0 ? "▲" : comparison < 0 ? "▼" : "●"
        : "";

    /// <summary>
    /// A rising point is red and a falling one is green; an equal point or a missing comparison is
    /// grey.
    /// </summary>
    public string PointColor => PointComparison is { } comparison
        ? comparison > 0 ? "#F06470" : comparison < 0 ? "#32C997" : "#9099AA"
        : "#9099AA";

    /// <summary>
    /// A missing or non-finite point shows a dash; a finite one is rounded to two decimals in the
    /// invariant culture, so 2345.678 becomes "2345.68".
    /// </summary>
    public string PointText => Source.AnalysisPoint is { } point && double.IsFinite(point)
        ? point.ToString("0.00", CultureInfo.InvariantCulture)
        : "—";

    public string Summary => Source.Summary;
    public string DirectionText => Source.Direction switch { MarketDirection.Long => "BUY", MarketDirection.Short => "SELL", _ => "HOLD" };
    public string DirectionColor => Source.Direction switch { MarketDirection.Long => "#FF10B981", MarketDirection.Short => "#FFEF4444", _ => "#FFE5E7EB" };
    public string ConfidenceText => $"置信度 {Source.Confidence:0.00}%";
    /// <summary>
    /// The timestamp is treated as UTC whatever its Kind, then converted to local time.
    /// </summary>
    public string TimeText => Source.AnalysisAtUtc is { } time ? DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime().ToString("MM-dd HH:mm") : "—";

    /// <summary>
    /// Groups entries by timeframe, orders each group newest first and pairs each entry with the
    /// point of its older neighbour. Example: H1 at 10:00 with point 5 and H1 at 09:00 with point 4
    /// gives 10:00 a previous point of 4, so it shows ▲, while 09:00 has no neighbour and gets
    /// null. An entry gets null as well when its own time or its neighbour's time is null. The
    /// groups are then merged and ordered newest first.
    /// </summary>
    public static IReadOnlyList<MarketCalendarItem> BuildHistory(IEnumerable<MarketAnalysisHistoryItemDto> history)
    {
        return history
            .GroupBy(x => x.Timeframe)
            .SelectMany(group =>
            {
                // Null times sort last when ordering descending, so undated entries never get a
                // previous point.
                var ordered = group.OrderByDescending(x => x.AnalysisAtUtc).ToArray();
                return ordered.Select((item, index) => new MarketCalendarItem(
                    item,
                    item.AnalysisAtUtc is null ||
                    index + 1 >= ordered.Length ||
                    ordered[index + 1].AnalysisAtUtc is null
                        ? null
                        : ordered[index + 1].AnalysisPoint));
            })
            .OrderByDescending(x => x.Source.AnalysisAtUtc)
            .ToArray();
    }

    /// <summary>
    /// Null unless both points are finite; otherwise it holds the sign from CompareTo.
    /// </summary>
    private int? PointComparison => Source.AnalysisPoint is { } current && double.IsFinite(current) &&
                                    PreviousPoint is { } previous && double.IsFinite(previous)
        ? current.CompareTo(previous)
        : null;
}

public sealed class MarketAnalysisViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly MarketAnalysisApiClient _api;
    private bool _loading;
    private readonly CurrentMarketSymbol? _symbol;
    private readonly MarketCalendarSelection? _calendarSelection;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>>? _getSymbols;
    /// <summary>
    /// Linked token source of the running refresh, which symbol-change handlers cancel; it is reset
    /// to null when the refresh ends.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Set to 1 while a retry loop runs; Interlocked.Exchange on it keeps a second loop from
    /// starting.
    /// </summary>
    private int _retryLoopActive;
    /// <summary>
    /// Set when a refresh fails and cleared when one succeeds; the retry loop runs while it is set.
    /// </summary>
    private bool _lastRequestFailed;
    private bool _disposed;

    /// <summary>Cancelled on Dispose; stops a pending retry delay or refresh
    /// started by the retry loop.</summary>
    private readonly CancellationTokenSource          _retryStop = new();

    public MarketAnalysisViewModel(MarketAnalysisApiClient api)
    {
        _api = api;
    }
    /// <summary>
    /// Both selection events are subscribed here and unsubscribed in Dispose.
    /// </summary>
    public MarketAnalysisViewModel(MarketAnalysisApiClient api, MarketCalendarSelection selection)
    {
        _api = api;
        _calendarSelection = selection;
        _getSymbols = api.GetSymbolsAsync;
        selection.Changed += OnCalendarSymbolChanged;
        selection.PropertyChanged += OnCalendarSelectionPropertyChanged;
    }
    /// <summary>
    /// Chains to the single-argument constructor, so there is no calendar selection and
    /// RefreshSymbolsAsync does nothing.
    /// </summary>
    public MarketAnalysisViewModel(MarketAnalysisApiClient api, CurrentMarketSymbol symbol) : this(api)
    {
        _symbol = symbol;
        symbol.Changed += OnSymbolChanged;
    }
    private void OnSymbolChanged(string? symbol)
    {
        // A symbol change cancels an in-flight request, then starts a new
        // request when possible.
        _request?.Cancel();
        Items.Clear(); Summary = "";
        Status = symbol is null ? "未收到 EA 当前品种" : $"正在加载 {symbol}";
        IsStale = true;
        OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsStale));
        // While a load runs, no new one starts here; the running refresh sees the changed symbol
        // version when it ends and runs again.
        if (!_loading && !_disposed)
            _ = RefreshAsync();
    }

    public void Dispose()
    {
        _disposed = true;
        if (_symbol is not null) _symbol.Changed -= OnSymbolChanged;
        if (_calendarSelection is not null) _calendarSelection.Changed -= OnCalendarSymbolChanged;
        if (_calendarSelection is not null)
        {
            _calendarSelection.PropertyChanged -= OnCalendarSelectionPropertyChanged;
        }
        _request?.Cancel();
        _retryStop.Cancel(); _retryStop.Dispose();
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new(name));
    public IReadOnlyList<string> Timeframes => MarketTimeframes.All;

    public IReadOnlyList<string> Symbols => _calendarSelection?.Symbols ?? Array.Empty<string>();
    public string SelectedSymbol
    {
        // Without a calendar selection, the getter reports XAUUSD and the setter does nothing.
        get => _calendarSelection?.SelectedSymbol ?? "XAUUSD";
        set => _calendarSelection?.SetSelected(value);
    }

    private string _selected = "H1";
    public string SelectedTimeframe
    {
        set
        {
            // Values not in MarketTimeframes.All are ignored. If a refresh is running, the new
            // call returns at once, and the running one skips its results and runs again when it
            // sees the changed timeframe.
            if (_selected == value || !Timeframes.Contains(value)) return;
            _selected = value;
            OnPropertyChanged(); _ = RefreshAsync();
        }
        get => _selected;
    }
    private void OnCalendarSelectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "Symbols" or "SelectedSymbol")
        {
            OnPropertyChanged(e.PropertyName);
            // After the symbol list is replaced, SelectedSymbol is raised too so bindings read the
            // selection again.
            if (e.PropertyName == "Symbols") OnPropertyChanged(nameof(SelectedSymbol));
        }
    }

    public ObservableCollection<MarketCalendarItem> Items { get; } = new();
    public string Summary { get; private set; } = "";
    public string Status { get; private set; } = "等待加载…";
    public bool IsStale { get; private set; }

    /// <summary>
    /// Returns true when there is no selection to fill or the list loads. Returns false on caller
    /// cancellation, and on any other failure after clearing the view and marking it stale; this
    /// path starts no retry.
    /// </summary>
    public async Task<bool> RefreshSymbolsAsync(CancellationToken ct = default)
    {
        if (_calendarSelection is null || _getSymbols is null) return true;
        try
        {
            _calendarSelection.ReplaceSymbols(await _getSymbols(ct));
            OnPropertyChanged(nameof(Symbols)); OnPropertyChanged(nameof(SelectedSymbol));
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        catch
        {
            Items.Clear(); Summary = ""; Status = "暂无数据"; IsStale = true;
            OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsStale));
            return false;
        }
    }

    private void OnCalendarSymbolChanged(string symbol)
    {
        _request?.Cancel();
        Items.Clear(); Summary = ""; Status = $"正在加载 {symbol}"; IsStale = true;
        OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsStale));
        if (!_loading && !_disposed) _ = RefreshAsync();
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Only one refresh runs at a time; a call made during a load returns at once.
        if (_disposed || _loading) return;
        // Snapshot of the symbol and its version, checked later with IsCurrent to see whether a
        // newer symbol arrived.
        var identity = _symbol?.Capture();
        if (_symbol is not null && identity?.Symbol is null)
        {
            Status = "未收到 EA 当前品种";
            OnPropertyChanged(nameof(Status));
            return;
        }
        // Linked so that either the caller's token or a symbol change through _request stops the
        // fetch.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _request = request;
        _loading = true;
        // The timeframe and calendar symbol are captured to detect changes made while the fetches
        // are awaited.
        string timeframe = SelectedTimeframe;
        string? calendarSymbol = _calendarSelection?.SelectedSymbol;
        try
        {
            // The calendar selection wins, then the current symbol, then XAUUSD.
            string requestedSymbol =
                _calendarSelection?.SelectedSymbol ?? identity?.Symbol ?? "XAUUSD";
            var current = await _api.GetCurrentAsync(requestedSymbol, request.Token);
            var history = await _api.GetHistoryAsync(
                requestedSymbol, timeframe, 50, request.Token);
            request.Token.ThrowIfCancellationRequested();
            // A response for a symbol that is no longer current is dropped here.
            if (identity is not null &&
                !_symbol!.IsCurrent(identity.Value.Symbol, identity.Value.Version))
            {
                return;
            }
            // Compares the symbol the server says was requested, or the returned symbol, with the
            // captured symbol, ignoring case.
            if (identity is not null && current is not null &&
                !string.Equals(
                    current.RequestedSymbol ?? current.Symbol,
                    identity.Value.Symbol,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("服务器返回了其他品种的分析结果");
            }
            var actualSymbols = history
                .Select(x => x.Symbol)
                .Where(x => x is not null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Rejects history that mixes symbols or disagrees with the current result; for
            // example, "xauusd" history with an XAUUSD current result passes.
            if (actualSymbols.Length > 1 ||
                (current?.Symbol is { } actualSymbol &&
                 actualSymbols.Any(x => !string.Equals(x, actualSymbol, StringComparison.OrdinalIgnoreCase))))
            {
                throw new InvalidOperationException("服务器品种映射已变化，请刷新分析结果");
            }
            // The timeframe changed during the fetch, so the results are dropped and the finally
            // block loads the new one.
            if (timeframe != SelectedTimeframe) return;
            Items.Clear();
            foreach (var item in MarketCalendarItem.BuildHistory(history))
                Items.Add(item);
            // When the history is empty, one row is built from the current analysis for this
            // timeframe; it has no previous point, so no marker.
            if (Items.Count == 0 && current?.Timeframes?.TryGetValue(timeframe, out var result) is true)
                Items.Add(new MarketCalendarItem(new MarketAnalysisHistoryItemDto(
                    current.AnalysisAtUtc, timeframe, result.Direction,
                    result.Confidence, current.Summary, result.CurrentPoint, current.Symbol)));
            Summary = current?.Summary ?? "";
            Status = current is null ? "服务器暂无分析结果" : "";
            IsStale = false;
            _lastRequestFailed = false;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) { }
        catch (Exception)
        {
            // A failure for a symbol that has since been replaced is ignored. Otherwise the data
            // is marked stale and a retry is scheduled, and Status keeps its earlier text.
            if (identity is null ||
                _symbol!.IsCurrent(identity.Value.Symbol, identity.Value.Version))
            {
                IsStale = true;
                _lastRequestFailed = true;
                ScheduleRetry();
            }
        }
        finally
        {
            // Runs on every path, early returns included, so bindings always get the final values.
            _loading = false;
            OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(IsStale));
            _request = null;
            // Runs again when the timeframe, the calendar symbol or the current symbol version
            // changed during the request; this is how changes turned away while _loading was set
            // get applied. It is skipped when the caller cancelled.
            if (!_disposed && !ct.IsCancellationRequested &&
                (timeframe != SelectedTimeframe ||
                 !string.Equals(calendarSymbol, _calendarSelection?.SelectedSymbol) ||
                 identity is not null && !_symbol!.IsCurrent(identity.Value.Symbol, identity.Value.Version)))
                await RefreshAsync(ct);
        }
    }

    // ── Bounded, cancellable recovery ──────────────────────────────────────

    private void ScheduleRetry()
    {
        // Starts a loop only after a failure and only if no loop is running; the exchange sets the
        // flag atomically.
        if (_disposed || !_lastRequestFailed ||
            Interlocked.Exchange(ref _retryLoopActive, 1) != 0) return;
        _ = RetryLoopAsync();
    }

    private async Task RetryLoopAsync()
    {
        try
        {
            while (!_disposed && _lastRequestFailed)
            {
                // Cancelling _retryStop in Dispose ends this delay with an exception, which leaves
                // the loop.
                await Task.Delay(TimeSpan.FromSeconds(2), _retryStop.Token);
                if (!_disposed && _lastRequestFailed)
                    await RefreshAsync(_retryStop.Token);
            }
        }
        catch (OperationCanceledException) when (_retryStop.IsCancellationRequested) { }
        finally
        {
            // Clearing the flag lets a later ScheduleRetry start a new loop.
            Interlocked.Exchange(ref _retryLoopActive, 0);
            // A failure can complete between the while predicate and this
            // flag reset. Re-check so the stale symbol data is retried.
            if (!_disposed && _lastRequestFailed) ScheduleRetry();
        }
    }
}
