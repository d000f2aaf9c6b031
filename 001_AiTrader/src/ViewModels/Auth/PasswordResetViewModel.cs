/*
 * Drives a password reset by SMS: SendCodeAsync asks the auth client for a code and starts a local
 * countdown when the server returns one. Validate checks the form before ResetAsync passes it on
 * to the client.
 */
using System.Diagnostics;
using AiTrader.Services;

namespace AiTrader.ViewModels.Auth;

internal sealed class PasswordResetViewModel
{
    private readonly AuthApiClient _client;
    private readonly Stopwatch _elapsed;
    private int _cooldownSeconds;

    public PasswordResetViewModel(AuthApiClient client)
    {
        _client = client;
        _elapsed = new Stopwatch();
    }

    /// <summary>
    /// Whole elapsed seconds are truncated: with a 60 second cooldown and 25.7 s elapsed this gives
    /// 35, and it is clamped to 0 afterwards. Before any cooldown it is 0.
    /// </summary>
    public int CooldownRemainingSeconds =>
        Math.Max(0, _cooldownSeconds - (int)_elapsed.Elapsed.TotalSeconds);

    public async Task<(bool Ok, string Message)> SendCodeAsync(string phone)
    {
        var (ok, message, cooldown) = await _client.SendPasswordResetCodeAsync(phone);
        // Only a positive cooldown restarts the countdown; zero leaves any earlier countdown
        // running.
        if (cooldown > 0)
        {
            _cooldownSeconds = cooldown;
            _elapsed.Restart();
        }
        return (ok, message);
    }

    public Task<(string Username, string Error)> ResetAsync(
        string phone,
        string smsCode,
        string password) =>
        _client.ResetPasswordAsync(phone, smsCode, password);

    /// <summary>
    /// Returns the first failing check's message, or null when all pass, in the order phone, code,
    /// password length and confirmation.
    /// </summary>
    public static string? Validate(
        string phone,
        string smsCode,
        string password,
        string confirmation)
    {
        if (RegistrationPhoneValidator.Validate(phone) is { } phoneError)
            return phoneError;
        // char.IsAsciiDigit accepts only 0 to 9, so full-width digits fail this check.
        if (smsCode.Length != 6 || !smsCode.All(char.IsAsciiDigit))
            return "请输入 6 位短信验证码";
        if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
            return "新密码至少 6 个字符";
        if (password.Length > 256)
            return "新密码不能超过 256 个字符";
        if (password != confirmation)
            return "两次输入的新密码不一致";
        return null;
    }
}
