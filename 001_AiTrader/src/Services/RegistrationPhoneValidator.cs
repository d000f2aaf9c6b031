/*
 * Checks a trimmed registration phone number. It returns null when the number is an optional +86
 * followed by 1 and ten digits, and a Chinese message otherwise.
 */
using System.Text.RegularExpressions;

namespace AiTrader.Services;

/// <summary>中国大陆手机号校验,允许带 +86 前缀。</summary>
public static class RegistrationPhoneValidator
{
    /// <summary>
    /// \A and \z anchor the whole string, so inner spaces, hyphens or extra digits fail.
    /// </summary>
    private static readonly Regex PhonePattern = new(@"\A(?:\+86)?1[0-9]{10}\z", RegexOptions.Compiled);

    public static string? Validate(string? phone)
    {
        var normalized = phone?.Trim() ?? "";
        if (normalized.Length == 0)
            return "请填写手机号";
        if (!PhonePattern.IsMatch(normalized))
            return "手机号格式不正确，请输入 1 开头的 11 位数字，可加 +86 前缀";
        return null;
    }
}
