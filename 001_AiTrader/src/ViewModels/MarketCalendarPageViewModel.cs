/*
 * Loads analysis history for one market symbol across every timeframe, merges it into calendar
 * rows, and pages backward by passing the last row's time as a cursor. The symbol comes either
 * from a CurrentMarketSymbol, whose version lets a load drop results that arrive after the symbol
 * moved, or from a MarketCalendarSelection with a fetched symbol list. Symbol-change handlers
 * cancel the running request, clear loaded items and rows, and request a fresh load, while
 * LoadAsync's finally block reloads when the symbol changed mid-request. A failed load sets a flag
 * and starts a single background loop that retries every two seconds until a load succeeds or
 * Dispose runs.
 */
using AiTrader.Protocol;
using AiTrader.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AiTrader.ViewModels;

public sealed class MarketCalendarPageViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Page size asked of each timeframe, and also the cap on distinct analysis times kept per
    /// load.
    /// </summary>
    public const int PageSize = 50;
    /// <summary>
    /// Arguments are symbol, timeframe, limit, token and an optional exclusive upper time bound.
    /// </summary>
    private readonly Func<string, string, int, CancellationToken, DateTime?, Task<IReadOnlyList<MarketAnalysisHistoryItemDto>>> _getHistory;
    private readonly CurrentMarketSymbol? _symbol;
    /// <summary>
    /// Cancelled only by Dispose; it ends the retry loop's delay and the loads it starts.
    /// </summary>
    private readonly CancellationTokenSource _retryStop = new();
    private readonly MarketCalendarSelection? _calendarSelection;
    private readonly Func<CancellationToken, Task<IReadOnlyList<string>>>? _getSymbols;
    /// <summary>
    /// Source of the running load, kept so symbol changes and Dispose can cancel it; cleared in
    /// LoadAsync's finally.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Holds 0 or 1, swapped with Interlocked so at most one retry loop runs.
    /// </summary>
    private int _retryLoopActive;
    /// <summary>
    /// Every item loaded since the last reset; rows are rebuilt from this whole list on each page.
    /// </summary>
    private readonly List<MarketAnalysisHistoryItemDto> _loadedItems = new();
    private bool _lastRequestFailed;
    /// <summary>
    /// ORed across failures so a failed refresh is never retried as a mere load-more.
    /// </summary>
    private bool _retryReset;
    private bool _disposed;
    /// <summary>
    /// With no symbol source or selection, LoadAsync skips every identity and selection check.
    /// </summary>
    public MarketCalendarPageViewModel(MarketAnalysisApiClient api)
        : this((tf,limit,ct,before)=>api.GetHistoryAsync("XAUUSD",tf,limit,ct,before)) { }
    public MarketCalendarPageViewModel(MarketAnalysisApiClient api, MarketCalendarSelection selection)
        : this(api.GetHistoryAsync, selection, api.GetSymbolsAsync) { }
    public bool IsLoading { get; private set; }
    public bool HasMore { get; private set; } = true;
    public ObservableCollection<MarketCalendarRow> Rows { get; } = new();
    public string Status { get; private set; } = "";
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The symbol argument is ignored, and no change events are subscribed.
    /// </summary>
    public MarketCalendarPageViewModel(Func<string,int,CancellationToken,DateTime?,Task<IReadOnlyList<MarketAnalysisHistoryItemDto>>> getHistory)
    { _getHistory=(_,tf,limit,ct,before)=>getHistory(tf,limit,ct,before); }
    public MarketCalendarPageViewModel(MarketAnalysisApiClient api, CurrentMarketSymbol symbol)
        : this(api.GetHistoryAsync, symbol) { }
    public MarketCalendarPageViewModel(Func<string, string, int, CancellationToken, DateTime?, Task<IReadOnlyList<MarketAnalysisHistoryItemDto>>> getHistory, CurrentMarketSymbol symbol)
    {
        _getHistory = getHistory;
        _symbol = symbol;
        // Removed again in Dispose.
        symbol.Changed += OnSymbolChanged;
    }
    public MarketCalendarPageViewModel(Func<string, string, int, CancellationToken, DateTime?, Task<IReadOnlyList<MarketAnalysisHistoryItemDto>>> getHistory, MarketCalendarSelection selection, Func<CancellationToken, Task<IReadOnlyList<string>>> getSymbols)
    {
        _getHistory = getHistory;
        _calendarSelection = selection;
        _getSymbols = getSymbols;
        selection.Changed += OnCalendarSymbolChanged;
        selection.PropertyChanged += OnCalendarSelectionPropertyChanged;
    }
    /// <summary>
    /// If a load is running, no new one starts here; the cancelled load's finally sees the changed
    /// version and refreshes.
    /// </summary>
    private void OnSymbolChanged(string? symbol)
    {
        _request?.Cancel();
        _lastRequestFailed = false;
        _retryReset = false;
        _loadedItems.Clear();
        Rows.Clear();
        HasMore = true;
        Status = symbol == null ? "未收到 EA 当前品种" : "正在加载 " + symbol;
        PropertyChanged?.Invoke(this, new(nameof(Status)));
        PropertyChanged?.Invoke(this, new(nameof(HasMore)));
        if (!IsLoading && !_disposed) RefreshAsync();
    }
    /// <summary>
    /// The _disposed flag makes later loads, retries and change handlers return early.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        if (_symbol != null) _symbol.Changed -= OnSymbolChanged;
        if (_calendarSelection != null) _calendarSelection.Changed -= OnCalendarSymbolChanged;
        if (_calendarSelection != null)
            _calendarSelection.PropertyChanged -= OnCalendarSelectionPropertyChanged;
        _request?.Cancel();
        _retryStop.Cancel();
        _retryStop.Dispose();
    }
    public Task RefreshAsync(CancellationToken ct=default)=>LoadAsync(true,ct);
    public Task LoadMoreAsync(CancellationToken ct=default)=>LoadAsync(false,ct);
    public IReadOnlyList<string> Symbols => _calendarSelection?.Symbols ?? Array.Empty<string>();
    public string SelectedSymbol {
        get => _calendarSelection?.SelectedSymbol ?? "XAUUSD";
        // Without a selection the set is ignored; otherwise the selection's Changed event drives
        // the reload.
        set => _calendarSelection?.SetSelected(value);
    }
    /// <summary>
    /// A replaced Symbols list can change which symbol is selected, hence the extra SelectedSymbol
    /// notice.
    /// </summary>
    private void OnCalendarSelectionPropertyChanged(object? sender,PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MarketCalendarSelection.Symbols) or nameof(MarketCalendarSelection.SelectedSymbol))
        {
            PropertyChanged?.Invoke(this,e);
            if (e.PropertyName==nameof(MarketCalendarSelection.Symbols))
                PropertyChanged?.Invoke(this,new(nameof(SelectedSymbol)));
        }
    }
    /// <summary>
    /// Returns true without fetching when no selection or fetcher exists, false when the caller's
    /// token cancels, and on any other failure clears the history, shows an empty-data status and
    /// returns false.
    /// </summary>
    public async Task<bool> RefreshSymbolsAsync(CancellationToken ct)
    {
        if (_calendarSelection == null || _getSymbols == null) return true;
        try
        {
            _calendarSelection.ReplaceSymbols(await _getSymbols(ct));
            PropertyChanged?.Invoke(this,new(nameof(Symbols)));
            PropertyChanged?.Invoke(this,new(nameof(SelectedSymbol)));
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; } catch { Rows.Clear(); _loadedItems.Clear(); Status="暂无数据"; PropertyChanged?.Invoke(this,new(nameof(Status))); return false; }
    }
    /// <summary>
    /// Unlike the symbol-source handler it keeps the failure flags; its RefreshAsync returns at
    /// once while a load runs, and that load's finally reloads because the captured selection
    /// differs.
    /// </summary>
    private void OnCalendarSymbolChanged(string symbol)
    {
        _request?.Cancel();
        _loadedItems.Clear();
        Rows.Clear();
        HasMore = true;
        PropertyChanged?.Invoke(this, new(nameof(HasMore)));
        if (!_disposed) RefreshAsync();
    }
    private async Task LoadAsync(bool reset,CancellationToken ct)
    {
        // Load-more stops once HasMore is false; a refresh goes ahead unless disposed or busy.
        if (_disposed || IsLoading || (!reset && !HasMore)) return;
        // Symbol and version snapshot, compared after the await to detect a change mid-request.
        var identity = _symbol?.Capture();
        var calendarSymbol = _calendarSelection?.SelectedSymbol;
        if (_symbol != null && identity?.Symbol == null)
        {
            Status = "未收到 EA 当前品种";
            PropertyChanged?.Invoke(this, new(nameof(Status)));
            return;
        }
        // Either the caller's token or a symbol change cancels all timeframe requests together.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(ct); _request = request;
        IsLoading = true; PropertyChanged?.Invoke(this,new(nameof(IsLoading)));
        try
        {
            // Cursor is the last row's time, or null for the newest page.
            var before = reset||Rows.Count==0 ? (DateTime?)null : Rows[^1].Time;
            // One request per timeframe, all sent at once; the live selection wins over the
            // captured identity.
            var tasks = MarketTimeframes.All.Select(tf=>_getHistory(_calendarSelection?.SelectedSymbol ?? identity?.Symbol ?? "",tf,PageSize,request.Token,before)).ToArray();
            var pages=await Task.WhenAll(tasks); request.Token.ThrowIfCancellationRequested();
            // Results for a superseded symbol are dropped; the finally block then starts a
            // refresh.
            if (identity!=null && !_symbol!.IsCurrent(identity.Value.Symbol,identity.Value.Version)) return;
            // Items without an analysis time are skipped, and the strict comparison keeps an item
            // at the cursor time from showing twice.
            var analyzed = pages.SelectMany(x=>x).Where(x=>x.AnalysisAtUtc != null && (before==null || x.AnalysisAtUtc.Value < before)).ToArray();
            var symbols=analyzed.Select(x=>x.Symbol).Where(x=>x!=null).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Symbol names differing beyond case mean the mapping changed; the throw leads to a
            // scheduled retry.
            if (symbols.Length>1) throw new InvalidOperationException("分析期间服务器品种映射已变化，请刷新");
            // Rows are emptied before throwing, so the retried load-more has a null cursor and
            // starts from the newest items.
            if (!reset && symbols.Length==1 && _loadedItems.Any(x=>x.Symbol!=null && !string.Equals(x.Symbol,symbols[0],StringComparison.OrdinalIgnoreCase)))
            {
                _loadedItems.Clear(); Rows.Clear(); HasMore=true;
                throw new InvalidOperationException("服务器品种映射已变化，请刷新历史记录");
            }
            // If the timeframes together yield 120 distinct times, only the 50 newest are kept,
            // and the next page starts below the oldest shown row.
            var times=analyzed.Select(x=>x.AnalysisAtUtc!.Value).Distinct().OrderDescending().Take(PageSize).ToHashSet();
            // Every item at a kept time stays, whatever its timeframe.
            var items=analyzed.Where(x=>times.Contains(x.AnalysisAtUtc!.Value)).ToArray();
            if (reset)
            {
                _loadedItems.Clear();
                Rows.Clear();
            }
            _loadedItems.AddRange(items);
            var rows=MarketCalendarRow.Build(_loadedItems);
            // Earlier rows are left as they are, but the old last row may gain entries from this
            // page, so it is replaced.
            if (Rows.Count>0 && rows.Count>Rows.Count) Rows[^1]=rows[Rows.Count-1];
            for (int i=Rows.Count;i<rows.Count;i++) Rows.Add(rows[i]);
            // More remains if the cap dropped times or any timeframe filled a page; a page with no
            // times ends paging.
            HasMore=times.Count>0 && (analyzed.Select(x=>x.AnalysisAtUtc).Distinct().Count()>PageSize || pages.Any(x=>x.Count==PageSize));
            Status = Rows.Count==0 ? "暂无分析记录" : $"已加载 {Rows.Count} 条分析记录" + (HasMore ? "，向下滚动加载更多" : "，已全部加载");
            _lastRequestFailed = false;
            _retryReset = false;
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested) {}
        catch (Exception)
        {
            // Failures for a symbol no longer current are not retried; the finally reloads
            // instead.
            if (identity==null || _symbol!.IsCurrent(identity.Value.Symbol,identity.Value.Version))
            {
                _lastRequestFailed=true;
                ScheduleRetry(reset);
            }
        }
        finally
        {
            IsLoading=false; PropertyChanged?.Invoke(this,new(nameof(IsLoading)));
            PropertyChanged?.Invoke(this,new(nameof(HasMore))); PropertyChanged?.Invoke(this,new(nameof(Status)));
            _request=null;
            // Awaited, so the caller's task also covers the chained reload.
            if (!_disposed && !ct.IsCancellationRequested && identity!=null && !_symbol!.IsCurrent(identity.Value.Symbol,identity.Value.Version)) await RefreshAsync(ct);
            else if (!_disposed && !ct.IsCancellationRequested && _calendarSelection!=null && calendarSymbol!=_calendarSelection.SelectedSymbol) await RefreshAsync(ct);
        }
    }
    private void ScheduleRetry(bool reset)
    {
        if (_disposed || !_lastRequestFailed) return;
        // Recorded even when a loop already runs, so that loop picks it up.
        _retryReset |= reset;
        // Only the caller that swaps 0 to 1 starts the loop.
        if (Interlocked.Exchange(ref _retryLoopActive,1)!=0) return;
        _ = RetryLoopAsync();
    }
    private async Task RetryLoopAsync()
    {
        try
        {
            while (!_disposed && _lastRequestFailed)
            {
                // Waits first so a failing load is not repeated at once.
                await Task.Delay(TimeSpan.FromSeconds(2), _retryStop.Token);
                if (_disposed || !_lastRequestFailed) break;
                // Consumes the pending flag; a new failure sets it again through ScheduleRetry,
                // which returns early while this loop is active.
                var reset=_retryReset; _retryReset=false;
                await LoadAsync(reset,_retryStop.Token);
            }
        }
        catch (OperationCanceledException) when (_retryStop.IsCancellationRequested) { }
        finally
        {
            Interlocked.Exchange(ref _retryLoopActive,0);
            // Restarts the loop if a failure landed between the last check and releasing the flag.
            if (!_disposed && _lastRequestFailed) ScheduleRetry(_retryReset);
        }
    }
}
