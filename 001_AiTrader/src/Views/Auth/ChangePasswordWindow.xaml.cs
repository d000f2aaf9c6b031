/*
 * Runs a dialog that collects the old password, the new password and its confirmation, passes them
 * to ChangePasswordViewModel, and reports through DialogResult whether the change went through
 * (true) or the user backed out (false). When forced is set, the constructor retitles the window,
 * shows a hint and hides both the title-bar close button and the cancel button, so submitting is
 * the only visible way out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AiTrader.Services;
using AiTrader.ViewModels.Auth;
using Brushes = System.Windows.Media.Brushes;

namespace AiTrader.Views.Auth;

public partial class ChangePasswordWindow : Window
{
    private readonly ChangePasswordViewModel _viewModel;

    public ChangePasswordWindow(AuthApiClient client, bool forced = false)
    {
        InitializeComponent();
        _viewModel = new ChangePasswordViewModel(client);

        if (forced)
        {
            Title = "首次登录请修改密码";
            TitleText.Text = "首次登录请修改密码";
            HintText.Text = "管理员已将您的密码重置为默认密码，请输入默认密码并设置新密码后方可进入。";
            HintText.Visibility = Visibility.Visible;
            TitleCloseBtn.Visibility = Visibility.Collapsed;
            CancelBtn.Visibility = Visibility.Collapsed;
        }
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        var oldPassword = OldPasswordBox.Password;
        var newPassword = NewPasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;

        // Keeping the button disabled during the await stops a double click from sending a second
        // request; the finally block turns it back on even if the view model throws.
        SubmitBtn.IsEnabled = false;
        try
        {
            var (ok, message) = await _viewModel.ChangePasswordAsync(oldPassword, newPassword, confirm);
            if (ok)
            {
                Show("密码已修改", success: true);
                DialogResult = true;
                Close();
                return;
            }
            // A null message from the view model falls back to a generic failure text, and the
            // dialog stays open for another try.
            Show(message ?? "修改失败");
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

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    /// <summary>
    /// Success messages use the BrushSuccess resource and all others BrushDanger; FindResource
    /// throws if a key cannot be found.
    /// </summary>
    private void Show(string msg, bool success = false)
    {
        MessageText.Text = msg;
        MessageText.Foreground = success
            ? (System.Windows.Media.Brush)FindResource("BrushSuccess")
            : (System.Windows.Media.Brush)FindResource("BrushDanger");
    }
}
