/*
 * Decides whether a publisher's unsubscribe must be refused because its own follower is
 * auto-following one of the codes being withdrawn.
 */
namespace AiTrader.Services;

/// <summary>
/// 发布人取消订阅时的自订阅保护:发布人开着“自动跟随”并以自己的发布码
/// 长连信号时,撤回该发布码会让本机跟随端退订自己。所以发布人发起取消
/// 订阅且满足以下条件时必须被阻止:
///   1. 发布人跟随端的自动跟随处于开启状态;
///   2. 发布人跟随端正连着的上游信号码 == 要撤回的发布码 (自己订阅自己)。
/// </summary>
public static class PublisherUnsubscribeGuard
{
    /// <summary>returnsTrue = 自订阅保护命中、必须阻止取消订阅。Follow 端关闭、未在
    /// 连接任何上游信号、或所连信号码与被撤回码不同时均返回 false(允许取消)。</summary>
    public static bool IsBlocked(bool followEnabled, string? followShareCode, IEnumerable<string?> publisherSignalCodes)
    {
        if (!followEnabled || string.IsNullOrWhiteSpace(followShareCode))
        {
            return false;
        }
        // Both sides are trimmed and compared ignoring case, so " ab12 " matches "AB12". Null
        // codes never match, and an empty code list returns false.
        var target = followShareCode.Trim();
        return publisherSignalCodes.Any(code =>
            string.Equals(code?.Trim(), target, StringComparison.OrdinalIgnoreCase));
    }
}
