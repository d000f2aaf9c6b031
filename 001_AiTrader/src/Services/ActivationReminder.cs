namespace AiTrader.Services;

/// <summary>启动到期提醒文案来源。</summary>
public enum ActivationPromptKind
{
    /// <summary>无需提醒（剩余 ≥ 阈值）。</summary>
    None,
    /// <summary>剩余 &lt; 阈值但未到期 — 提示续期。</summary>
    Expiring,
    /// <summary>已到期 / 无授权记录 — 提示联系管理员激活。</summary>
    NotActivated,
}

public readonly record struct ActivationPrompt(ActivationPromptKind Kind, int DaysLeft);

/// <summary>启动到期文案决策（纯逻辑）。
/// 产品口径：到期前 48 小时起才提示；到期后或无到期日一律 NotActivated。</summary>
public static class ActivationReminder
{
    /// <summary>
    /// Two days is the 48-hour window from the product rule; remaining time equal to exactly 48
    /// hours already yields None.
    /// </summary>
    private static readonly TimeSpan ExpiringThreshold = TimeSpan.FromDays(2);

    // 不变量：VipExpiresAt == null 或 <= now（含已过期）一律 NotActivated；剩余 > 0 且 < 48 小时 Expiring；否则 None。
    public static ActivationPrompt Decide(DateTime? vipExpiresAtUtc, DateTime nowUtc)
    {
        if (vipExpiresAtUtc is not DateTime exp || exp <= nowUtc)
            return new(ActivationPromptKind.NotActivated, 0);
        var remaining = exp - nowUtc;
        // DaysLeft rounds up, so 1 hour left reports 1 day and 25 hours left reports 2; it never
        // reports 0 while Expiring.
        return remaining < ExpiringThreshold
            ? new(ActivationPromptKind.Expiring, (int)Math.Ceiling(remaining.TotalDays))
            : new(ActivationPromptKind.None, 0);
    }
}
