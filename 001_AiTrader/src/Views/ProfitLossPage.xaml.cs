/*
 * Calls EnterAsync on the ProfitLossViewModel each time the page loads, and skips it when the
 * DataContext is some other type.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class ProfitLossPage : System.Windows.Controls.UserControl
{
    public ProfitLossPage()
    {
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProfitLossViewModel vm)
            await vm.EnterAsync();
    }
}
