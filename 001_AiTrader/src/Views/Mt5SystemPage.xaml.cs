/*
 * Keeps the MCP key text box in step with the view model's McpKey. The box is filled from the view
 * model on load, when the DataContext changes and when McpKey raises a change notification. Its
 * text is written back through SaveMcpKey when the box loses focus or the page unloads.
 */
using System.ComponentModel;
using System.Windows;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>
/// MT5 主页：监测账号、MCP API Key。
/// </summary>
public partial class Mt5SystemPage : System.Windows.Controls.UserControl
{
    public Mt5SystemPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += (_, _) => SaveKey();
        DataContextChanged += OnDataContextChanged;
    }

    private Mt5SystemViewModel? Vm => DataContext as Mt5SystemViewModel;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Vm?.Refresh();
        LoadKey();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is Mt5SystemViewModel oldVm)
            oldVm.PropertyChanged -= OnVmPropertyChanged;
        if (e.NewValue is Mt5SystemViewModel newVm)
            newVm.PropertyChanged += OnVmPropertyChanged;
        // This runs even when the new context is not an Mt5SystemViewModel, and in that case the
        // box is cleared to an empty string.
        LoadKey();
    }

    private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Mt5SystemViewModel.McpKey))
            return;
        // While the user is typing, an incoming change is skipped so it cannot overwrite edits
        // that are not saved yet.
        if (McpKeyBox.IsKeyboardFocusWithin)
            return;
        LoadKey();
    }

    private void LoadKey()
    {
        var key = Vm?.McpKey ?? "";
        // The text is only assigned when it differs, so the caret and the selection are not reset
        // for nothing.
        if (McpKeyBox.Text != key)
            McpKeyBox.Text = key;
    }

    private void McpKeyBox_LostFocus(object sender, RoutedEventArgs e) => SaveKey();

    private void SaveKey()
    {
        Vm?.SaveMcpKey(McpKeyBox.Text);
    }
}
