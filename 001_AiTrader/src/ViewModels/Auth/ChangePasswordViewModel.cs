/*
 * Checks a password change locally and calls the auth client only after every check passes,
 * returning the client's flag and error unchanged.
 */
using AiTrader.Services;

namespace AiTrader.ViewModels.Auth;

internal sealed class ChangePasswordViewModel
{
    private readonly AuthApiClient _client;

    public ChangePasswordViewModel(AuthApiClient client) => _client = client;

    public async Task<(bool Ok, string? Error)> ChangePasswordAsync(
        string oldPassword,
        string newPassword,
        string confirmation)
    {
        if (string.IsNullOrEmpty(oldPassword)) return (false, "请输入旧密码");
        // The checks run in order and the first failure returns its message, so a short new
        // password is reported before a mismatch.
        if (newPassword.Length < 6) return (false, "新密码至少 6 位");
        if (newPassword != confirmation) return (false, "两次输入的新密码不一致");
        if (newPassword == oldPassword) return (false, "新密码不能与旧密码相同");
        return await _client.ChangePasswordAsync(oldPassword, newPassword);
    }
}
