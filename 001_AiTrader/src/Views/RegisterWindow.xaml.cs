/*
 * Registration form that validates every field locally, requests an SMS code after a puzzle
 * dialog, and submits the account through AuthApiClient. The invite code is read from
 * DealerChannel at construction; if that read throws, _channelFailed disables submit and send for
 * the rest of the window's life. SetBusy and UpdateSendButton share _busy, _channelFailed and the
 * cooldown state, and they keep the send button's text and enabled state consistent. A Stopwatch
 * measures the cooldown the server returns, while a 250 ms DispatcherTimer only refreshes the
 * button.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AiTrader.Services;

namespace AiTrader.Views;

public partial class RegisterWindow : Window
{
    private readonly AuthApiClient _client;
    /// <summary>
    /// Each tick only redraws the button. The remaining time comes from _elapsed, so late or
    /// skipped ticks do not skew the countdown.
    /// </summary>
    private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly Stopwatch _elapsed = new();
    /// <summary>
    /// Cooldown length in seconds from the last send reply; combined with _elapsed it gives the
    /// remaining wait.
    /// </summary>
    private int _cooldownSeconds;
    private bool _busy;
    /// <summary>
    /// Set only when the invite code cannot be read, and nothing clears it afterwards.
    /// </summary>
    private bool _channelFailed;

    /// <summary>
    /// Also reused to check the SMS code, which must likewise be exactly six digits.
    /// </summary>
    private static readonly Regex InviteCodePattern = new(@"^[0-9]{6}$", RegexOptions.Compiled);
    // 邮箱：任意本地部分 + 简单域名格式
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    // 用户名：只能包含英文和数字
    private static readonly Regex UsernamePattern = new(@"^[A-Za-z0-9]+$", RegexOptions.Compiled);
    // 密码：不能纯数字或纯字母
    private static readonly Regex DigitsOnlyPattern = new(@"^\d+$", RegexOptions.Compiled);
    private static readonly Regex LettersOnlyPattern = new(@"^[A-Za-z]+$", RegexOptions.Compiled);

    public bool GoToLogin { get; private set; }
    public string? RegisteredUsername { get; private set; }

    public RegisterWindow(AuthApiClient client)
    {
        InitializeComponent();
        _client = client;
        // Limits the height to the work area minus 16 units, but never below 300.
        MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 16);

        _countdown.Tick += (_, _) => UpdateSendButton();
        Closed += (_, _) => _countdown.Stop();
        // Editing the phone or invite code clears any entered SMS code, because that code was
        // requested for the values present at send time.
        PhoneBox.TextChanged += (_, _) => SmsCodeBox.Clear();
        InviteCodeBox.TextChanged += (_, _) => SmsCodeBox.Clear();

        try
        {
            // A non-null code locks the box. A null code leaves the box editable and shows the
            // prompt to obtain one.
            var dealerInviteCode = DealerChannel.LoadInviteCode();
            InviteCodeBox.Text = dealerInviteCode ?? "";
            InviteCodeBox.IsReadOnly = dealerInviteCode != null;
            if (dealerInviteCode == null) Show("请联系管理员获取邀请码");
        }
        catch (Exception ex)
        {
            // SetBusy and UpdateSendButton also check _channelFailed, so these buttons stay
            // disabled from here on.
            InviteCodeBox.IsReadOnly = true;
            _channelFailed = true;
            SubmitBtn.IsEnabled = false;
            SendCodeBtn.IsEnabled = false;
            Show("无法读取安装包邀请码：" + ex.Message);
        }
    }

    private async void SubmitBtn_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var nickname = NicknameBox.Text.Trim();
        var pwd = PasswordBox.Password;
        var confirm = ConfirmPasswordBox.Password;
        var email = EmailBox.Text.Trim();
        var phone = PhoneBox.Text.Trim();
        var invite = InviteCodeBox.Text.Trim();
        string? inviteOrNull = string.IsNullOrEmpty(invite) ? null : invite;

        // Checks run top to bottom, and the first failure shows its message and returns. For
        // example, username "ab" stops at the 3-character rule before the pattern is tried.
        if (string.IsNullOrWhiteSpace(username)) { Show("请填写用户名"); return; }
        if (username.Length < 3) { Show("用户名至少 3 个字符"); return; }
        if (username.Length > 64) { Show("用户名不能超过 64 个字符"); return; }
        if (!UsernamePattern.IsMatch(username)) { Show("用户名只能包含英文和数字"); return; }
        if (string.IsNullOrWhiteSpace(nickname)) { Show("请填写昵称"); return; }
        if (nickname.Length > 64) { Show("昵称不能超过 64 个字符"); return; }
        if (string.IsNullOrWhiteSpace(pwd)) { Show("请填写密码"); return; }
        if (pwd.Length < 6) { Show("密码至少 6 个字符"); return; }
        // Rejects all-digit or all-letter passwords. "123456" and "abcdef" fail, while "abc123"
        // and "!!!!!!" pass because they match neither pattern.
        if (DigitsOnlyPattern.IsMatch(pwd) || LettersOnlyPattern.IsMatch(pwd)) { Show("密码不能为纯数字或纯英文，请混合使用"); return; }
        if (pwd != confirm) { Show("两次输入的密码不一致"); return; }
        if (string.IsNullOrWhiteSpace(email)) { Show("请填写邮箱"); return; }
        if (!EmailPattern.IsMatch(email)) { Show("邮箱格式不正确"); return; }
        var phoneError = RegistrationPhoneValidator.Validate(phone);
        if (phoneError != null) { Show(phoneError); return; }
        if (inviteOrNull == null) { Show("请联系管理员获取邀请码"); return; }
        if (!InviteCodePattern.IsMatch(inviteOrNull)) { Show("邀请码必须是 6 位数字"); return; }
        var smsCode = SmsCodeBox.Text.Trim();
        if (!InviteCodePattern.IsMatch(smsCode)) { Show("请输入 6 位短信验证码"); return; }

        SetBusy(true);
        try
        {
            var (ok, msg) = await _client.RegisterAsync(username, pwd, nickname, email, phone, inviteOrNull, smsCode);
            // The window may have been closed during the await; if it is no longer loaded, no
            // result is set and no message is shown.
            if (!IsLoaded) return;
            if (ok)
            {
                RegisteredUsername = username;
                GoToLogin = true;
                DialogResult = true;
                Close();
            }
            else
            {
                Show(msg ?? "注册失败");
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a request is running or after the invite code could not be read.
        if (_busy || _channelFailed) return;
        var phone = PhoneBox.Text.Trim();
        var invite = InviteCodeBox.Text.Trim();
        var phoneError = RegistrationPhoneValidator.Validate(phone);
        if (phoneError != null) { Show(phoneError); return; }
        if (!InviteCodePattern.IsMatch(invite)) { Show("请填写 6 位数字邀请码"); return; }
        var puzzle = new RegistrationPuzzleWindow { Owner = this };
        if (!(puzzle.ShowDialog() ?? false)) return;
        // Sends nothing if the phone or invite text no longer matches the values that were
        // validated before the puzzle.
        if (phone != PhoneBox.Text.Trim() || invite != InviteCodeBox.Text.Trim()) return;

        SetBusy(true);
        Show("正在发送验证码…", true);
        try
        {
            var (ok, msg, cooldown) = await _client.SendRegistrationCodeAsync(phone, invite);
            if (!IsLoaded) return;
            // A positive cooldown starts the countdown even when sending failed. For example, a
            // cooldown of 60 restarts the stopwatch, and the button counts down from 60.
            if (cooldown > 0) { _cooldownSeconds = cooldown; _elapsed.Restart(); _countdown.Start(); }
            Show(ok ? "验证码已发送，5 分钟内有效" : (msg ?? "发送失败，请稍后重试"), ok);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        FormPanel.IsEnabled = !busy;
        // Submit stays disabled after a channel failure even when the form is not busy.
        SubmitBtn.IsEnabled = !busy && !_channelFailed;
        UpdateSendButton();
    }

    private void UpdateSendButton()
    {
        // Whole seconds left, clamped at 0. With a cooldown of 60 and 12.7 s elapsed, (int)12.7 is
        // 12, so the button reads 48.
        var remaining = Math.Max(0, _cooldownSeconds - (int)_elapsed.Elapsed.TotalSeconds);
        SendCodeBtn.Content = _busy ? "请稍候…" : remaining > 0 ? $"{remaining} 秒后重发" : "获取验证码";
        SendCodeBtn.IsEnabled = !_busy && !_channelFailed && remaining == 0;
        // Stops the timer once the wait is over. This also happens when no cooldown was ever set,
        // because remaining is then 0.
        if (remaining == 0) _countdown.Stop();
    }

    private void GoLogin_Click(object sender, RoutedEventArgs e)
    {
        // Switches to login without registering, so RegisteredUsername stays null on this path.
        GoToLogin = true;
        DialogResult = true;
        Close();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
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
