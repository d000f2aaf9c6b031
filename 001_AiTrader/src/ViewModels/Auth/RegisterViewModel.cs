using System.Diagnostics;
using System.Text.RegularExpressions;
using AiTrader.Services;

namespace AiTrader.ViewModels.Auth;

internal sealed class RegisterViewModel
{
    // 邀请码与短信验证码都是 6 位数字
    private static readonly Regex SixDigitsPattern = new(@"^[0-9]{6}$", RegexOptions.Compiled);
    // 邮箱：任意本地部分 + 简单域名格式
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    // 用户名：只能包含英文和数字
    private static readonly Regex UsernamePattern = new(@"^[A-Za-z0-9]+$", RegexOptions.Compiled);
    // 密码：不能纯数字或纯字母
    private static readonly Regex DigitsOnlyPattern = new(@"^\d+$", RegexOptions.Compiled);
    private static readonly Regex LettersOnlyPattern = new(@"^[A-Za-z]+$", RegexOptions.Compiled);

    private readonly AuthApiClient _client;
    private readonly Stopwatch _elapsed = new();
    private int _cooldownSeconds;

    public RegisterViewModel(AuthApiClient client) => _client = client;

    /// <summary>
    /// Counts down from the last server-reported cooldown; before any send it is 0.
    /// </summary>
    public int CooldownRemainingSeconds =>
        Math.Max(0, _cooldownSeconds - (int)_elapsed.Elapsed.TotalSeconds);

    /// <summary>Checks before the puzzle and the code request; null when both fields are usable.</summary>
    public static string? ValidateCodeRequest(string phone, string invite)
    {
        if (RegistrationPhoneValidator.Validate(phone) is { } phoneError) return phoneError;
        if (!SixDigitsPattern.IsMatch(invite)) return "请填写 6 位数字邀请码";
        return null;
    }

    /// <summary>Checks run in form order and only the first failure is reported.</summary>
    public static string? ValidateForm(string username, string nickname, string password, string confirmation,
        string email, string phone, string invite, string smsCode)
    {
        if (string.IsNullOrWhiteSpace(username)) return "请填写用户名";
        if (username.Length < 3) return "用户名至少 3 个字符";
        if (username.Length > 64) return "用户名不能超过 64 个字符";
        if (!UsernamePattern.IsMatch(username)) return "用户名只能包含英文和数字";
        if (string.IsNullOrWhiteSpace(nickname)) return "请填写昵称";
        if (nickname.Length > 64) return "昵称不能超过 64 个字符";
        if (string.IsNullOrWhiteSpace(password)) return "请填写密码";
        if (password.Length < 6) return "密码至少 6 个字符";
        if (DigitsOnlyPattern.IsMatch(password) || LettersOnlyPattern.IsMatch(password))
            return "密码不能为纯数字或纯英文，请混合使用";
        if (password != confirmation) return "两次输入的密码不一致";
        if (string.IsNullOrWhiteSpace(email)) return "请填写邮箱";
        if (!EmailPattern.IsMatch(email)) return "邮箱格式不正确";
        if (RegistrationPhoneValidator.Validate(phone) is { } phoneError) return phoneError;
        if (string.IsNullOrEmpty(invite)) return "请联系管理员获取邀请码";
        if (!SixDigitsPattern.IsMatch(invite)) return "邀请码必须是 6 位数字";
        if (!SixDigitsPattern.IsMatch(smsCode)) return "请输入 6 位短信验证码";
        return null;
    }

    public async Task<(bool Ok, string? Error)> SendCodeAsync(string phone, string invite)
    {
        var (ok, message, cooldown) = await _client.SendRegistrationCodeAsync(phone, invite);
        // The cooldown counts on a refusal too, e.g. a code asked for again too early.
        if (cooldown > 0)
        {
            _cooldownSeconds = cooldown;
            _elapsed.Restart();
        }
        return (ok, ok ? null : message);
    }

    public async Task<(bool Ok, string? Error)> RegisterAsync(string username, string nickname, string password,
        string email, string phone, string invite, string smsCode)
    {
        var (ok, message) = await _client.RegisterAsync(username, password, nickname, email, phone,
            string.IsNullOrEmpty(invite) ? null : invite, smsCode);
        return (ok, ok ? null : message);
    }
}
