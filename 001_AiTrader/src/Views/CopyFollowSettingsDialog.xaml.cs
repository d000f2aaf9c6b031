using System.Windows;
using System.Windows.Input;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class CopyFollowSettingsDialog : Window
{
    readonly CopyTradingViewModel _vm;
    readonly SymbolMapViewModel _mapVm;

    /// <summary>
    /// The dialog edits the shared view model directly; the symbol-map panel gets its own data
    /// context so its bindings resolve against mapVm.
    /// </summary>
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
    /// Order matters: follow inputs and the symbol catalog must both be loaded before the follow
    /// pairs are mapped onto the catalog.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        txtError.Visibility = Visibility.Collapsed;
        await _vm.LoadFollowInputsAsync();
        await _mapVm.LoadCatalogAsync();
        _mapVm.LoadFollowPairs(_vm.FollowSymbolPairs);
    }

    /// <summary>
    /// The dialog stays open while validation fails, showing the error instead of closing.
    /// </summary>
    void OnConfirm(object sender, RoutedEventArgs e)
    {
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
