/*
 * Page whose view model is reread from settings each time it loads and autosaved when it unloads.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class AiModelPage : UserControl
{
    public AiModelPage()
    {
        InitializeComponent();
        // 切换回 Tab 时从设置重读，保证绑定与已保存的信息一致。
        Loaded += (_, _) => (DataContext as AiModelViewModel)?.ReloadFromSettings();
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Saves only if the view model reports unsaved changes.
    /// </summary>
    private async void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is AiModelViewModel vm)
            await vm.AutoSaveIfDirtyAsync();
    }
}
