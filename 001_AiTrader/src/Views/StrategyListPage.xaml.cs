/*
 * Code-behind for the strategy list page; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace AiTrader.Views;

public partial class StrategyListPage : UserControl
{
    public StrategyListPage()
    {
        InitializeComponent();
    }
}
