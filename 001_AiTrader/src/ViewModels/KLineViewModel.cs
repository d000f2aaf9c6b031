/*
 * Drives a candlestick chart screen. It takes bar and quote updates from a BarPoller and keeps the
 * visible window (ViewStart/ViewCount) either following the newest bar or re-anchored to where the
 * user scrolled. It also stores line-overlay toggles per timeframe and loads, saves and deletes
 * trend-line indicators for the current account under a source-and-symbol scope. The one-click
 * layout command refreshes data, asks for risk confirmation once, and checks billing. It then
 * renders the selected timeframes to images and sends them with a prompt to the layout service,
 * logging the outcome. An order is offered, written and recorded only while the MT5 identity
 * captured at the start still matches. Fields such as _bars, _viewStart, _viewCount, _symbol and
 * _forceFollowOnce are shared by the update handler, rendering and commands, so the order in which
 * OnBarsUpdated reads and writes them matters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;
using AiTrader.Views;
using AiTrader.Views.Controls;

namespace AiTrader.ViewModels;

/// <summary>
/// Bindable state for the chart view; most setters return early on an unchanged value so bindings
/// see no redundant PropertyChanged, while Bars always notifies.
/// </summary>
public sealed class KLineViewModel : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Window width used after a timeframe switch and for every non-current timeframe rendered into
    /// a snapshot.
    /// </summary>
    private const int DefaultViewCount = 75;

    private readonly BarPoller _poller;
    private readonly Mt5Bridge? _bridge;
    private readonly Action<string> _errorLogger;
    private readonly KLineLayoutService _layout;
    private readonly BillingService _billing;
    private readonly PendingFlagWriter _pendingWriter;
    private readonly AppSettings _settings;
    private readonly AnalysisLogRepository _logRepo;
    private readonly SyncApiClient _syncApi;
    private readonly Func<System.Threading.Tasks.Task> _triggerUpload;
    private readonly PendingOrderRecorder _pendingRecorder;

    /// <summary>
    /// Overlay flags for one timeframe; the BeforeLock fields hold the user's trend-line choices
    /// while patterns force both trend lines on, and are null whenever no such lock is active.
    /// </summary>
    private sealed class LineToggles
    {
        public bool Resistance;
        public bool Support;
        public bool TrendResistance;
        public bool TrendSupport;
        public bool Patterns;
        public bool Reversals;
        public bool? TrendResistanceBeforeLock;
        public bool? TrendSupportBeforeLock;
    }

    /// <summary>
    /// Keyed case-insensitively by timeframe; entries are created lazily by Current, so a timeframe
    /// whose toggles were never read has no entry here.
    /// </summary>
    private readonly Dictionary<string, LineToggles> _togglesByTf = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once the risk dialog is accepted, so the dialog appears only on the first layout run of
    /// this instance.
    /// </summary>
    private bool _riskConfirmed;

    /// <summary>
    /// The position of each period in this array is the sort key used by SelectedLayoutTimeframes.
    /// </summary>
    private static readonly string[] AllTimeframes = TimeframePresets.SupportedPeriods.ToArray();
 
    /// <summary>
    /// One option per supported period; the constructor and SelectTimeframe leave only the active
    /// timeframe selected.
    /// </summary>
    private readonly List<LayoutTimeframeOption> _layoutTimeframes = AllTimeframes
        .Select(tf => new LayoutTimeframeOption(tf))
        .ToList();
         /// <summary>
         /// Index of the first visible bar in _bars; together with _viewCount it describes the
         /// user's viewport that OnBarsUpdated either follows or re-anchors.
         /// </summary>
         private int _viewStart;
    private int _viewCount = DefaultViewCount;
    private IReadOnlyList<Bar> _bars = Array.Empty<Bar>();
    private int _digits = 2;
    private string _symbol = "";
    private double? _currentPrice;
    private bool _isLayoutRunning;
    private string _layoutStatus = "";
    /// <summary>
    /// When true, new bars no longer pull the viewport to the latest bar unless _forceFollowOnce is
    /// set.
    /// </summary>
    private bool _scrollPaused;
    /// <summary>
    /// Makes the next matching bar update jump to the latest bars regardless of pause or scroll
    /// position, then is cleared.
    /// </summary>
    private bool _forceFollowOnce;
    private readonly ChartIndicatorRepository? _indicatorRepo;
    private string _accountKey = "";
    /// <summary>
    /// Key built by BuildIndicatorScope from the last update; an empty scope means indicators are
    /// neither loaded nor saved.
    /// </summary>
    private string _indicatorScope = "";
    public ObservableCollection<ChartIndicatorItem> Indicators { get; } = new();
    private string _indicatorStatus = "";
    private DateTime? _capturedAtUtc;
    private string _historySyncStatus = "";
    /// <summary>
    /// Upper bound on bars read from the repository for a timeframe other than the one currently
    /// loaded.
    /// </summary>
    private const int SnapshotReadBackBars = 3000;

    /// <summary>
    /// Only the poller and error logger are required; the one-click layout stays disabled unless
    /// layout, billing, pending writer and settings are supplied, and saving indicators needs the
    /// indicator repository.
    /// </summary>
    public KLineViewModel(BarPoller poller, Action<string> errorLogger, KLineLayoutService? layout = null,
        BillingService? billing = null, PendingFlagWriter? pendingWriter = null,
        AppSettings? settings = null, AnalysisLogRepository? logRepo = null,
        SyncApiClient? syncApi = null, Func<System.Threading.Tasks.Task>? triggerUpload = null,
        PendingOrderRecorder? pendingRecorder = null, ChartIndicatorRepository? indicatorRepo = null,
        string accountKey = "", Mt5Bridge? bridge = null)
    {
        _bridge = bridge;
        _indicatorRepo = indicatorRepo;
        _accountKey = accountKey ?? "";
        _poller = poller;
        _errorLogger = errorLogger;
        _layout = layout;
        _billing = billing;
        _pendingWriter = pendingWriter;
        _settings = settings;
        _logRepo = logRepo;
        _syncApi = syncApi;
        _triggerUpload = triggerUpload;
        _pendingRecorder = pendingRecorder;
        // Bar updates drive Bars and the viewport, quotes drive CurrentPrice, and poller errors go
        // straight to the same logger.
        _poller.Updated += OnBarsUpdated;
        _poller.QuoteUpdated += OnQuoteUpdated;
        _poller.Error += errorLogger;
        // CanExecute mirrors CanRunLayout; RunLayoutAsync checks it again because the command runs
        // asynchronously and can be invoked twice before the flag changes.
        OneClickLayoutCommand = new RelayCommand(async _ => await RunLayoutAsync(), _ => CanRunLayout);
        ToggleScrollCommand = new RelayCommand(_ => IsScrollPaused = !IsScrollPaused);
        // 选中当前图表周期
        foreach (var o in _layoutTimeframes)
            o.IsSelected = string.Equals(o.Timeframe, _poller.Timeframe, StringComparison.OrdinalIgnoreCase);
        SaveIndicatorCommand = new RelayCommand(_ => SaveIndicator(), _ => CanSaveIndicator);
        DeleteIndicatorCommand = new RelayCommand(p => DeleteIndicator(p as ChartIndicatorItem));
    }

    public System.Windows.Input.ICommand OneClickLayoutCommand { get; }

    public double? CurrentPrice
    {
        get => _currentPrice;
        private set { if (_currentPrice == value) return; _currentPrice = value; OnPropertyChanged(); }
    }

    public string SourceId => _poller.SourceId;
    public string AnalysisSymbol => _symbol;

    /// <summary>本轮使用的市场行情说明；空值表示无特别说明。</summary>
    public Func<string, AnalysisIdentity?, CancellationToken, Task<string?>>? ReadMarketNoticeAsync { private get; set; }

    /// <summary>
    /// Resolves to null when no reader has been assigned, so callers can always await the result.
    /// </summary>
    public Task<string?> GetMarketNoticeAsync(string symbol, AnalysisIdentity? identity,
        CancellationToken ct = default) =>
        ReadMarketNoticeAsync?.Invoke(symbol, identity, ct) ?? Task.FromResult<string?>(null);
    public AnalysisIdentity? TradingIdentity
    {
        get
        {
            // Yields an identity only for the "mcp-local" source with a connected MCP client that
            // has a snapshot and connection id, whose snapshot symbol matches the chart symbol
            // exactly, and whose identity equals the poller's; any mismatch returns null, which
            // the layout run treats as analysis-only.
            if (SourceId != "mcp-local" || _bridge?.Mcp is not { IsConnected: true } mcp ||
                mcp.Snapshot is not { } snapshot || mcp.ConnectionId is not { } connectionId ||
                !string.Equals(snapshot.Symbol, _symbol, StringComparison.Ordinal) ||
                _poller.TradingIdentity != new AnalysisIdentity(snapshot.Account.Login, snapshot.Symbol, connectionId))
            {
                return null;
            }
            return new AnalysisIdentity(snapshot.Account.Login, snapshot.Symbol, connectionId);
        }
    }

    private void OnQuoteUpdated(MarketQuoteDto? quote)
    {
        // The quote is reduced to a mid price; the setter ignores an unchanged value.
        CurrentPrice = MarketQuoteMath.MidPrice(quote);
    }

    // ---- 一键布局 ----
    private bool CanRunLayout =>
        _layout != null && _billing != null && _pendingWriter != null && _settings != null
        && !_isLayoutRunning && _bars.Count > 0 && SelectedLayoutTimeframes.Count > 0;

    public bool IsLayoutRunning
    {
        get => _isLayoutRunning;
        private set { if (_isLayoutRunning == value) return; _isLayoutRunning = value; OnPropertyChanged(); }
    }

    public string LayoutStatus
    {
        get => _layoutStatus;
        private set { if (_layoutStatus == value) return; _layoutStatus = value; OnPropertyChanged(); }
    }

    public IReadOnlyList<LayoutTimeframeOption> LayoutTimeframes => _layoutTimeframes;

    /// <summary>
    /// M1 is offered only for the local MCP source; OnBarsUpdated re-raises this because the source
    /// can change between updates.
    /// </summary>
    public System.Windows.Visibility M1Visibility =>
        _poller.SourceId == "mcp-local"
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public IReadOnlyList<string> SelectedLayoutTimeframes
    {
        get
        {
            // 当前查看周期固定排第一张，其余按周期列表倒序排列
            var cur = _poller.Timeframe ?? "";
            // Maps each supported period to its position so options can be ordered by it.
            var order = AllTimeframes.Select((tf, i) => (tf, i))
                .ToDictionary(x => x.tf, x => x.i, StringComparer.OrdinalIgnoreCase);
            // Only selected and available options are returned: the viewed timeframe first, then
            // the rest by descending position, with unknown periods (-1) last; e.g. with periods
            // A, B, C in that order, B current and all selected, the result is B, C, A.
            IEnumerable<string> ordered = _layoutTimeframes
                .Where(o => o.IsSelected && o.IsAvailable)
                .OrderByDescending(o => string.Equals(o.Timeframe, cur, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(o => order.TryGetValue(o.Timeframe, out var i) ? i : -1)
                .Select(o => o.Timeframe);
            return ordered.ToList();
        }
    }

    public void RefreshLayoutTimeframeAvailability() => RefreshTimeframeAvailability(_layoutTimeframes);

    /// <summary>
    /// Marks each option available or not with a hint; the current timeframe counts as available
    /// when bars are loaded, and the others are probed by reading a single bar.
    /// </summary>
    public void RefreshTimeframeAvailability(IReadOnlyList<LayoutTimeframeOption> options)
    {
        var repository = _poller.Repository;
        var symbol = _poller.Symbol;
        if (string.IsNullOrWhiteSpace(symbol))
        {
            // With no symbol on the poller, the repository's default batch supplies one, and a
            // read failure leaves it empty.
            try { symbol = repository.ReadBatch()?.Symbol ?? ""; }
            catch { symbol = ""; }
        }
        var current = _poller.Timeframe ?? "";
        // A missing batch for the symbol yields null here, so M1 counts as unavailable.
        bool hasM1 = repository.ReadBatch(symbol)?.SourceId == "mcp-local";
        foreach (var option in options)
        {
            // M1 is also deselected so it cannot stay in SelectedLayoutTimeframes; other
            // unavailable options keep IsSelected but are filtered out by IsAvailable.
            if (option.Timeframe == "M1" && !hasM1)
            {
                option.IsSelected = false;
                option.IsAvailable = false;
                option.UnavailableHint = "服务器不提供 M1 数据";
                continue;
            }
            bool available;
            if (string.Equals(option.Timeframe, current, StringComparison.OrdinalIgnoreCase))
                available = _bars.Count > 0;
            else
            {
                // Any read error is treated as no data for that timeframe.
                try { available = repository.GetBars(symbol, option.Timeframe, 1).Count > 0; }
                catch { available = false; }
            }
            option.IsAvailable = available;
            option.UnavailableHint = available
                ? null
                : string.Equals(option.Timeframe, current, StringComparison.OrdinalIgnoreCase)
                    ? "当前周期还没加载到 K 线"
                    : "暂无数据，请先切到该周期";
        }
    }

    public bool ForceFollowOnceForTests => _forceFollowOnce;
    public string Timeframe => _poller.Timeframe;

    /// <summary>
    /// Reading this adds an empty toggle set for the current timeframe on first access; a null
    /// timeframe maps to the empty key.
    /// </summary>
    private LineToggles Current
    {
        get
        {
            string tf = _poller.Timeframe ?? "";
            if (!_togglesByTf.TryGetValue(tf, out var set))
                _togglesByTf[tf] = set = new LineToggles();
            return set;
        }
    }

    public bool ShowResistance
    {
        get => Current.Resistance;
        // ShowAll is raised too because its tri-state value depends on all six flags.
        set { var set = Current; if (set.Resistance == value) return; set.Resistance = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowAll)); }
    }

    public bool ShowSupport
    {
        get => Current.Support;
        set { var set = Current; if (set.Support == value) return; set.Support = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowAll)); }
    }

    public bool ShowTrendResistance
    {
        get => Current.TrendResistance;
        set { var set = Current; if (set.TrendResistance == value) return; set.TrendResistance = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowAll)); }
    }

    public bool ShowTrendSupport
    {
        get => Current.TrendSupport;
        set { var set = Current; if (set.TrendSupport == value) return; set.TrendSupport = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowAll)); }
    }

    /// <summary>
    /// Turning patterns on locks both trend lines on; turning it off restores what the user had,
    /// e.g. resistance off and support on become on/on with patterns, then off/on again afterwards.
    /// </summary>
    public bool ShowPatterns
    {
        get => Current.Patterns;
        set
        {
            var set = Current;
            if (set.Patterns == value) return;
            set.Patterns = value;
            // Saves the current trend flags before forcing them on, so they can be restored when
            // patterns are switched off.
            if (value)
            {
                // 形态开启 → 记下趋势线原值、强制开启两条趋势线并置灰
                set.TrendResistanceBeforeLock = set.TrendResistance;
                set.TrendSupportBeforeLock = set.TrendSupport;
                set.TrendResistance = true;
                set.TrendSupport = true;
            }
            else
            {
                // 形态关闭 → 趋势线恢复用户原值
                set.TrendResistance = set.TrendResistanceBeforeLock ?? set.TrendResistance;
                set.TrendSupport = set.TrendSupportBeforeLock ?? set.TrendSupport;
                set.TrendResistanceBeforeLock = null;
                set.TrendSupportBeforeLock = null;
            }
            // Trend flags and their enabled state changed without going through their setters, so
            // each dependent binding is notified here.
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowTrendResistance));
            OnPropertyChanged(nameof(ShowTrendSupport));
            OnPropertyChanged(nameof(TrendResistanceToggleEnabled));
            OnPropertyChanged(nameof(TrendSupportToggleEnabled));
            OnPropertyChanged(nameof(ShowAll));
        }
    }

    /// <summary>
    /// Trend toggles are greyed out while patterns hold them on.
    /// </summary>
    public bool TrendResistanceToggleEnabled => !Current.Patterns;
    public bool TrendSupportToggleEnabled => !Current.Patterns;

    public bool ShowReversals
    {
        get => Current.Reversals;
        set { var set = Current; if (set.Reversals == value) return; set.Reversals = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowAll)); }
    }

    /// <summary>
    /// True when all six flags are on, false when all are off, null for any mix.
    /// </summary>
    public bool? ShowAll
    {
        get
        {
            var c = Current;
            if (c.Resistance && c.Support && c.TrendResistance && c.TrendSupport && c.Patterns && c.Reversals) return true;
            if (!c.Resistance && !c.Support && !c.TrendResistance && !c.TrendSupport && !c.Patterns && !c.Reversals) return false;
            return null;
        }
        set
        {
            // A null value clears every flag.
            bool on = value ?? false;
            // Patterns are set after the trend lines: switching on then saves the already-true
            // trend flags, while switching off restores the saved ones, which may turn a trend
            // line back on.
            ShowResistance = on; ShowSupport = on; ShowTrendResistance = on; ShowTrendSupport = on; ShowPatterns = on; ShowReversals = on;
            // 关闭形态会恢复趋势线原值，全局关闭时需再次关掉趋势线
            if (!on)
            {
                // Example: with patterns on and resistance saved as on, clearing all sets
                // resistance off and then patterns off restores it to on, so it is cleared again
                // here.
                ShowTrendResistance = false;
                ShowTrendSupport = false;
            }
            // Raised even when no individual flag changed, so a three-state control reads back the
            // computed value.
            OnPropertyChanged(nameof(ShowAll));
        }
    }

    public IReadOnlyList<Bar> Bars
    {
        get => _bars;
        // Always notifies, even when the same list instance is assigned again.
        private set { _bars = value; OnPropertyChanged(); }
    }

    public int ViewStart
    {
        get => _viewStart;
        set { if (_viewStart == value) return; _viewStart = value; OnPropertyChanged(); }
    }

    public int ViewCount
    {
        get => _viewCount;
        set { if (_viewCount == value) return; _viewCount = value; OnPropertyChanged(); }
    }

    public int Digits
    {
        get => _digits;
        private set { if (_digits == value) return; _digits = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Shows a placeholder until the first update has supplied a symbol.
    /// </summary>
    public string HeaderText => string.IsNullOrEmpty(_symbol) ? "K线图" : $"{_symbol} · {_poller.Timeframe}";

    public DateTime? CapturedAtUtc
    {
        get => _capturedAtUtc;
        private set
        {
            if (_capturedAtUtc == value) return;
            _capturedAtUtc = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DataTimestampText));
        }
    }

    /// <summary>
    /// The UTC capture time is converted to local time for display.
    /// </summary>
    public string DataTimestampText => CapturedAtUtc is { } captured
        ? $"采集于 {captured.ToLocalTime():yyyy-MM-dd HH:mm:ss}"
        : "尚无采集时间";

    /// <summary>
    /// Returns empty when either part is blank; otherwise builds a versioned key with the source
    /// trimmed and the symbol trimmed and upper-cased, e.g. " srv " and "eurusd" give
    /// "server-bars/v1|srv|EURUSD".
    /// </summary>
    public static string BuildIndicatorScope(string sourceId, string symbol) =>
        string.IsNullOrWhiteSpace(sourceId) || string.IsNullOrWhiteSpace(symbol)
            ? ""
            : $"server-bars/v1|{sourceId.Trim()}|{symbol.Trim().ToUpperInvariant()}";

    public string IndicatorScope => _indicatorScope;

    /// <summary>
    /// Copies the chart's viewport into this model; OnBarsUpdated uses these values to decide
    /// between following and re-anchoring.
    /// </summary>
    public void OnViewportChanged(ChartViewport vp)
    {
        ViewStart = vp.Start;
        ViewCount = vp.Count;
    }

    public ChartLineOptions LineOptionsForTests(string timeframe) => LineOptionsFor(timeframe);

    /// <summary>
    /// The stitched image is what is sent to the AI and logged; the per-timeframe images are shown
    /// in the plan window.
    /// </summary>
    private sealed record LayoutSnapshots(
        BitmapSource Stitched,
        IReadOnlyList<LayoutChartImage> Charts);

    /// <summary>
    /// Optional hook awaited before every refresh in PrepareChartDataAsync.
    /// </summary>
    public Func<CancellationToken, Task>? EnsureMarketDataReady { get; set; }

    /// <summary>
    /// Progress text of the K-line data preparation.
    /// </summary>
    public string HistorySyncStatus
    {
        get => _historySyncStatus;
        set
        {
            if (_historySyncStatus == value) return;
            _historySyncStatus = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Cancellation is checked after the hook, so a token cancelled while the hook ran prevents the
    /// refresh.
    /// </summary>
    public async Task PrepareChartDataAsync(CancellationToken ct = default)
    {
        if (EnsureMarketDataReady != null)
            await EnsureMarketDataReady(ct);
        ct.ThrowIfCancellationRequested();
        _poller.RefreshNow();
    }

    /// <summary>
    /// Skips the data hook and completes synchronously after requesting a poller refresh.
    /// </summary>
    public Task PrepareLocalChartDataAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        _poller.RefreshNow();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Renders snapshots for exactly the selected timeframes. A selected timeframe is
    /// never silently replaced by the currently loaded one when its data is unavailable.
    /// </summary>
    public IReadOnlyList<LayoutChartImage> RenderChartSnapshots(
        IReadOnlyList<string> timeframes, int width = 1600, int height = 900, bool includeLabels = false)
    {
        // The result keeps the input order but may be shorter, because timeframes with no bars are
        // skipped.
        var repository = _poller.Repository;
        var symbol = _poller.Symbol;
        var currentTimeframe = _poller.Timeframe ?? "";
        var result = new List<LayoutChartImage>(timeframes.Count);
        foreach (var timeframe in timeframes)
        {
            bool current = string.Equals(
                timeframe, currentTimeframe, StringComparison.OrdinalIgnoreCase);
            // The loaded timeframe uses the in-memory bars and the user's viewport; any other
            // timeframe reads up to SnapshotReadBackBars bars and shows the newest
            // DefaultViewCount of them.
            var bars = current
                ? _bars
                : repository.GetBars(symbol, timeframe, SnapshotReadBackBars);
            if (bars.Count == 0) continue;
            var viewport = current
                ? new ChartViewport(_viewStart, _viewCount)
                : ChartViewport.FollowLatest(bars.Count, DefaultViewCount);
            // Each image uses that timeframe's own overlay toggles and the currently visible
            // indicators, with a symbol and timeframe label only when requested.
            var image = ChartSnapshot.Render(bars, viewport.Start, viewport.Count, _digits,
                LineOptionsFor(timeframe), ChartBackground, width, height, VisibleIndicators,
                includeLabels ? $"{symbol} {timeframe}" : null);
            result.Add(new LayoutChartImage(timeframe, image));
        }
        return result;
    }

    /// <summary>
    /// Produces both the per-timeframe images and a single image for the AI request.
    /// </summary>
    private LayoutSnapshots RenderSelectedTimeframes(IReadOnlyList<string> timeframes)
    {
        var charts = RenderChartSnapshots(timeframes);
        // If nothing could be rendered, the loaded chart with its current viewport becomes both
        // the stitched image and the only chart.
        if (charts.Count == 0)
        {
            // No selected timeframe could be rendered: fall back to the currently loaded chart.
            var currentTimeframe = _poller.Timeframe ?? "";
            var current = KLineLayoutService.RenderSnapshot(
                _bars, _viewStart, _viewCount, _digits, LineOptionsFor(currentTimeframe),
                ChartBackground, VisibleIndicators);
            return new LayoutSnapshots(current, [new LayoutChartImage(currentTimeframe, current)]);
        }
        // One chart is used as is; several are stacked top to bottom in list order, so the current
        // timeframe sits on top.
        var stitched = charts.Count == 1
            ? charts[0].Image
            : ImageStitcher.StitchVertical(charts.Select(c => BitmapFrame.Create(c.Image)).ToList());
        return new LayoutSnapshots(stitched, charts);
    }

    /// <summary>
    /// The header properties are raised for every update, but updates for a timeframe other than
    /// the viewed one change nothing else.
    /// </summary>
    private void OnBarsUpdated(BarsUpdate u)
    {
        OnPropertyChanged(nameof(M1Visibility));
        OnPropertyChanged(nameof(Timeframe));
        OnPropertyChanged(nameof(HeaderText));
        if (!string.Equals(u.Timeframe, _poller.Timeframe, StringComparison.OrdinalIgnoreCase))
            return;
        var oldBars = _bars;
        // Computed before Bars is replaced, because IsFollowingLatest needs the old bar count;
        // following applies when forced, or when not paused and either no bars were shown yet or
        // the viewport was at the latest bar.
        bool follow = _forceFollowOnce
            || (!_scrollPaused && (oldBars.Count == 0 || ChartViewport.IsFollowingLatest(
                new ChartViewport(_viewStart, _viewCount), oldBars.Count)));
        // The one-shot flag is consumed here even when the update carries no bars, in which case
        // the viewport is left unchanged below.
        _forceFollowOnce = false;
        Bars = u.Bars;
        Digits = u.Digits;
        CapturedAtUtc = u.CapturedAtUtc;
        if (!string.Equals(_symbol, u.Symbol, StringComparison.Ordinal))
        {
            _symbol = u.Symbol;
            OnPropertyChanged(nameof(HeaderText));
        }
        // A change of source or symbol reloads the saved indicators under the new scope.
        string scope = BuildIndicatorScope(u.SourceId, u.Symbol);
        if (!string.Equals(_indicatorScope, scope, StringComparison.Ordinal)) ReloadIndicators(scope);
        if (u.Bars.Count == 0) return;
        // When following, the window is moved to the newest bars with the current count; otherwise
        // Reanchor maps the old window onto the new bar list.
        ChartViewport next = follow
            ? ChartViewport.FollowLatest(u.Bars.Count, _viewCount)
            : ChartViewport.Reanchor(new ChartViewport(_viewStart, _viewCount), oldBars, u.Bars);
        ViewStart = next.Start;
        ViewCount = next.Count;
    }
    // ---- Lifecycle / data preparation ----

    public Func<Task<bool>>? PrepareMt5Async { get; set; }

    /// <summary>
    /// Set synchronously at the start of a run so a second click is rejected before IsLayoutRunning
    /// changes.
    /// </summary>
    private bool _openingLayout;
    /// <summary>
    /// Ignores an unchanged key; otherwise reloads indicators for the current scope under the new
    /// account.
    /// </summary>
    public void SetAccount(string accountKey)
    {
        if (_accountKey == accountKey) return;
        _accountKey = accountKey;
        // 账户切换立即加载/清空，避免旧账户指标在 poller 启动前残留显示。
        ReloadIndicators(_indicatorScope);
    }

    /// <summary>
    /// Builds a new list on every read from the visible items only; consumers read it again when
    /// VisibleIndicators is raised.
    /// </summary>
    public IReadOnlyList<SavedIndicator> VisibleIndicators =>
        Indicators.Where(x => x.IsVisible).Select(x => new SavedIndicator(x.Name, x.Geometry, x.Color)).ToList();
    /// <summary>
    /// When not set, SaveIndicator uses a slope scale of 0.
    /// </summary>
    public Func<double>? SlopeScaleProvider { get; set; }

    public ICommand SaveIndicatorCommand { get; }
    public ICommand DeleteIndicatorCommand { get; }
    /// <summary>
    /// Saving needs a repository, loaded bars, a scope, at least one trend-line toggle on, and room
    /// below the per-symbol limit.
    /// </summary>
    private bool CanSaveIndicator =>
        _indicatorRepo != null && _bars.Count > 0 && !string.IsNullOrEmpty(_indicatorScope)
        && (Current.TrendResistance || Current.TrendSupport) && Indicators.Count < ChartIndicatorRepository.MaxPerSymbol;

    public string IndicatorStatus
    {
        get => _indicatorStatus;
        private set { if (_indicatorStatus == value) return; _indicatorStatus = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Detects trend lines inside the clamped viewport, keeps those whose side is toggled on, and
    /// saves them as geometry under the current account and scope.
    /// </summary>
    private void SaveIndicator()
    {
        if (!CanSaveIndicator) return;
        var repo = _indicatorRepo!;
        // Clamping keeps the start and count within the loaded bars, so detection and the last
        // index stay in range.
        var vp = ChartViewport.Clamp(new ChartViewport(_viewStart, _viewCount), _bars.Count);
        double slopeScale = SlopeScaleProvider?.Invoke() ?? 0;
        var lines = TrendLines.Detect(_bars, vp.Start, vp.Count, slopeScale)
            .Where(l => l.IsResistance ? Current.TrendResistance : Current.TrendSupport).ToList();
        if (lines.Count == 0) { IndicatorStatus = "当前视口没有可保存的趋势线"; return; }
        // Index of the last visible bar; e.g. a start of 100 and a count of 75 give 174.
        int last = vp.Start + vp.Count - 1;
        // Each line runs from the later of the viewport start and its own earliest index up to the
        // last visible bar; e.g. a line spanning indices 90 to 130 in a viewport starting at 100
        // is stored from 100 to 174.
        var geom = new IndicatorGeometryDto
        {
            Lines = lines.Select(l => IndicatorGeometry.FromTrendLine(
                l, _bars, Math.Max(vp.Start, Math.Min(l.StartIndex, l.EndIndex)), last)).ToList()
        };
        // Pattern times are recorded only when patterns and both trend lines are on, and only for
        // the first detected pattern.
        if (Current.Patterns && Current.TrendResistance && Current.TrendSupport)
        {
            // 仅记录形态起止时间，不改变画布渲染
            var patterns = ConsolidationPatterns.Detect(_bars, vp.Start, vp.Count, slopeScale);
            if (patterns.Count > 0)
            {
                var p = patterns[0];
                geom.PatternStartTime = IndicatorGeometry.TimeAtIndex(_bars, p.StartIndex);
                geom.PatternEndTime = IndicatorGeometry.TimeAtIndex(_bars, p.EndIndex);
            }
        }
        try
        {
            // A null row means the repository refused the save, and its reject reason is shown
            // instead.
            var row = repo.Save(_accountKey, _indicatorScope, geom);
            if (row is null)
            {
                IndicatorStatus = repo.LastRejectReason;
                return;
            }
            // Tracked so later visibility, name or colour edits re-raise VisibleIndicators.
            Indicators.Add(Track(new ChartIndicatorItem(row, repo)));
            AfterIndicatorsChanged();
            IndicatorStatus = $"已保存 {row.Name}";
        }
        catch (Exception ex)
        {
            _errorLogger($"保存指标失败: {ex.Message}");
            IndicatorStatus = "保存失败";
        }
    }

    /// <summary>
    /// The repository delete runs first; if it throws, the item stays in the list and stays
    /// subscribed.
    /// </summary>
    private void DeleteIndicator(ChartIndicatorItem? item)
    {
        if (item is null || _indicatorRepo is null) return;
        try
        {
            _indicatorRepo.Delete(item.Id);
            item.PropertyChanged -= OnIndicatorItemChanged;
            Indicators.Remove(item);
            AfterIndicatorsChanged();
        }
        catch (Exception ex) { _errorLogger($"删除指标失败: {ex.Message}"); }
    }

    /// <summary>
    /// Unsubscribes and clears the old items before switching scope, so no handler stays attached
    /// to a discarded item.
    /// </summary>
    private void ReloadIndicators(string scope)
    {
        foreach (var old in Indicators) old.PropertyChanged -= OnIndicatorItemChanged;
        Indicators.Clear();
        _indicatorScope = scope;
        // Without a repository or scope the list stays empty, and the bindings are still notified.
        if (_indicatorRepo is null || string.IsNullOrEmpty(scope)) { AfterIndicatorsChanged(); return; }
        try
        {
            foreach (var row in _indicatorRepo.List(_accountKey, scope))
                Indicators.Add(Track(new ChartIndicatorItem(row, _indicatorRepo)));
            AfterIndicatorsChanged();
        }
        catch (Exception ex) { _errorLogger($"读取保存的指标失败: {ex.Message}"); }
    }

    private ChartIndicatorItem Track(ChartIndicatorItem item)
    {
        item.PropertyChanged += OnIndicatorItemChanged;
        return item;
    }

    /// <summary>
    /// Only these three properties affect how saved indicators are drawn.
    /// </summary>
    private void OnIndicatorItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ChartIndicatorItem.IsVisible) or nameof(ChartIndicatorItem.Name)
                           or nameof(ChartIndicatorItem.ColorHex))
            OnPropertyChanged(nameof(VisibleIndicators));
    }

    /// <summary>
    /// Both the drawn indicators and the empty-list hint depend on the collection contents.
    /// </summary>
    private void AfterIndicatorsChanged()
    {
        OnPropertyChanged(nameof(VisibleIndicators));
        OnPropertyChanged(nameof(EmptyIndicatorHintVisibility));
    }

    public IReadOnlyList<string> IndicatorPalette => ChartIndicatorRepository.Palette;
    public Visibility EmptyIndicatorHintVisibility =>
        Indicators.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Ignores a case-insensitive match with the viewed timeframe.
    /// </summary>
    public void SelectTimeframe(string tf)
    {
        if (string.Equals(tf, _poller.Timeframe, StringComparison.OrdinalIgnoreCase)) return;
        // 切换周期后始终从最新 K 线开始显示（不保存滚动偏移）。
        _forceFollowOnce = true;
        ViewStart = _bars.Count;
        ViewCount = DefaultViewCount;
        _poller.SetTimeframe(tf);
        OnPropertyChanged(nameof(Timeframe));
        OnPropertyChanged(nameof(HeaderText));
        // The layout selection is reset to just the new timeframe.
        foreach (var o in _layoutTimeframes) o.IsSelected = string.Equals(o.Timeframe, tf, StringComparison.OrdinalIgnoreCase);
        OnPropertyChanged(nameof(SelectedLayoutTimeframes));
        // Current now points at another timeframe's toggle set, so every toggle binding must
        // re-read.
        NotifyToggles();
    }

    private void NotifyToggles()
    {
        OnPropertyChanged(nameof(ShowResistance));
        OnPropertyChanged(nameof(ShowSupport));
        OnPropertyChanged(nameof(ShowTrendResistance));
        OnPropertyChanged(nameof(ShowTrendSupport));
        OnPropertyChanged(nameof(ShowPatterns));
        OnPropertyChanged(nameof(ShowReversals));
        OnPropertyChanged(nameof(TrendResistanceToggleEnabled));
        OnPropertyChanged(nameof(TrendSupportToggleEnabled));
        OnPropertyChanged(nameof(ShowAll));
    }

    /// <summary>
    /// Unlike Current, this never creates an entry; a timeframe whose toggles were never read
    /// renders with all overlays off.
    /// </summary>
    private ChartLineOptions LineOptionsFor(string timeframe)
    {
        if (!_togglesByTf.TryGetValue(timeframe ?? "", out var set))
            return new ChartLineOptions(false, false, false, false, false, false);
        return new ChartLineOptions(set.Resistance, set.Support, set.TrendResistance, set.TrendSupport, set.Patterns, set.Reversals);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

    /// <summary>
    /// Uses the application's BrushDark resource when it resolves to a brush, otherwise a fixed
    /// dark colour.
    /// </summary>
    private static System.Windows.Media.Brush ChartBackground =>
        Application.Current?.TryFindResource("BrushDark") as System.Windows.Media.Brush
        ?? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x17, 0x1C));

    /// <summary>
    /// Trims the text, cuts it at the first '。', newline, '！' or '.' found after position 0, and
    /// caps the result at 120 characters; e.g. "Hold. Wait for a break" gives "Hold".
    /// </summary>
    private static string FirstSentence(string text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return "";
        int sep = trimmed.IndexOfAny(new[] { '。', '\n', '！', '.' });
        var body = sep > 0 ? trimmed[..sep] : trimmed;
        return body.Length > 120 ? body[..120] : body;
    }

    /// <summary>
    /// The flag is cleared in finally, so a run that throws or returns early never blocks the next
    /// click.
    /// </summary>
    private async Task RunLayoutAsync()
    {
        // 双击防抖：在 IsLayoutRunning 置位之前也不允许重入。
        if (_openingLayout || !CanRunLayout) return;
        _openingLayout = true;
        try
        {
            await RunLayoutCoreAsync();
        }
        finally
        {
            _openingLayout = false;
        }
    }
    /// <summary>
    /// Data is prepared and identity captured first; then risk confirmation, billing and activation
    /// are checked before any request. The chart is rendered and sent, the result logged, and an
    /// order is written only after user confirmation while the identity still matches.
    /// </summary>
    private async Task RunLayoutCoreAsync()
    {
        if (!CanRunLayout) return;
        var layout = _layout!; var billing = _billing!; var writer = _pendingWriter!; var settings = _settings!;
        try
        {
            // A failure here is shown in the status and ends the run before any dialog or billing
            // call.
            await PrepareChartDataAsync();
        }
        catch (Exception ex)
        {
            LayoutStatus = $"行情准备失败：{ex.Message}";
            return;
        }
        // These values are fixed for the whole run; later comparisons detect a source, symbol or
        // MT5 connection switch during the awaits.
        var roundIdentity = TradingIdentity;
        var roundSymbol = _symbol;
        // Without an MT5 identity the run is logged under account 0.
        long roundAccount = roundIdentity?.Mt5Account ?? 0;
        var roundSource = _poller.SourceId;
        int roundDigits = _digits;
        if (!_riskConfirmed)
        {
            var dlg = new RiskDisclosureDialog { Owner = Application.Current?.MainWindow };
            if (dlg.ShowDialog() != true) return;
            _riskConfirmed = true;
        }
        // 开始前强制刷新余额；无法连接计费服务时 fail-closed 拦截。
        if (!await billing.RefreshAsync(force: true))
        {
            LayoutStatus = "服务暂时不可用，请稍后再试";
            _errorLogger("无法连接计费服务器，K线一键布局已暂停（fail-closed）");
            return;
        }
        if (!billing.IsActivated)
        {
            LayoutStatus = "未激活";
            DarkDialog.Warn("当前账户尚未激活，请先在「我的账户」页使用激活码激活后再使用 AI 功能。", "未激活");
            return;
        }
        if (!billing.CanAutoAnalyze)
        {
            LayoutStatus = "暂时无法使用，请稍后再试";
            _errorLogger("余额不足，无法生成 K线挂单方案");
            return;
        }
        KLineLayoutResult result;
        LayoutSnapshots shots;
        string prompt;
        string? marketNotice;
        try
        {
            // IsLayoutRunning is cleared in finally, which also covers the early return when the
            // source has switched.
            IsLayoutRunning = true;
            LayoutStatus = "正在准备行情…";
            LayoutStatus = "正在同步最新 K 线...";
            // A second refresh right before rendering; the captured round values must still match
            // afterwards or the run stops.
            await PrepareChartDataAsync();
            if (roundIdentity != TradingIdentity || roundSymbol != _symbol || roundSource != _poller.SourceId)
            { LayoutStatus = "行情来源已切换，请重新生成方案"; return; }
            // Digits are read again because the refresh may have changed them.
            roundDigits = _digits;
            var tfs = SelectedLayoutTimeframes;
            LayoutStatus = tfs.Count > 1 ? $"正在提交 {tfs.Count} 个周期的图…" : "正在生成挂单方案…";
            shots = RenderSelectedTimeframes(tfs);
            // 用全量 _bars 末根收盘价；0 根时传 null。
            var bars = _bars;
            // The last close of the full loaded series, not just the visible window; null when
            // there are no bars.
            double? lastClose = bars.Count > 0 ? bars[^1].Close : (double?)null;
            prompt = AiTrader.Services.KLineLayoutPrompt.BuildUserPrompt(roundSymbol, tfs, lastClose, roundDigits);
            marketNotice = await GetMarketNoticeAsync(roundSymbol, roundIdentity);
            // Counts streamed characters across deltas, e.g. deltas of 5 and 7 characters show 12.
            int received = 0;
            var dispatcher = Application.Current?.Dispatcher;
            result = await layout.RequestAsync(shots.Stitched, roundSymbol, tfs, lastClose, roundDigits,
                delta =>
                {
                    received += delta?.Length ?? 0;
                    string update = $"AI 正在生成挂单方案…（已接收 {received} 字）";
                    // 以 Background 优先级 BeginInvoke，流式字数才会真正显示
                    if (dispatcher is null) LayoutStatus = update;
                    else dispatcher.BeginInvoke(new Action(() => LayoutStatus = update), DispatcherPriority.Background);
                }, CancellationToken.None);
            // 让 WPF 先把流式字数画出来，再继续后续处理
            if (dispatcher is not null)
                await dispatcher.BeginInvoke(new Action(() => { }), DispatcherPriority.Background);
            // Refreshes the balance after the request without waiting for it.
            _ = billing.RefreshAsync(force: true);
        }
        catch (Exception ex)
        {
            LayoutStatus = "方案生成失败，请稍后再试";
            DarkDialog.Error($"生成挂单方案失败：{ex.Message}", "错误");
            _errorLogger($"K线一键布局失败: {ex.Message}");
            return;
        }
        finally { IsLayoutRunning = false; }
        // The label names the data source and appends any market notice; it is used in the status,
        // log and window title.
        var marketLabel = roundIdentity is null ? "服务器行情" : "MT5 行情";
        if (marketNotice is not null) marketLabel += $" · {marketNotice}";
        // Logging starts now and runs while the user looks at the result, so the analysis is
        // stored whether or not an order follows.
        var loggingTask = LogLayoutAsync(result, prompt, shots.Stitched, roundSymbol, roundAccount, marketLabel);
        if (result.Plan is null)
        {
            LayoutStatus = $"AI 未给出可执行的挂单方案 · {marketLabel}";
            if (string.IsNullOrWhiteSpace(result.Explanation))
                DarkToast.Info("AI 未给出可执行的挂单方案。");
            else
                DarkDialog.Info(result.Explanation, "暂不建议挂单");
            await loggingTask; return;
        }
        // Without a matching MT5 identity the result can only be viewed, and no order window is
        // offered.
        if (roundIdentity is null || roundIdentity != TradingIdentity)
        {
            LayoutStatus = $"仅查看分析 · {marketLabel}";
            DarkDialog.Info(result.Explanation, LayoutStatus);
            await loggingTask; return;
        }

        // The plan is opened for editing with the default volume from settings.
        var plan = new PendingPlanEditItem(result.Plan, settings.Trading.Volume);
        var win = new KLinePlanWindow(plan, result.Explanation, $"{HeaderText} · {marketLabel} · MT5 校验挂单",
            roundSymbol, roundDigits, shots.Charts) { Owner = System.Windows.Application.Current?.MainWindow };
        // Counts as confirmed only when the dialog returns true and supplies an edited item.
        bool confirmedDialog = win.ShowDialog() == true && win.ConfirmedItem != null;
        // 分析日志不依赖挂单提交；只有用户确认并 MT5 校验通过后才写挂单 flag。
        var loggedRun = await loggingTask;
        if (!confirmedDialog) { LayoutStatus = "已取消挂单"; return; }
        var confirmedPlan = win.ConfirmedItem!;
        // The identity is checked again because the connection or symbol may have changed while
        // the window was open.
        if (roundIdentity != TradingIdentity)
        { LayoutStatus = "MT5 连接或品种已变化，仅保留分析结果"; return; }
        string? writeError = null;
        // The writer receives a check that re-tests the identity and a callback that captures its
        // failure reason for the status line.
        bool ok = await writer.WriteAsync(new[] { confirmedPlan }, settings.Trading.MagicNumber, CancellationToken.None,
            () => roundIdentity == TradingIdentity, reason => writeError = reason);
        LayoutStatus = ok ? $"已提交挂单 {DateTime.Now:HH:mm:ss}" : writeError ?? "挂单提交失败，请确认 MT5 已连接";
        if (!ok) { _errorLogger("写 pending.flag 失败，K线挂单未提交"); return; }
        // Once the order is written, the logged run is updated with the order parameters and an
        // upload is triggered; failures are only logged.
        if (loggedRun is not null)
        {
            try
            {
                _logRepo?.UpdateLayoutOrder(loggedRun.Id, LayoutOrderText.Format(
                    confirmedPlan.Action, confirmedPlan.Entry, confirmedPlan.Sl, confirmedPlan.Tp,
                    confirmedPlan.Volume, roundDigits));
                if (_triggerUpload != null)
                    await _triggerUpload();
            }
            catch (Exception ex) { _errorLogger($"回写一键布局挂单参数失败: {ex.Message}"); }
        }
        // The recorded order is linked to the logged run by its client GUID when logging
        // succeeded.
        if (_pendingRecorder != null)
            _pendingRecorder.RecordAsync(_symbol, confirmedPlan.Action, confirmedPlan.Entry, confirmedPlan.Volume,
                confirmedPlan.Sl, confirmedPlan.Tp, settings.Trading.MagicNumber,
                loggedRun?.ClientGuid, CancellationToken.None);
        // The success popup is shown only when enabled in the trading settings.
        if (settings.Trading.ShowTradeSuccessPopup) DarkDialog.Success("已提交 1 个挂单方案", "交易成功");
    }

    /// <summary>
    /// Records the AI layout analysis and its screenshot, independently of whether an
    /// order is submitted afterwards.
    /// </summary>
    private async Task<AnalysisRun?> LogLayoutAsync(
        KLineLayoutResult result,
        string prompt,
        BitmapSource snapshot,
        string symbol,
        long mt5Account,
        string marketLabel)
    {
        // Without a log repository nothing is stored and null is returned.
        var repo = _logRepo;
        if (repo is null) return null;
        try
        {
            // A missing plan is logged as "HOLD", summarised by the first sentence of the
            // explanation.
            string action = result.Plan?.Direction ?? "HOLD";
            string summary = result.Plan?.Reason ?? FirstSentence(result.Explanation);
            // A null run from the repository ends logging without uploading anything.
            var run = repo.InsertLayoutRun(symbol, mt5Account, prompt, result.Explanation, action, summary, marketLabel);
            if (run is null) return null;

            // The snapshot is uploaded as PNG under index 0; the returned server path is stored
            // both as image 0 and as the run's screenshot path.
            if (_syncApi != null)
            {
                try
                {
                    var pngBytes = ImageStitcher.ToPngBytes(snapshot);
                    var serverPath = await _syncApi.UploadScreenshotAsync(run.ClientGuid, pngBytes, 0);
                    if (!string.IsNullOrEmpty(serverPath))
                    {
                        repo.SaveImagePath(run.ClientGuid, 0, serverPath, true);
                        repo.UpdateScreenshotPath(run.ClientGuid, serverPath);
                    }
                    else
                    {
                        // Size is reported in whole kilobytes, e.g. 2,500,000 bytes shows 2441KB.
                        _errorLogger($"一键布局截图上传失败（{pngBytes.Length / 1024}KB）：{_syncApi.LastScreenshotError}");
                    }
                }
                catch (Exception ex)
                {
                    _errorLogger($"一键布局截图上传异常: {ex.Message}");
                }
            }

            // Best-effort sync.
            if (_triggerUpload != null)
                try { await _triggerUpload(); }
                catch (Exception syncEx) { _errorLogger($"一键布局记录上传服务器失败: {syncEx.Message}"); }

            // The run is returned even when the screenshot or sync upload failed, so the order
            // step can still update it.
            return run;
        }
        catch (Exception ex)
        {
            // Any failure while inserting the run is logged and null is returned, which lets the
            // caller skip updating the log.
            _errorLogger($"一键布局日志入库失败: {ex.Message}");
            return null;
        }
    }
    // ---- 缩放/拖动状态 ----

    public bool IsScrollPaused
    {
        // Toggled by ToggleScrollCommand; while true, OnBarsUpdated re-anchors instead of
        // following unless a follow is forced.
        get => _scrollPaused;
        private set
        {
            if (_scrollPaused == value) return;
            _scrollPaused = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ScrollButtonText));
        }
    }

    /// <summary>
    /// The button text names the action that the next click will perform.
    /// </summary>
    public string ScrollButtonText => _scrollPaused ? "继续滚动" : "暂停滚动";

    public ICommand ToggleScrollCommand { get; }
}
