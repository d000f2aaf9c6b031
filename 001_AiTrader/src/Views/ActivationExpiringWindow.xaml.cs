/*
 * Notice window that puts the given number of remaining days into its message, closes on its
 * button, and drags by the title bar with the left button.
 */
using System.Windows;
using System.Windows.Input;

namespace AiTrader.Views;

public partial class ActivationExpiringWindow : Window
{
    public ActivationExpiringWindow(int daysLeft)
    {
        InitializeComponent();
        MessageText.Text = $"您的激活剩余 {daysLeft} 天，请及时续费，以免影响 AI 分析与自动交易。";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
