/*
 * Dialog that collects the old password and the new one twice, checks them locally, then asks
 * AuthApiClient to change the password and reports the outcome through DialogResult. In forced
 * mode the constructor swaps in a mandatory-change title and hint and hides the title-bar close
 * and cancel buttons, so submitting is the only on-screen way out. Every message goes to a single
 * text block, and Show picks its colour.
 */
using System.Windows;
using AiTrader.Services;

namespace AiTrader.Views;

public partial class ChangePasswordWindow : Window
{
    private readonly AuthApiClient _client;

    public ChangePasswordWindow(AuthApiClient client, bool forced = false)
    {
        InitializeComponent();
        _client = client;
        if (forced)
        {
            Title = TitleText.Text = "首次登录请修改密码";
            HintText.Text = "管理员已将您的密码重置为默认密码，请输入默认密码并设置新密码后方可进入。";
            HintText.Visibility = Visibility.Visible;
            TitleCloseBtn.Visibility = Visibility.Collapsed;
            CancelBtn.Visibility = Visibility.Collapsed;
        }
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        var oldPwd = OldPasswordBox.Password;
        var newPwd = NewPasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;

        // Checks run in order, and the first failure shows its message and stops. For example, a
        // new password "abc12" fails the 6-character rule before the confirmation is compared.
        if (string.IsNullOrEmpty(oldPwd)) { Show("请输入旧密码"); return; }
        if (newPwd.Length < 6) { Show("新密码至少 6 位"); return; }
        if (newPwd != confirm) { Show("两次输入的新密码不一致"); return; }
        if (newPwd == oldPwd) { Show("新密码不能与旧密码相同"); return; }

        // Disabled during the await so a second click cannot start a parallel request; the finally
        // re-enables it even if the call throws.
        SubmitBtn.IsEnabled = false;
        try
        {
            var (ok, msg) = await _client.ChangePasswordAsync(oldPwd, newPwd);
            if (ok)
            {
                Show("密码已修改", success: true);
                // Setting DialogResult to true before Close lets the caller of ShowDialog tell a
                // successful change from a cancel.
                DialogResult = true;
                Close();
            }
            else
            {
                // A null message from the client falls back to a generic failure text.
                Show(msg ?? "修改失败");
            }
        }
        finally
        {
            SubmitBtn.IsEnabled = true;
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
    }

    private void Show(string msg, bool success = false)
    {
        MessageText.Text = msg;
        MessageText.Foreground = success
            ? (System.Windows.Media.Brush)FindResource("BrushSuccess")
            : (System.Windows.Media.Brush)FindResource("BrushDanger");
    }
}
