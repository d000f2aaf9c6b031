/*
 * Decides whether starting to follow a target can go ahead directly, needs the user's confirmation
 * because it replaces another active target, or is redundant. Both codes are trimmed and
 * upper-cased first, so " ab1 " and "AB1" count as the same target.
 */
namespace AiTrader.Services;

/// <summary>
/// 跟随目标切换判定：用户在已有跟随目标时点另一个 UID 的「开启跟听」。
///
/// 同一目标再开无意义；只有跟随已开启、且当前目标与新目标不同时才算换人，必须经用户确认。
/// </summary>
public static class FollowTargetSwitch
{
    /// <summary>判定结果。</summary>
    public enum Verdict
    {
        /// <summary>可直接建立跟随（无跟随、或跟随未开启）。</summary>
        Allow,
        /// <summary>建立会切换跟随目标，须用户确认。</summary>
        NeedConfirm,
        /// <summary>已在跟随同一目标，再点一次无意义。</summary>
        AlreadyFollowing,
    }

    /// <summary>
    /// <paramref name="currentCode"/> 为当前跟随目标（未跟随时空串）；
    /// <paramref name="targetCode"/> 为本次「开启跟听」的目标；
    /// <paramref name="followEnabled"/> 为跟随总开关。
    /// </summary>
    public static Verdict Evaluate(string? currentCode, string? targetCode, bool followEnabled)
    {
        var cur = Norm(currentCode);
        var tgt = Norm(targetCode);
        if (tgt.Length == 0) return Verdict.Allow;
        if (!followEnabled) return Verdict.Allow;
        if (cur.Length > 0 && cur == tgt) return Verdict.AlreadyFollowing;
        // NeedConfirm arises only when following is enabled and a different non-empty target is
        // already set; an empty current code yields Allow.
        return cur.Length == 0 ? Verdict.Allow : Verdict.NeedConfirm;
    }

    private static string Norm(string? code) => (code ?? "").Trim().ToUpperInvariant();
}
