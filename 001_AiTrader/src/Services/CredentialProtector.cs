/*
 * Round-trips the remembered password through Windows DPAPI tied to the current user, storing the
 * protected UTF-8 bytes as a Base64 string.
 */
using System.Security.Cryptography;
using System.Text;

namespace AiTrader.Services;

/// <summary>
/// 记住的登录密码：用 Windows 数据保护 API（当前用户范围）加密，以 Base64 存入 Auth.EncryptedPassword。
/// 没有该 API 的系统上不记住密码（Protect 返回空串），无法解开的值读作 null。
/// </summary>
public static class CredentialProtector
{
    public static string Protect(string password)
    {
        if (!OperatingSystem.IsWindows()) return "";
        // No extra entropy is passed, so only the user scope binds the blob; a null password is
        // stored as an empty one.
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    public static string? Unprotect(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted) || !OperatingSystem.IsWindows()) return null;
        try
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // 被改动或来自其他用户 / 机器的值：当作未记住。
            return null;
        }
    }
}
