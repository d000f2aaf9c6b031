/*
 * Resets a password using a phone number and an SMS code. To send a code, the window validates the
 * phone, requires a solved RegistrationPuzzleWindow, then calls
 * PasswordResetViewModel.SendCodeAsync; a 250 ms DispatcherTimer repaints the send button from
 * CooldownRemainingSeconds until it reaches zero. Submitting validates every field, calls
 * ResetAsync, and on success stores the returned username in ResetUsername and closes with
 * DialogResult true. The _busy flag, changed only through SetBusy, disables the form and blocks
 * sending, submitting and closing while a request is awaited.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.Services;
using AiTrader.ViewModels.Auth;
using Brushes = System.Windows.Media.Brushes;

namespace AiTrader.Views.Auth;

public partial class PasswordResetWindow : Window
{
    private readonly PasswordResetViewModel _viewModel;
    /// <summary>
    /// Ticks four times a second so the seconds shown stay close to the real cooldown;
    /// UpdateSendButton stops it once the cooldown reaches zero.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private bool _busy;

    public string? ResetUsername { get; private set; }

    public PasswordResetWindow(AuthApiClient client)
    {
        _viewModel = new PasswordResetViewModel(client);
        InitializeComponent();
        // Caps the height at the work area minus 16 pixels, but never below 300; for example, a
        // 1040-pixel work area gives a maximum of 1024.
        MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 16);
        _countdown.Tick += (_, _) => UpdateSendButton();
        Loaded += (_, _) => PhoneBox.Focus();
        Closed += (_, _) => _countdown.Stop();
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a request is running or a cooldown is still counting down.
        if (_busy || _viewModel.CooldownRemainingSeconds > 0) return;
        var phone = PhoneBox.Text.Trim();
        var error = RegistrationPhoneValidator.Validate(phone);
        if (error != null)
        {
            Show(error);
            return;
        }
        var puzzle = new RegistrationPuzzleWindow { Owner = this };
        // Stops if the puzzle was not solved or the phone text changed while the puzzle was open,
        // so a code is only sent to the number that was validated.
        if (puzzle.ShowDialog() != true || phone != PhoneBox.Text.Trim()) return;

        SetBusy(true);
        try
        {
            // Clearing the code box before each send keeps an earlier code from being submitted
            // with the new request.
            SmsCodeBox.Clear();
            var (ok, message) = await _viewModel.SendCodeAsync(phone);
            // The timer starts whenever the view model reports a cooldown, whether or not ok is
            // true.
            if (_viewModel.CooldownRemainingSeconds > 0) _countdown.Start();
            Show(message, ok);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var phone = PhoneBox.Text.Trim();
        var code = SmsCodeBox.Text.Trim();
        var newPassword = NewPasswordBox.Password;
        var validationError = PasswordResetViewModel.Validate(
            phone, code, newPassword, ConfirmPasswordBox.Password);
        if (validationError != null)
        {
            Show(validationError);
            return;
        }

        SetBusy(true);
        try
        {
            var (username, message) = await _viewModel.ResetAsync(phone, code, newPassword);
            // A null username means the reset failed; the return still passes through finally, so
            // _busy is cleared.
            if (username == null)
            {
                Show(message);
                return;
            }
            ResetUsername = username;
        }
        finally
        {
            SetBusy(false);
        }

        // Set after finally has cleared _busy, because OnClosing cancels any close while busy.
        DialogResult = true;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        FormPanel.IsEnabled = !busy;
        SubmitBtn.IsEnabled = !busy;
        UpdateSendButton();
    }

    private void UpdateSendButton()
    {
        var seconds = _viewModel.CooldownRemainingSeconds;
        SendCodeBtn.Content = _busy ? "请稍候…" : seconds > 0 ? $"{seconds} 秒后重发" : "获取验证码";
        // Enabled only when idle and the cooldown is zero; for example, with 30 seconds left the
        // button shows the countdown and stays disabled.
        SendCodeBtn.IsEnabled = !_busy && seconds == 0;
        if (seconds == 0) _countdown.Stop();
    }

    /// <summary>
    /// Any edit to the phone number throws away the entered code.
    /// </summary>
    private void PhoneBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // SmsCodeBox is created by XAML after PhoneBox, but TextChanged can run
        // during that initialization pass.
        SmsCodeBox?.Clear();
    }

    private void ContactAdmin_Click(object sender, RoutedEventArgs e)
    {
        DarkDialog.Info("请联系提供安装包的管理员或代理商，核验账号归属并协助重置密码。",
            "重置密码帮助", this);
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while busy; otherwise setting DialogResult false closes the dialog.
        if (!_busy) DialogResult = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Applies to every way of closing, including the title-bar button and a DialogResult set
        // in code.
        if (_busy) e.Cancel = true;
        base.OnClosing(e);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Show(string message, bool success = false)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "BrushSuccess" : "BrushDanger");
    }
}
