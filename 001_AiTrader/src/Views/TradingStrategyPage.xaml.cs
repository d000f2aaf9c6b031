/*
 * Reloads the strategy view model each time the page loads and calls FlushPendingSave when it
 * unloads; both steps are skipped if DataContext is not a TradingStrategyViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class TradingStrategyPage : UserControl
{
    public TradingStrategyPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TradingStrategyViewModel vm)
            vm.Reload();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TradingStrategyViewModel vm)
            vm.FlushPendingSave();
    }
}
