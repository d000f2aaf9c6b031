/*
 * Pages through one MT5 account's closed orders using an injected query delegate, filtered by
 * order source and a local date range, and offers commands to query, page, export and sync from
 * the server. Changing the source, the account or a non-custom range preset leads to GoToPage(1).
 * GoToPage turns the local dates into UTC bounds through TryResolveRange, calls the delegate,
 * clamps the page and refills Rows. Editing FromDate or ToDate only re-matches the preset and does
 * not query, so the Query command is needed to apply the new dates. Export fetches every matching
 * row in one call and passes the rows to ExportRequested subscribers. Sync awaits the server
 * delegate and then reloads the current page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Protocol;

namespace AiTrader.ViewModels;

/// <summary>当前 <b>MT5 账号</b>（与 <c>ChatHistory.Mt5Account</c>、本地配置一致）已落库的全部<b>已平仓</b>完整订单；含用户手动在 MT5 下单等，不限于 md 分析。</summary>
public class HistoryOrdersViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Used both as the page size passed to the query and as the divisor for TotalPages, so the two
    /// always agree.
    /// </summary>
    public const int PageSize = 20;

    /// <summary>说明与菜单文案一致，避免被误解为仅显示「今日」数据。</summary>
    public string ScopeNote { get; }

    /// <summary>
    /// Binds the query to repo.QueryRealtimeClosedOrders with a fixed scope note. Derived classes
    /// use the protected constructor to supply a different query and note.
    /// </summary>
    public HistoryOrdersViewModel(AnalysisLogRepository repo, long mt5Account, Func<Task>? syncFromServer = null,
        IReadOnlyList<long>? mt5Accounts = null, bool showMt5AccountSelector = true)
        : this(repo, mt5Account, syncFromServer, "显示所选 MT5 账号已落库的全部完整已平仓交易，含手动及其他程序下单。",
            mt5Accounts, showMt5AccountSelector, repo.QueryRealtimeClosedOrders)
    {
    }

    /// <summary>
    /// The query takes the account, UTC start, UTC end, a 1-based page, the page size and the
    /// source, and returns that page's rows plus the total match count. Each bound is null when its
    /// date is unset.
    /// </summary>
    protected HistoryOrdersViewModel(AnalysisLogRepository repo, long mt5Account,
        Func<Task>? syncFromServer, string scopeNote, IReadOnlyList<long>? mt5Accounts, bool showMt5AccountSelector,
        Func<long, DateTime?, DateTime?, int, int, OrderSource, (IReadOnlyList<ClosedOrderRow> Rows, int Total)> queryRows)
    {
        _mt5Account = mt5Account;
        _syncFromServer = syncFromServer;
        _queryRows = queryRows;
        ScopeNote = scopeNote;
        ShowMt5AccountSelector = showMt5AccountSelector;
        // Builds the account list from the positive extra accounts plus the current account, or 0
        // if that is not positive, then removes duplicates and sorts. For example, extras [5,3,5]
        // with current -1 give [0,3,5], and 0 is labelled as not connected.
        var accounts = (mt5Accounts ?? Array.Empty<long>()).Where(a => a > 0)
            .Append(mt5Account > 0 ? mt5Account : 0)
            .Distinct()
            .OrderBy(a => a)
            .ToList();
        Mt5AccountOptions = accounts
            .Select(a => new HistoryMt5AccountOption(a, a > 0 ? a.ToString() : "未连接"))
            .ToList();

        QueryCommand = new RelayCommand(_ => Query());
        // Export is enabled only when the last query found rows. Sync is enabled only when a sync
        // delegate exists and no sync is running.
        ExportCommand = new RelayCommand(_ => Export(), _ => _totalCount > 0);
        SyncCommand = new RelayCommand(_ => Sync(), _ => _syncFromServer != null && !_isSyncing);
        PrevPageCommand = new RelayCommand(_ => GoToPage(_pageIndex - 1), _ => _pageIndex > 1);
        NextPageCommand = new RelayCommand(_ => GoToPage(_pageIndex + 1), _ => _pageIndex < TotalPages);
        // Loads the first page at once. Both dates start null, so the initial query has no date
        // bounds.
        GoToPage(1);
    }

    /// <summary>
    /// This is not readonly because the SelectedMt5Account setter replaces it.
    /// </summary>
    private long _mt5Account;
    private readonly Func<Task>? _syncFromServer;
    private readonly Func<long, DateTime?, DateTime?, int, int, OrderSource, (IReadOnlyList<ClosedOrderRow> Rows, int Total)> _queryRows;

    public ObservableCollection<HistoryOrderRow> Rows { get; } = new();

    /// <summary>订单来源筛选：一级我的交易 / 跟单交易 / 其他交易 / 全部。变更即查询第 1 页。</summary>
    public IReadOnlyList<HistorySourceOption> SourceOptions { get; } = Enum.GetValues<OrderSource>()
        .Select(s => new HistorySourceOption(s, OrderSourceClassifier.Describe(s))).ToList();

    public IReadOnlyList<HistoryRangeOption> RangeOptions { get; } = new[]
    {
        HistoryRangePreset.All, HistoryRangePreset.Today, HistoryRangePreset.LastWeek,
        HistoryRangePreset.LastMonth, HistoryRangePreset.Custom
    }.Select(p => new HistoryRangeOption(p, HistoryDateRange.Describe(p))).ToList();

    public bool ShowMt5AccountSelector { get; }
    public IReadOnlyList<HistoryMt5AccountOption> Mt5AccountOptions { get; }

    private OrderSource _selectedSource = OrderSource.All;
    public OrderSource SelectedSource
    {
        get => _selectedSource;
        // Set returns true only on a real change, so choosing the same source again does not run
        // another query.
        set { if (Set(ref _selectedSource, value)) GoToPage(1); }
    }

    public long SelectedMt5Account
    {
        get => _mt5Account;
        set
        {
            if (_mt5Account == value) return;
            _mt5Account = value;
            OnPropertyChanged(nameof(SelectedMt5Account));
            GoToPage(1);
        }
    }

    private HistoryRangePreset _selectedRange = HistoryRangePreset.All;
    public HistoryRangePreset SelectedRange
    {
        get => _selectedRange;
        set
        {
            if (_selectedRange == value) return;
            _selectedRange = value;
            OnPropertyChanged(nameof(SelectedRange));
            // Custom keeps the current dates and does not query. The user picks dates and then
            // runs Query.
            if (value == HistoryRangePreset.Custom) return;
            var (from, to) = HistoryDateRange.Resolve(value, DateTime.Now);
            // This flag stops SyncRangeFromDates while both dates are assigned. Otherwise the
            // intermediate state (new FromDate, old ToDate) could match a different preset and
            // overwrite the one just chosen.
            _syncingRange = true;
            FromDate = from;
            ToDate = to;
            _syncingRange = false;
            GoToPage(1);
        }
    }

    private bool _syncingRange;

    private DateTime? _fromDate;
    public DateTime? FromDate
    {
        get => _fromDate;
        set
        {
            if (Set(ref _fromDate, value))
                SyncRangeFromDates();
        }
    }

    private DateTime? _toDate;
    public DateTime? ToDate
    {
        get => _toDate;
        set
        {
            if (Set(ref _toDate, value))
                SyncRangeFromDates();
        }
    }

    /// <summary>日期变更时同步预设（不重新查询）。</summary>
    private void SyncRangeFromDates()
    {
        if (_syncingRange) return;
        // The backing field is written directly instead of through SelectedRange, so matching a
        // preset neither resets the dates nor starts a query.
        var matched = HistoryDateRange.Match(_fromDate, _toDate, DateTime.Now);
        if (matched == _selectedRange) return;
        _selectedRange = matched;
        OnPropertyChanged(nameof(SelectedRange));
    }

    private string _errorText = "";
    public string ErrorText
    {
        get => _errorText;
        // HasError is derived from the text, so it is notified alongside it.
        private set { Set(ref _errorText, value); OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorText);

    private int _pageIndex = 1;
    public int PageIndex
    {
        get => _pageIndex;
        private set => Set(ref _pageIndex, value);
    }

    private int _totalCount;
    public int TotalCount
    {
        get => _totalCount;
        private set => Set(ref _totalCount, value);
    }

    public bool IsEmpty => _totalCount == 0;
    /// <summary>
    /// This is never below 1: 41 rows give ceil(2.05) = 3 pages, and 0 rows give page 1 of 1.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(_totalCount / (double)PageSize));
    public string PageInfoText => $"第 {_pageIndex} / {TotalPages} 页（共 {_totalCount} 条）";

    public RelayCommand QueryCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand SyncCommand { get; }
    public RelayCommand PrevPageCommand { get; }
    public RelayCommand NextPageCommand { get; }

    public event Action<IReadOnlyList<HistoryOrderRow>, DateTime?, DateTime?, long>? ExportRequested;

    private void Query()
    {
        // An invalid range sets ErrorText and leaves the current rows and page unchanged.
        if (!TryResolveRange(out _, out _)) return;
        GoToPage(1);
    }

    private bool _isSyncing;
    public bool IsSyncing
    {
        get => _isSyncing;
        private set { Set(ref _isSyncing, value); OnPropertyChanged(nameof(SyncButtonText)); }
    }

    public string SyncButtonText => _isSyncing ? "同步中…" : "从服务器同步";

    /// <summary>
    /// This is async void because it runs as a command handler. Any failure from the delegate is
    /// caught and shown as ErrorText, and the finally block always clears IsSyncing.
    /// </summary>
    private async void Sync()
    {
        if (_syncFromServer == null || _isSyncing) return;
        IsSyncing = true;
        ErrorText = "";
        try
        {
            await _syncFromServer();
            // Reloads the same page so synced rows appear. GoToPage pulls the page back if the
            // total has shrunk.
            GoToPage(_pageIndex);
        }
        catch (Exception ex)
        {
            ErrorText = "同步失败：" + ex.Message;
        }
        finally
        {
            IsSyncing = false;
        }
    }

    private void GoToPage(int page)
    {
        if (!TryResolveRange(out var fromUtc, out var toUtc)) return;
        // Pages below 1 are queried as page 1.
        var (rows, total) = _queryRows(_mt5Account, fromUtc, toUtc, Math.Max(1, page), PageSize, _selectedSource);
        var pages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
        // A page past the end is replaced by the last page and queried again. For example, total
        // 25 with page 4 gives 2 pages, so page 2 is fetched. With total 0 no second query is
        // made.
        if (page > pages && total > 0)
        {
            page = pages;
            (rows, total) = _queryRows(_mt5Account, fromUtc, toUtc, page, PageSize, _selectedSource);
        }

        TotalCount = total;
        // Clamping also turns a requested page of 0 or less into 1 for display.
        PageIndex = Math.Clamp(page, 1, pages);
        Rows.Clear();
        foreach (var r in rows)
            Rows.Add(ToDisplayRow(r));
        // These computed properties have no setters, so they are notified by hand after every
        // reload.
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageInfoText));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Broker wall-clock times are shown exactly as stored, marked Unspecified so no time-zone
    /// shift applies. All other times are converted from UTC to local.
    /// </summary>
    private static HistoryOrderRow ToDisplayRow(ClosedOrderRow r) => new()
    {
        ClosedAt = r.IsBrokerWallClock
            ? DateTime.SpecifyKind(r.ClosedAtUtc, DateTimeKind.Unspecified)
            : r.ClosedAtUtc.ToLocalTime(),
        Status = r.Status,
        Mt5Account = r.Mt5Account,
        Ticket = r.Ticket,
        OpenedAt = r.IsBrokerWallClock
            ? r.OpenedAtUtc is { } o ? DateTime.SpecifyKind(o, DateTimeKind.Unspecified) : null
            : r.OpenedAtUtc?.ToLocalTime(),
        Symbol = r.Symbol,
        Side = r.Side,
        Volume = r.Volume,
        OpenPrice = r.OpenPrice,
        ClosePrice = r.ClosePrice,
        RealizedProfit = r.RealizedProfit,
        Fees = r.Fees,
        Swap = r.Swap,
        Comment = r.Comment,
        TradeGuid = r.TradeGuid,
        AnalysisGuid = r.AnalysisGuid,
        CopyLeaderCode = r.CopyLeaderCode
    };

    /// <summary>解析界面日期为 UTC 区间；自定义模式下起始不能晚于结束。</summary>
    private bool TryResolveRange(out DateTime? fromUtc, out DateTime? toUtc)
    {
        fromUtc = null;
        toUtc = null;
        // Only the date parts are compared, so the same day with different times is accepted.
        if (_fromDate.HasValue && _toDate.HasValue && _fromDate.Value.Date > _toDate.Value.Date)
        {
            ErrorText = "起始日期不能晚于结束日期";
            return false;
        }

        if (_fromDate.HasValue)
            fromUtc = DateTime.SpecifyKind(_fromDate.Value.Date, DateTimeKind.Local).ToUniversalTime();
        if (_toDate.HasValue)
            toUtc = DateTime.SpecifyKind(_toDate.Value.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime();

        // A valid range clears any earlier error, including a sync failure message.
        ErrorText = "";
        return true;
    }

    private void Export()
    {
        if (!TryResolveRange(out var fromUtc, out var toUtc)) return;
        // Asks for page 1 with int.MaxValue as the size, so all matches are returned whatever page
        // is on screen.
        var (all, _) = _queryRows(_mt5Account, fromUtc, toUtc, 1, int.MaxValue, _selectedSource);
        var list = all.Select(ToDisplayRow).ToList();
        // Subscribers receive the local dates as chosen, not the UTC bounds used for the query.
        ExportRequested?.Invoke(list, _fromDate, _toDate, _mt5Account);
    }

    // INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// Compares with Equals, assigns and notifies only on change. The returned flag lets setters
    /// skip side effects such as re-querying.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? n = null)
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(n);
        return true;
    }
}
