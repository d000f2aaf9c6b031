using System.Windows;
using System.Windows.Controls;
using AiTrader.Services;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>
/// 市场日历页：服务器发布的多周期分析历史。主窗口页与弹出窗口共用；弹出窗口内不再显示「弹出」，
/// 没有日历跟单入口时不显示「日历跟单」。每次显示时刷新品种与记录。
/// </summary>
public partial class MarketCalendarPage : UserControl
{
    private readonly AppSettings _settings;
    private readonly MarketCalendarSelection _selection;
    private readonly CalendarFollowUi? _follow;
    private readonly MarketAnalysisApiClient _api;
    private readonly MarketCalendarPageViewModel _vm;
    private readonly CancellationTokenSource _lifetime = new();
    private MarketCalendarWindow? _popOut;
    private bool _released;

    public MarketCalendarPage(AppSettings settings, bool isPopOut, MarketCalendarSelection selection, CalendarFollowUi? follow)
    {
        InitializeComponent();
        _settings = settings;
        _selection = selection;
        _follow = follow;
        _api = new MarketAnalysisApiClient(settings);
        _vm = new MarketCalendarPageViewModel(_api, selection);
        DataContext = _vm;
        FollowButton.Visibility = follow is null ? Visibility.Collapsed : Visibility.Visible;
        PopOutButton.Visibility = isPopOut ? Visibility.Collapsed : Visibility.Visible;
        Loaded += async (_, _) => await ReloadAsync();
        // The page outlives unloads (the main window keeps it for the next visit), so its client
        // is released with the application, or with the pop-out window that hosts it.
        if (Application.Current is { } app) app.Exit += (_, _) => Release();
    }

    private async Task ReloadAsync()
    {
        if (_released) return;
        // Records follow the selected symbol, so they are read only once the symbol list loaded.
        if (await _vm.RefreshSymbolsAsync(_lifetime.Token))
            await _vm.RefreshAsync(_lifetime.Token);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void Follow_Click(object sender, RoutedEventArgs e)
    {
        if (_follow is null || Window.GetWindow(this) is not { } owner) return;
        await _follow.OpenSettingsAsync(owner, _selection.SelectedSymbol, false);
    }

    /// <summary>Only one pop-out at a time; a second click brings the open one forward.</summary>
    private void PopOut_Click(object sender, RoutedEventArgs e)
    {
        if (_popOut is not null)
        {
            if (_popOut.WindowState == WindowState.Minimized) _popOut.WindowState = WindowState.Normal;
            _popOut.Activate();
            return;
        }
        _popOut = new MarketCalendarWindow(_settings, _selection) { Owner = Window.GetWindow(this) };
        _popOut.Closed += (_, _) => _popOut = null;
        _popOut.Show();
    }

    /// <summary>Loads older records when the list is scrolled to within 80 pixels of its end.</summary>
    private async void Rows_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (e.OriginalSource is not ScrollViewer sv || e.VerticalChange <= 0 || sv.ScrollableHeight <= 0
            || sv.VerticalOffset < sv.ScrollableHeight - 80)
            return;
        await _vm.LoadMoreAsync(_lifetime.Token);
    }

    internal void Release()
    {
        if (_released) return;
        _released = true;
        _lifetime.Cancel();
        _vm.Dispose();
        _api.Dispose();
    }
}
