/*
 * Dialog that sends a code either for activation or for renewal, a choice fixed at construction.
 * On success it stores the returned expiry in VipExpiresAt, sets DialogResult to true and closes,
 * so the caller reads VipExpiresAt after a true dialog result. Failures show the server error, or
 * a default message, in red and leave the dialog open.
 */
using System.Windows;
using System.Windows.Input;
using AiTrader.Services;

namespace AiTrader.Views;

public partial class ActivateWindow : Window
{
    private readonly AuthApiClient _client;
    private readonly bool _renewal;
    public DateTime? VipExpiresAt { get; private set; }

    public ActivateWindow(AuthApiClient client, bool renewal = false)
    {
        InitializeComponent();
        _client = client;
        _renewal = renewal;
        Title = renewal ? "续费" : "激活";
        SubmitBtn.Content = renewal ? "续费" : "激活";
        TitleText.Text = renewal ? "续费 VIP" : "激活 VIP";
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        // Null text becomes empty, and blank or whitespace-only input is rejected before any
        // request is made.
        var code = CodeBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(code)) { Show("请输入激活码", false); return; }
        // Disabled while awaiting so a second click can't send the code twice; the finally block
        // re-enables it even if the call throws.
        SubmitBtn.IsEnabled = false;
        try
        {
            var (ok, exp, err) = _renewal
                ? await _client.RenewVipAsync(code)
                : await _client.ActivateAsync(code);
            if (ok)
            {
                VipExpiresAt = exp;
                Show("激活成功", true);
                DialogResult = true;
                Close();
            }
            else Show(err ?? "激活失败", false);
        }
        finally { SubmitBtn.IsEnabled = true; }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    /// <summary>
    /// Resolves the colour by resource key each time; FindResource throws if the key is not
    /// defined.
    /// </summary>
    private void Show(string msg, bool success = false)
    {
        MessageText.Text = msg;
        MessageText.Foreground = success
            ? (System.Windows.Media.Brush)FindResource("BrushSuccess")
            : (System.Windows.Media.Brush)FindResource("BrushDanger");
    }
}
