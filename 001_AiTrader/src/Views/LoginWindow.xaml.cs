/*
 * Modal login form that pre-fills the username and, when one is remembered, the stored password.
 * It sends the credentials through AuthApiClient and hands the outcome to the caller through
 * public flags rather than acting on it. A successful login saves the remember-password choice
 * into AppSettings before closing. The register and reset links also close with DialogResult true,
 * each setting its own flag, so the caller must read those flags and not only DialogResult.
 */
using System.Windows;
using AiTrader.Services;

namespace AiTrader.Views;

public partial class LoginWindow : Window
{
    private readonly AppSettings _settings;
    private readonly AuthApiClient _client;

    public bool LoginSucceeded { get; private set; }
    public bool GoToRegister { get; private set; }
    public bool GoToResetRequest { get; private set; }
    public bool MustChangePassword { get; private set; }
    public string Username { get; private set; } = "";
    public string LoggedInUsername { get; private set; } = "";

    public LoginWindow(AppSettings settings, AuthApiClient client, string? prefillUsername = null)
    {
        InitializeComponent();
        _settings = settings;
        _client = client;

        // A passed-in username wins over the saved one, and in that case the block below does not
        // restore the saved password either.
        UsernameBox.Text = prefillUsername ?? settings.Auth.Username;
        if (prefillUsername == null && settings.Auth.RememberPassword)
        {
            var pwd = CredentialProtector.Unprotect(settings.Auth.EncryptedPassword);
            // A null or empty result from Unprotect leaves the remember box unchecked and the
            // password box blank.
            if (!string.IsNullOrEmpty(pwd))
            {
                RememberBox.IsChecked = true;
                PasswordBox.Password = pwd;
            }
        }
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        await DoLoginAsync();
    }

    private async Task DoLoginAsync()
    {
        // The username is trimmed, but the password is taken exactly as typed, so leading or
        // trailing spaces stay part of it.
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(username)) { Show("请填写用户名"); return; }
        if (string.IsNullOrWhiteSpace(password)) { Show("请填写密码"); return; }

        SubmitBtn.IsEnabled = false;
        try
        {
            // result may be null even when ok is true; MustChangePassword then falls back to
            // false.
            var (ok, result, msg) = await _client.LoginAsync(username, password);
            if (ok)
            {
                // Runs only after a successful login, so a failed attempt never changes the stored
                // remember-password settings.
                PersistRememberPassword(password);
                MustChangePassword = result?.MustChangePassword ?? false;
                Username = username;
                LoggedInUsername = username;
                LoginSucceeded = true;
                DialogResult = true;
                Close();
            }
            else
            {
                Show(msg ?? "登录失败");
            }
        }
        finally
        {
            SubmitBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// A checked box stores the protected password, and an unchecked box clears both the flag and
    /// the stored value. Any exception from Save is caught and ignored, so the login still
    /// completes.
    /// </summary>
    private void PersistRememberPassword(string password)
    {
        if (RememberBox.IsChecked == true)
        {
            _settings.Auth.RememberPassword = true;
            _settings.Auth.EncryptedPassword = CredentialProtector.Protect(password);
        }
        else
        {
            _settings.Auth.RememberPassword = false;
            _settings.Auth.EncryptedPassword = "";
        }
        try { _settings.Save(); } catch { }
    }

    private void GoRegister_Click(object sender, RoutedEventArgs e)
    {
        GoToRegister = true;
        DialogResult = true;
        Close();
    }

    private void GoResetRequest_Click(object sender, RoutedEventArgs e)
    {
        GoToResetRequest = true;
        // Passes the typed, trimmed username to the caller, while LoggedInUsername and
        // LoginSucceeded keep their initial values on this path.
        Username = UsernameBox.Text.Trim();
        DialogResult = true;
        Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Show(string msg, bool success = false)
    {
        MessageText.Text = msg;
        MessageText.Foreground = success
            ? (System.Windows.Media.Brush)FindResource("BrushSuccess")
            : (System.Windows.Media.Brush)FindResource("BrushDanger");
    }
}
