using System.Diagnostics;
using AiTrader.Services;

namespace AiTrader.ViewModels.Auth;

internal sealed class PhoneBindingViewModel
{
    private readonly AuthApiClient _client;
    private readonly Stopwatch _elapsed = new();
    private int _cooldownSeconds;

    /// <summary>
    /// Replacing an already bound phone needs the current password; a first binding does not.
    /// </summary>
    public PhoneBindingViewModel(AuthApiClient client, bool replacing)
    {
        _client = client;
        RequiresPassword = replacing;
    }

    public bool RequiresPassword { get; }

    /// <summary>
    /// Counts down from the last server-reported cooldown; before any send it is 0.
    /// </summary>
    public int CooldownRemainingSeconds =>
        Math.Max(0, _cooldownSeconds - (int)_elapsed.Elapsed.TotalSeconds);

    /// <summary>Checks before the puzzle and the code request; null when the send may go ahead.</summary>
    public string? ValidateRequest(string phone, string? currentPassword)
    {
        if (RequiresPassword && string.IsNullOrEmpty(currentPassword)) return "请输入当前密码";
        return RegistrationPhoneValidator.Validate(phone);
    }

    public async Task<(bool Ok, string Message)> SendCodeAsync(string phone, string? currentPassword)
    {
        var (ok, message, cooldown) = await _client.SendPhoneBindingCodeAsync(
            phone, RequiresPassword ? currentPassword : null);
        // The cooldown counts on a refusal too, e.g. a code asked for again too early.
        if (cooldown > 0)
        {
            _cooldownSeconds = cooldown;
            _elapsed.Restart();
        }
        return (ok, message);
    }

    /// <summary>Validates the whole form first; the server is called only when every check passes.</summary>
    public async Task<(bool Ok, string Message)> SaveAsync(string phone, string smsCode, string? currentPassword)
    {
        if (ValidateRequest(phone, currentPassword) is { } error) return (false, error);
        // Exactly six ASCII digits, as on the other SMS forms.
        if (smsCode.Length != 6 || !smsCode.All(char.IsAsciiDigit)) return (false, "请输入 6 位短信验证码");
        var (ok, serverError) = await _client.BindPhoneAsync(phone, smsCode, RequiresPassword ? currentPassword : null);
        if (!ok) return (false, serverError ?? "绑定失败，请稍后重试");
        return (true, RequiresPassword ? "手机号已重置" : "手机号已绑定");
    }
}
