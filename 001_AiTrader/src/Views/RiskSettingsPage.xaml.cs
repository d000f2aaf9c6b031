/*
 * Saves the risk settings when the page unloads, but only if the DataContext is a
 * RiskSettingsViewModel; AutoSaveIfDirtyAsync does the saving.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class RiskSettingsPage : UserControl
{
    public RiskSettingsPage()
    {
        InitializeComponent();
        Unloaded += OnUnloaded;
    }

    private async void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is RiskSettingsViewModel vm)
            await vm.AutoSaveIfDirtyAsync();
    }
}
