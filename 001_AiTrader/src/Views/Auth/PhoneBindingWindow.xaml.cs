/*
 * Binds a new phone number to the account, or replaces the current one, through
 * PhoneBindingViewModel, which is also the XAML DataContext. When the view model reports
 * RequiresPassword, the current password is read and sent with both the code request and the save,
 * and focus starts in the password box instead of the phone box. Sending a code means validating
 * the input, solving a puzzle, then sending, and a 250 ms timer refreshes the send button from
 * CooldownRemainingSeconds. Submitting calls SaveAsync and closes with DialogResult true only on
 * success; _busy, changed only through SetBusy, locks the form and blocks closing while a request
 * runs.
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

public partial class PhoneBindingWindow : Window
{
    private readonly PhoneBindingViewModel _viewModel;
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private bool _busy;

    public PhoneBindingWindow(AuthApiClient client, bool replacing)
    {
        _viewModel = new PhoneBindingViewModel(client, replacing);
        InitializeComponent();
        // Assigned after InitializeComponent, so XAML bindings are resolved against this view
        // model.
        DataContext = _viewModel;
        _countdown.Tick += (_, _) => UpdateSendButton();
        Loaded += (_, _) =>
        {
            if (_viewModel.RequiresPassword) CurrentPasswordBox.Focus();
            else PhoneBox.Focus();
        };
        Closed += (_, _) => _countdown.Stop();
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _viewModel.CooldownRemainingSeconds > 0) return;
        var phone = PhoneBox.Text.Trim();
        // Without a required password, null is passed instead of the box contents.
        var password = _viewModel.RequiresPassword ? CurrentPasswordBox.Password : null;
        // The phone and the optional password are both checked before any puzzle is shown.
        var error = _viewModel.ValidateRequest(phone, password);
        if (error != null)
        {
            ShowMessage(error);
            return;
        }

        // A fresh drag puzzle is mandatory on every send and resend.
        var puzzle = new RegistrationPuzzleWindow { Owner = this };
        if (puzzle.ShowDialog() != true) return;

        SetBusy(true);
        try
        {
            SmsCodeBox.Clear();
            var (ok, message) = await _viewModel.SendCodeAsync(phone, password);
            // The timer starts whenever a cooldown is reported, whatever ok says; UpdateSendButton
            // stops it at zero.
            if (_viewModel.CooldownRemainingSeconds > 0) _countdown.Start();
            ShowMessage(message, ok);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            // No local validation runs before submitting; SaveAsync does all the checks and
            // returns the message shown on failure.
            var (ok, message) = await _viewModel.SaveAsync(
                PhoneBox.Text.Trim(), SmsCodeBox.Text.Trim(),
                _viewModel.RequiresPassword ? CurrentPasswordBox.Password : null);
            if (!ok)
            {
                ShowMessage(message);
                return;
            }
        }
        finally
        {
            SetBusy(false);
        }
        // Reached only on success and after finally has cleared _busy, so OnClosing lets the
        // dialog close.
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
        // Priority order is the busy text, then the countdown with the remaining seconds, then the
        // default label.
        SendCodeBtn.Content = _busy ? "请稍候…" : seconds > 0 ? $"{seconds} 秒后重发" : "获取验证码";
        // For example, idle with 5 seconds left gives a disabled button; it becomes enabled only
        // at zero.
        SendCodeBtn.IsEnabled = !_busy && seconds == 0;
        if (seconds == 0) _countdown.Stop();
    }

    private void PhoneBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // XAML can raise this while the fields are being constructed, before the
        // sibling named fields have been assigned.
        SmsCodeBox?.Clear();
        // Clearing the status text drops feedback that referred to the previous number.
        if (MessageText is not null) MessageText.Text = "";
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a request is running; otherwise setting DialogResult false closes the
        // dialog.
        if (!_busy) DialogResult = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Never discard the in-flight request result.
        if (_busy) e.Cancel = true;
        base.OnClosing(e);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void ShowMessage(string message, bool success = false)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "BrushSuccess" : "BrushDanger");
    }
}
