/*
 * Hosts the realtime view: a tab control that switches between a positions grid and a candlestick
 * chart, a market calendar, a calendar-follow panel and buttons that open modal dialogs. The first
 * tab shows positions, and every other tab carries its chart timeframe in its Tag. The host sets
 * the KLineVm dependency property and then calls ConfigureMarketCalendar and
 * ConfigureCalendarFollow; the pop-out and follow buttons do nothing until those calls have stored
 * their state. A one-minute dispatcher timer refreshes the calendar while the control is loaded.
 * The history button needs HistoryRepo, and it passes the two delegate properties on to its
 * dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AiTrader.Logic;
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.ViewModels;
using AiTrader.Views;
using AiTrader.Views.CalendarFollow;

namespace AiTrader.Views;

public partial class RealtimePanel : UserControl
{
    /// <summary>
    /// Registers KLineVm with a change callback that connects the chart control to each view model
    /// assigned to it.
    /// </summary>
    public static readonly DependencyProperty KLineVmProperty =
        DependencyProperty.Register(nameof(KLineVm), typeof(KLineViewModel), typeof(RealtimePanel),
            new PropertyMetadata(null, OnKLineVmChanged));

    public AnalysisLogRepository HistoryRepo { get; set; }
    public Func<long> CurrentMt5Account { get; set; }
    public Func<Task> SyncHistoryFromServer { get; set; }

    private MarketCalendarWindow _calendarWindow;
    private CalendarFollowUi _calendarFollow;
    private AppSettings _calendarSettings;
    private MarketCalendarSelection _calendarSelection;

    public KLineViewModel KLineVm
    {
        get => (KLineViewModel)GetValue(KLineVmProperty);
        set => SetValue(KLineVmProperty, value);
    }

    /// <summary>
    /// Only a new, non-null KLineViewModel is handled, and only once candleChart exists. The
    /// chart's viewport events are then forwarded to the view model, and the view model gets a way
    /// to read the chart's slope scale.
    /// </summary>
    private static void OnKLineVmChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RealtimePanel panel) return;
        if (e.NewValue is not KLineViewModel vm) return;

        if (panel.candleChart != null)
        {
            panel.candleChart.ViewportChanged += vm.OnViewportChanged;
            // The lambda reads the scale each time it is called, so the view model always sees the
            // chart's current value rather than a copy taken here.
            vm.SlopeScaleProvider = () => panel.candleChart.CurrentSlopeScale;
        }
    }

    /// <summary>
    /// Compared with each tab's Tag ignoring case, so a tag of "h1" would also match.
    /// </summary>
    private const string DefaultTimeframe = "H1";

    public RealtimePanel()
    {
        InitializeComponent();
        tabsPositionKline.SelectionChanged += OnTabsSelectionChanged;
        // SelectTimeframeTab always ends with ApplyTabSelection, so panel visibility is set here
        // even if no tab carries this tag.
        SelectTimeframeTab(DefaultTimeframe);
    }

    /// <summary>
    /// Each call builds its own API client, view model, timer and cancellation source and captures
    /// them in event handlers. When no selection is passed, one is built from the settings, and the
    /// same selection is later shared with the pop-out window.
    /// </summary>
    public void ConfigureMarketCalendar(AppSettings settings, MarketCalendarSelection selection = null)
    {
        _calendarSettings = settings;
        _calendarSelection = selection ?? new MarketCalendarSelection(settings);
        var api = new MarketAnalysisApiClient(settings);
        var calendar = new MarketAnalysisViewModel(api, _calendarSelection);
        MarketCalendarRoot.DataContext = calendar;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        var cancellation = new System.Threading.CancellationTokenSource();
        timer.Tick += async (_, _) => await calendar.RefreshAsync(cancellation.Token);
        Loaded += async (_, _) =>
        {
            timer.Start();
            // Every Loaded restarts the timer. The calendar itself is refreshed only when
            // RefreshSymbolsAsync returns true.
            if (await calendar.RefreshSymbolsAsync(cancellation.Token))
                await calendar.RefreshAsync(cancellation.Token);
        };
        // Unloading only pauses the timer; cancellation and disposal happen only on application
        // exit, so a reloaded control resumes with the same objects.
        Unloaded += (_, _) => timer.Stop();
        Application.Current.Exit += (_, _) =>
        {
            timer.Stop();
            cancellation.Cancel();
            calendar.Dispose();
            api.Dispose();
        };
    }

    /// <summary>
    /// The owner window is looked up when a callback runs, not here, so a control that is not yet
    /// in a window simply ignores the click.
    /// </summary>
    public void ConfigureCalendarFollow(CalendarFollowUi calendarFollow)
    {
        _calendarFollow = calendarFollow;
        CalendarFollowOpen.Visibility = Visibility.Visible;
        FollowPanel.DataContext = calendarFollow.ViewModel;
        FollowPanel.OpenDetails = () =>
        {
            var owner = Window.GetWindow(this);
            if (owner != null)
                calendarFollow.OpenDetails(owner);
        };
        FollowPanel.OpenSettings = async symbol =>
        {
            var owner = Window.GetWindow(this);
            if (owner != null)
                await calendarFollow.OpenSettingsAsync(owner, symbol, requestPreferenceReview: true);
        };
    }

    /// <summary>
    /// Needs both ConfigureCalendarFollow and ConfigureMarketCalendar to have run. It opens
    /// settings for the calendar's currently selected symbol with requestPreferenceReview false,
    /// whereas the follow panel's callback passes true.
    /// </summary>
    private async void MarketCalendarFollow_Click(object sender, RoutedEventArgs e)
    {
        if (_calendarFollow == null || _calendarSelection == null) return;
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        await _calendarFollow.OpenSettingsAsync(owner, _calendarSelection.SelectedSymbol, false);
    }

    /// <summary>
    /// Keeps at most one pop-out: a second click restores and activates the existing window, and
    /// the Closed handler clears the field so the next click creates a fresh one.
    /// </summary>
    private void MarketCalendarPopOut_Click(object sender, RoutedEventArgs e)
    {
        if (_calendarWindow != null)
        {
            if (_calendarWindow.WindowState == System.Windows.WindowState.Minimized)
                _calendarWindow.WindowState = System.Windows.WindowState.Normal;
            _calendarWindow.Activate();
            return;
        }

        if (_calendarSettings == null)
            return;

        _calendarWindow = new MarketCalendarWindow(_calendarSettings, _calendarSelection)
        {
            Owner = Window.GetWindow(this)
        };
        _calendarWindow.Closed += (_, _) => _calendarWindow = null;
        _calendarWindow.Show();
    }

    /// <summary>Select the timeframe tab whose Tag matches the given string.</summary>
    private void SelectTimeframeTab(string tf)
    {
        foreach (var item in tabsPositionKline.Items)
        {
            if (item is not TabItem ti) continue;
            if (ti.Tag is string tag && string.Equals(tag, tf, StringComparison.OrdinalIgnoreCase))
            {
                tabsPositionKline.SelectedItem = ti;
                break;
            }
        }
        ApplyTabSelection();
    }

    private void OnTabsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors inside the tabs, so only changes
        // raised by the tab control itself are applied.
        if (e.OriginalSource != tabsPositionKline) return;
        ApplyTabSelection();
    }

    private void ApplyTabSelection()
    {
        // Index 0 is the positions tab; any other index means a chart timeframe tab.
        bool isPosition = tabsPositionKline.SelectedIndex == 0;
        panelPositionActions.Visibility = isPosition ? Visibility.Visible : Visibility.Collapsed;
        panelKlineActions.Visibility = isPosition ? Visibility.Collapsed : Visibility.Visible;
        gridPositions.Visibility = isPosition ? Visibility.Visible : Visibility.Collapsed;
        panelKline.Visibility = isPosition ? Visibility.Collapsed : Visibility.Visible;

        if (isPosition) return;

        // For example, a tab tagged "M15" calls SelectTimeframe("M15"); a tab without a string Tag
        // leaves the timeframe as it was.
        var tabItem = tabsPositionKline.SelectedItem as TabItem;
        if (tabItem?.Tag is string newTf)
        {
            KLineVm?.SelectTimeframe(newTf);
        }
    }

    private void EditTradeSettings_Click(object sender, RoutedEventArgs e)
    {
        // These dialog buttons do nothing unless the DataContext is a MainViewModel.
        var mvm = DataContext as MainViewModel;
        if (mvm == null) return;
        var dlg = new TradeSettingsDialog(mvm.TradeSettingsVm) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    // 查看详情：打开分析详情弹窗
    private void ViewDetail_Click(object sender, RoutedEventArgs e)
    {
        var mvm = DataContext as MainViewModel;
        if (mvm == null) return;
        var dlg = new AnalysisDetailDialog(mvm) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    // 点击财经新闻卡 → 打开详情弹窗
    private void NewsCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.FrameworkElement fe) return;
        if (fe.DataContext is not ServerNewsItem item) return;
        var dlg = new NewsDetailDialog(item) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    // 财经新闻「刷新」按钮
    private async void NewsRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel mvm) return;
        // The list is emptied before the refresh starts, so it stays blank while the request runs.
        mvm.NewsListVm.Items.Clear();
        await mvm.NewsListVm.RefreshAsync();
    }

    // K 线「全屏」按钮：打开全屏窗口
    private void KlineFullScreen_Click(object sender, RoutedEventArgs e)
    {
        if (KLineVm == null) return;
        var dlg = new KLineFullScreenWindow(KLineVm) { Owner = Window.GetWindow(this) };
        dlg.ShowDialog();
    }

    /// <summary>
    /// 「布局时间框架」打开时刷新各项可用状态。
    /// </summary>
    private void LayoutTimeframes_Opened(object sender, RoutedEventArgs e)
    {
        KLineVm?.RefreshLayoutTimeframeAvailability();
    }

    // 历史订单：打开历史记录弹窗
    private void HistoryOrders_Click(object sender, RoutedEventArgs e)
    {
        if (HistoryRepo == null) return;
        // When no account delegate is set, account 0 is passed to the dialog.
        long mt5Account = CurrentMt5Account?.Invoke() ?? 0;
        var dlg = new RealtimeHistoryOrdersDialog(HistoryRepo, mt5Account, SyncHistoryFromServer)
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }
}
