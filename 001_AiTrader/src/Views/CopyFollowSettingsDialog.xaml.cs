/*
 * Modal dialog for copy-follow settings that binds the window to the copy-trading view model and
 * the symbol-map panel to the map view model. On load it hides any earlier error, reloads the
 * follow inputs and then refreshes the symbols. Confirm closes the dialog with true only after the
 * inputs commit.
 */
using System.Windows;
using System.Windows.Input;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class CopyFollowSettingsDialog : Window
{
    readonly CopyTradingViewModel _vm;
    readonly SymbolMapViewModel _mapVm;

    public CopyFollowSettingsDialog(CopyTradingViewModel vm, SymbolMapViewModel mapVm)
    {
        InitializeComponent();
        _vm = vm;
        _mapVm = mapVm;
        DataContext = vm;
        panelSymbolMap.DataContext = mapVm;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Follow inputs are reloaded from the saved settings; refreshing the symbol catalog then maps
    /// the saved follow pairs (loaded with mapVm) onto it.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        txtError.Visibility = Visibility.Collapsed;
        _vm.LoadFromSettings();
        await _mapVm.RefreshSymbolsAsync();
    }

    void OnConfirm(object sender, RoutedEventArgs e)
    {
        // A failed commit leaves DialogResult unset, so the error is shown and ShowDialog keeps
        // the window open for correction.
        if (!_vm.CommitFollowInputs(out var error))
        {
            txtError.Text = error;
            txtError.Visibility = Visibility.Visible;
            return;
        }
        DialogResult = true;
    }

    void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
