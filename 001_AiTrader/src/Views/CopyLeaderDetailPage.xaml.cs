/*
 * Leader detail page that refreshes symbol spreads on a timer while it is shown. It also loads
 * more orders when the orders grid is scrolled near its bottom.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AiTrader.Services;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class CopyLeaderDetailPage : UserControl
{
    readonly DispatcherTimer _spreadRefresh = new(DispatcherPriority.Background)
    {
        Interval = SignalSpreadSampler.Interval
    };

    public CopyLeaderDetailPage()
    {
        InitializeComponent();
        // The background timer runs only while the page is both loaded and visible, so hidden
        // pages stop polling.
        Loaded += (_, _) =>
        {
            if (IsVisible) _spreadRefresh.Start();
        };
        Unloaded += (_, _) => _spreadRefresh.Stop();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) _spreadRefresh.Start();
            else _spreadRefresh.Stop();
        };
        _spreadRefresh.Tick += async (_, _) =>
        {
            // The view model is checked on every tick, so ticks do nothing until the DataContext
            // is a copy-trading view model.
            if (DataContext is CopyTradingViewModel vm)
                await vm.RefreshSymbolSpreadsAsync();
        };
    }

    async void OnOrdersScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only downward scrolls within 90 pixels of the end load more orders. For example, with
        // ScrollableHeight 500 the offset must reach 410.
        if (e.OriginalSource is not ScrollViewer sv ||
            sv.ScrollableHeight <= 0 || e.VerticalChange <= 0 ||
            sv.VerticalOffset < sv.ScrollableHeight - 90)
            return;

        if (sender is DataGrid { DataContext: CopyLeaderDetailViewModel vm })
            await vm.LoadMoreOrdersAsync();
    }
}
