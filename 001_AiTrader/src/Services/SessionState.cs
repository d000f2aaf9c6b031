/*
 * Raises Unauthorized at most once: Interlocked.Exchange returns the previous flag, so only the
 * first caller sees 0. No member here resets it.
 */
namespace AiTrader.Services;

/// <summary>
/// 会话失效广播。同一事件只广播一次(原子交换),避免短时间多路请求并发触发多次通知。
/// </summary>
public static class SessionState
{
    private static int _fired;

    public static event Action<string>? Unauthorized;

    public static void NotifyUnauthorized(string reason = "登录已失效，请重新登录")
    {
        if (Interlocked.Exchange(ref _fired, 1) != 0) return; // 已触发过,不重复
        Unauthorized?.Invoke(reason);
    }
}
