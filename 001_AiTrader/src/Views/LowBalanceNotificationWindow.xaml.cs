/*
 * A non-modal notice with a title and a message. The recharge button appears only when a callback
 * is given, and clicking it closes the window before running the callback.
 */
using System.Windows;
using System.Windows.Input;

namespace AiTrader.Views;

/// <summary>余额偏低 / 不足提醒（非模态）；「去充值」执行调用方给的动作（如打开「我的账户」）并关闭。</summary>
public partial class LowBalanceNotificationWindow : Window
{
    private readonly Action? _onRecharge;

    public LowBalanceNotificationWindow(string title, string message, Action? onRecharge)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        _onRecharge = onRecharge;
        RechargeButton.Visibility = onRecharge is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Recharge_Click(object sender, RoutedEventArgs e)
    {
        Close();
        _onRecharge?.Invoke();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove works only while the left button is down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
