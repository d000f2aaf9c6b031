/*
 * Runs a login dialog whose public flags tell the caller what happened after it closes: a
 * successful login, a request to register, a request to reset the password, or a cancel with
 * DialogResult false. The constructor prefills the identifier and any remembered password from
 * LoginViewModel. DoLoginAsync sends the credentials and, on success, saves the remember-password
 * choice and copies MustChangePassword and Username from the result. Register and reset also close
 * with DialogResult true, so callers must read the flags to tell them apart from a real login.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AiTrader.Services;
using AiTrader.ViewModels.Auth;
using Brushes = System.Windows.Media.Brushes;

namespace AiTrader.Views.Auth;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;

    /// <summary>
    /// Set only by a successful DoLoginAsync; it stays false after register, reset or cancel.
    /// </summary>
    public bool LoginSucceeded { get; private set; }
    public bool GoToRegister { get; private set; }
    public bool GoToResetPassword { get; private set; }
    public bool MustChangePassword { get; private set; }
    /// <summary>
    /// After a login this holds the returned username. After a reset request it holds the trimmed
    /// identifier the user typed, for the caller to pass on.
    /// </summary>
    public string Username { get; private set; } = "";
    public string LoggedInUsername { get; private set; } = "";

    public LoginWindow(AppSettings settings, AuthApiClient client, string? prefillUsername = null, bool passwordResetSucceeded = false)
    {
        InitializeComponent();
        _viewModel = new LoginViewModel(settings, client);

        IdentifierBox.Text = _viewModel.GetInitialUsername(prefillUsername);
        // A non-empty remembered password ticks the remember box and fills the password field;
        // otherwise both keep their XAML defaults.
        var remembered = _viewModel.GetRememberedPassword(prefillUsername);
        if (!string.IsNullOrEmpty(remembered))
        {
            RememberBox.IsChecked = true;
            PasswordBox.Password = remembered;
        }

        if (passwordResetSucceeded)
            Show("密码已重置，请使用新密码登录。", success: true);
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        await DoLoginAsync();
    }

    private async Task DoLoginAsync()
    {
        // The identifier is trimmed, but the password is passed exactly as typed.
        var username = IdentifierBox.Text.Trim();
        var password = PasswordBox.Password;

        SubmitBtn.IsEnabled = false;
        try
        {
            var (result, message) = await _viewModel.LoginAsync(username, password);
            // A null result means the login failed, and the view model's message is shown instead.
            if (result != null)
            {
                // The remember-password choice is saved only after a successful login, with the
                // password that was actually accepted.
                _viewModel.PersistRememberPassword(password, RememberBox.IsChecked == true);
                MustChangePassword = result.MustChangePassword;
                Username = result.Username;
                LoggedInUsername = result.Username;
                LoginSucceeded = true;
                DialogResult = true;
                Close();
                return;
            }
            // A null message falls back to a generic failure text.
            Show(message ?? "登录失败");
        }
        finally
        {
            SubmitBtn.IsEnabled = true;
        }
    }

    private void GoRegister_Click(object sender, RoutedEventArgs e)
    {
        GoToRegister = true;
        DialogResult = true;
        Close();
    }

    private void GoResetPassword_Click(object sender, RoutedEventArgs e)
    {
        GoToResetPassword = true;
        // Passes the typed identifier on so the reset flow can be prefilled; it may be empty.
        Username = IdentifierBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Success text uses the BrushSuccess resource and errors use BrushDanger.
    /// </summary>
    private void Show(string msg, bool success = false)
    {
        MessageText.Text = msg;
        MessageText.Foreground = success
            ? (System.Windows.Media.Brush)FindResource("BrushSuccess")
            : (System.Windows.Media.Brush)FindResource("BrushDanger");
    }
}
