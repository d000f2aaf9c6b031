/*
 * Collects a username with an optional contact and reason and submits them through
 * RequestPasswordResetAsync. The outcome is shown in MessageText. After the dialog closes, the
 * caller reads GoToLogin and RequestedUsername.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AiTrader.Services;

namespace AiTrader.Views;

public partial class ResetRequestWindow : Window
{
    private readonly AuthApiClient _client;

    public bool GoToLogin { get; private set; }
    public string? RequestedUsername { get; private set; }

    public ResetRequestWindow(AuthApiClient client, string? prefillUsername = null)
    {
        InitializeComponent();
        _client = client;
        UsernameBox.Text = prefillUsername ?? "";
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var contact  = ContactBox.Text.Trim();
        var reason   = ReasonBox.Text.Trim();
        // Blank optional fields are sent as null rather than as empty strings.
        var contactVal = string.IsNullOrEmpty(contact) ? null : contact;
        var reasonVal  = string.IsNullOrEmpty(reason) ? null : reason;

        if (string.IsNullOrWhiteSpace(username)) { Show("请填写用户名"); return; }

        // Disabled while awaiting to block duplicate submits; it is re-enabled only on failure.
        SubmitBtn.IsEnabled = false;
        try
        {
            var (ok, serverMsg, msg) = await _client.RequestPasswordResetAsync(username, contactVal, reasonVal);
            if (ok)
            {
                // The server's message is preferred over the fixed text. Hiding the button
                // afterwards stops the same request from being sent again.
                Show(serverMsg ?? "重置申请已提交，请联系管理员审核。", true);
                RequestedUsername = username;
                SubmitBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                Show(msg ?? "提交失败");
                SubmitBtn.IsEnabled = true;
            }
        }
        catch
        {
            // Any exception leaves the form usable for another try.
            Show("提交失败");
            SubmitBtn.IsEnabled = true;
        }
    }

    private void GoLogin_Click(object sender, RoutedEventArgs e)
    {
        // The flag tells the caller to open the login view, as distinct from a plain close.
        GoToLogin = true;
        DialogResult = true;
        Close();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Show(string msg, bool success = false)
    {
        MessageText.Text = msg;
        MessageText.Foreground = success
            ? (System.Windows.Media.Brush)FindResource("BrushSuccess")
            : (System.Windows.Media.Brush)FindResource("BrushDanger");
    }
}
