/*
 * Hosts the trade settings page in a window no taller than the screen work area and gives the page
 * host its view model.
 */
using System;
using System.Windows;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>
/// 风控参数等非策略交易配置。
/// </summary>
public partial class TradeSettingsDialog : Window
{
    public TradeSettingsDialog(TradeSettingsViewModel vm)
    {
        InitializeComponent();
        MaxHeight = SystemParameters.WorkArea.Height;
        // For example, a 900-high layout on an 860-high work area becomes 860.
        Height = Math.Min(Height, MaxHeight);
        PageHost.DataContext = vm;
    }

    private async void Close_Click(object sender, RoutedEventArgs e)
    {
        // The dialog stays open unless AutoSaveIfDirtyAsync returns true.
        if (PageHost.DataContext is TradeSettingsViewModel vm &&
            await vm.AutoSaveIfDirtyAsync())
            Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Edits are cancelled before closing.
        if (PageHost.DataContext is TradeSettingsViewModel vm)
            vm.CancelEdits();
        Close();
    }

    private void PageHost_Loaded(object sender, RoutedEventArgs e) { }
}
