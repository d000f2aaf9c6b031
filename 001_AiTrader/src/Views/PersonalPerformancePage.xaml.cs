/*
 * Refreshes the performance view model when the page is entered and then every five minutes while
 * it stays loaded. The timer starts on Loaded and stops on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>账号表现页。进入时刷新账户/持仓/浮盈，停留期间每 5 分钟自动刷新一次。</summary>
public partial class PersonalPerformancePage : System.Windows.Controls.UserControl
{
    private readonly DispatcherTimer _refreshTimer = new(DispatcherPriority.Background)
    {
        Interval = TimeSpan.FromMinutes(5),
    };

    public PersonalPerformancePage()
    {
        InitializeComponent();
        _refreshTimer.Tick += async (_, _) =>
        {
            // DataContext is checked on each tick, so the timer does nothing until a
            // PersonalPerformanceViewModel is set.
            if (DataContext is PersonalPerformanceViewModel vm)
                await vm.ScheduledRefreshAsync();
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _refreshTimer.Start();
        if (DataContext is PersonalPerformanceViewModel vm)
            await vm.EnterAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => _refreshTimer.Stop();
}
