using System.Windows;
using System.Windows.Controls;
using AiTrader.Models.Logs;
using AiTrader.Services;
using AiTrader.ViewModels.Prompt;
using AiTrader.Views.Prompt;

namespace AiTrader.Views;

/// <summary>提示词页：删除确认、提示与置信度编辑弹窗由页面提供；离开页面时保存未保存的编辑。</summary>
public partial class PromptsPage : UserControl
{
    public PromptsPage()
    {
        InitializeComponent();
    }

    private PromptsViewModel? Vm => DataContext as PromptsViewModel;

    /// <summary>
    /// The dialogs are reassigned on every load so they always use the current window as owner.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        vm.ConfirmDelete = message => DarkDialog.Confirm(message, "删除提示词", Window.GetWindow(this),
            okText: "删除", danger: true);
        vm.NotifyDeleteBlocked = message => DarkDialog.Warn(message, "无法删除", Window.GetWindow(this));
        vm.ShowConfidenceEditor = defaults => new PromptConfidenceDialog(
            new PromptConfidenceViewModel(defaults, vm.SaveConfidenceThresholds)) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm)
            await vm.AutoSaveIfDirtyAsync();
    }

    /// <summary>
    /// The tab flags are read-only on the view model, so a click sets SelectedTab from the Tag.
    /// </summary>
    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm && sender is FrameworkElement { Tag: string tag } && Enum.TryParse<PromptTab>(tag, out var tab))
            vm.SelectedTab = tab;
    }
}
