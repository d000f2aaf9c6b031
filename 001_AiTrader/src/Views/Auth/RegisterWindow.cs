/*
 * Runs the registration dialog. The invite code comes from DealerChannel at construction, and a
 * read failure disables submit and sending for the window's lifetime. Sending an SMS code needs
 * form validation, then a solved puzzle dialog, then a view model call whose cooldown a 250 ms
 * timer shows on the send button. Submitting validates the whole form and calls RegisterAsync.
 * Callers read GoToLogin and RegisteredUsername after the dialog closes.
 */
using AiTrader.ViewModels.Auth;
using AiTrader.Services;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace AiTrader.Views.Auth
{
    public partial class RegisterWindow : Window
    {
        /// <summary>
        /// The timer only redraws the send button from the view model's remaining cooldown. It
        /// stops once that reaches zero or the window closes.
        /// </summary>
        private readonly RegisterViewModel _viewModel; private readonly DispatcherTimer _countdown = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// _busy is true while a request is awaited. _channelFailed is set only when reading the
        /// invite code throws, and it keeps both action buttons disabled.
        /// </summary>
        private bool _busy; private bool _channelFailed;
        public bool GoToLogin { get; private set; }
        public string? RegisteredUsername { get; private set; }

        public RegisterWindow(AuthApiClient client)
        {
            InitializeComponent();
            _viewModel = new RegisterViewModel(client);
            // 限制窗口高度至屏幕工作区内，避免注册信息多了以后主按钮掉出可视区还按不到
            MaxHeight = System.Math.Max(300, SystemParameters.WorkArea.Height - 16);
            _countdown.Tick += (_, _) => UpdateSendButton();
            Closed += (_, _) => _countdown.Stop();
            // Editing the phone or invite clears the SMS code, so a code requested for the earlier
            // pair is not submitted with new values.
            PhoneBox.TextChanged += (_, _) => SmsCodeBox.Clear();
            InviteCodeBox.TextChanged += (_, _) => SmsCodeBox.Clear();
            try
            {
                var code = DealerChannel.LoadInviteCode();
                // A non-null code locks the box read-only, while null leaves it empty and
                // editable.
                InviteCodeBox.Text = code ?? string.Empty; InviteCodeBox.IsReadOnly = code != null;
                if (code == null) Show("请联系管理员获取邀请码");
            }
            catch (System.Exception ex)
            {
                InviteCodeBox.IsReadOnly = true; _channelFailed = true; SubmitBtn.IsEnabled = false; SendCodeBtn.IsEnabled = false;
                Show("无法读取安装包邀请码：" + ex.Message);
            }
        }

        private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
        {
            var username = UsernameBox.Text.Trim(); var nickname = NicknameBox.Text.Trim();
            var password = PasswordBox.Password; var confirm = ConfirmPasswordBox.Password;
            var email = EmailBox.Text.Trim(); var phone = PhoneBox.Text.Trim(); var invite = InviteCodeBox.Text.Trim(); var smsCode = SmsCodeBox.Text.Trim();

            var validation = RegisterViewModel.ValidateForm(username, nickname, password, confirm, email, phone, invite, smsCode);
            if (validation != null) { Show(validation); return; }

            SetBusy(true);
            try
            {
                var (ok, error) = await _viewModel.RegisterAsync(username, nickname, password, email, phone, invite, smsCode);
                // The window may close while the request is awaited. In that case nothing more is
                // shown, though the finally block still resets the busy state.
                if (!IsLoaded) return;
                if (ok)
                {
                    RegisteredUsername = username;
                    GoToLogin = true;
                    // A successful registration records the username and sets GoToLogin, so the
                    // caller can continue to login with it.
                    DialogResult = true;
                    Close();
                    return;
                }
                Show(error ?? "注册失败");
            }
            finally { SetBusy(false); }
        }

        private async void SendCode_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _channelFailed) return;
            var phone = PhoneBox.Text.Trim(); var invite = InviteCodeBox.Text.Trim();
            var validation = RegisterViewModel.ValidateCodeRequest(phone, invite);
            if (validation != null) { Show(validation); return; }
            var puzzle = new RegistrationPuzzleWindow { Owner = this };
            // Only a puzzle that returns true goes on. Cancel or Escape give false and send
            // nothing.
            if (puzzle.ShowDialog() != true) return;
            // 验证期间用户若改过手机号或邀请码，发送会携带新值，静默丢弃陈旧结果
            if (phone != PhoneBox.Text.Trim() || invite != InviteCodeBox.Text.Trim()) return;
            SetBusy(true); Show("正在发送验证码…", success: true);
            try
            {
                var (ok, error) = await _viewModel.SendCodeAsync(phone, invite);
                if (!IsLoaded) return;
                // The countdown starts whenever the view model reports a cooldown, even after a
                // failed send.
                if (_viewModel.CooldownRemainingSeconds > 0) _countdown.Start();
                Show(ok ? "验证码已发送，5 分钟内有效" : (error ?? "发送失败，请稍后重试"), success: ok);
            }
            finally { SetBusy(false); }
        }

        private void SetBusy(bool busy)
        {
            // The submit button stays disabled while busy or after a channel failure. The send
            // button's state is recomputed from the cooldown.
            _busy = busy; FormPanel.IsEnabled = !busy; SubmitBtn.IsEnabled = !busy && !_channelFailed; UpdateSendButton();
        }

        private void UpdateSendButton()
        {
            var seconds = _viewModel.CooldownRemainingSeconds;
            SendCodeBtn.Content = _busy ? "请稍候…" : seconds > 0 ? $"{seconds} 秒后重发" : "获取验证码";
            SendCodeBtn.IsEnabled = !_busy && !_channelFailed && seconds == 0;
            // The timer stops itself here once the cooldown reaches zero, for example after
            // counting down from 60.
            if (seconds == 0) _countdown.Stop();
        }

        private void GoLogin_Click(object sender, RoutedEventArgs e)
        {
            GoToLogin = true; DialogResult = true; Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false; Close();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false; Close();
        }
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Show(string msg, bool success = false)
        {
            MessageText.Text = msg;
            MessageText.Foreground = (System.Windows.Media.Brush)(success ? FindResource("BrushSuccess") : FindResource("BrushDanger"));
        }
    }
}
