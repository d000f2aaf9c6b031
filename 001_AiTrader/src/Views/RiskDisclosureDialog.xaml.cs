/*
 * Shows a modal risk notice: confirming returns a dialog result of true, cancelling returns false,
 * and the title bar lets the user drag the window.
 */
using System.Windows;
using System.Windows.Input;

namespace AiTrader.Views;

public partial class RiskDisclosureDialog : Window
{
    public RiskDisclosureDialog()
    {
        InitializeComponent();
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
