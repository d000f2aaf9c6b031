/*
 * When loaded, the page resets SuppressUnloadSave and refreshes its view model's sets, and when
 * unloaded, it saves if dirty.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>交易设置子页面：风控参数编辑（对话框与设置页导航共用）。</summary>
public partial class TradeSettingsPage : UserControl
{
    public TradeSettingsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TradeSettingsViewModel vm)
        {
            // Resetting on every load keeps a suppression set earlier from carrying into this
            // visit.
            vm.SuppressUnloadSave = false;
            vm.RefreshSets();
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is TradeSettingsViewModel vm)
            vm.SaveIfDirty();
    }
}
