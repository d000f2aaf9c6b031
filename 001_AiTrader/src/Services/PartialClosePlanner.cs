/*
 * Decides how a follower position reacts when the leader's volume changes: do nothing, send a
 * partial close, or only record a new baseline. Plan compares the leader volume with the baseline
 * kept on the CopyMirrorRow and scales the follower target by the same ratio. It then floors that
 * target to the broker step and keeps at least the broker minimum. Pending and blocked fields on
 * the row make it wait for confirmation or for a volume change before recalculating.
 */
using AiTrader.Models;
using AiTrader.Models.Logs;

namespace AiTrader.Services;

public enum PartialCloseDecisionKind
{
    None,
    Close,
    Sync
}

/// <summary>
/// CloseVolume is non-zero only for Close; Sync carries a new baseline with nothing to close, and
/// None carries only a reason.
/// </summary>
public sealed record PartialCloseDecision(
    PartialCloseDecisionKind Kind,
    double CloseVolume,
    double TargetVolume,
    double LeaderVolume,
    double TheoreticalTargetVolume,
    bool AtMinimum,
    string Reason);

/// <summary>
/// Plans proportional partial closes without reducing below the broker's minimum volume.
/// </summary>
public static class PartialClosePlanner
{
    /// <summary>
    /// Tolerance in lots for every volume comparison, so floating-point noise never counts as a
    /// change.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static PartialCloseDecision Plan(
        CopyMirrorRow row,
        double leaderVolume,
        double localVolume,
        BrokerSymbol? symbol,
        bool autoCloseFollower,
        bool rebase)
    {
        if (leaderVolume <= 0 || localVolume <= 0)
            return None("源或本地仓位无效");
        if (!autoCloseFollower)
            return None("自动平仓未开启，不追补部分平仓");

        // Rebasing takes the current local volume as the target, so it never closes anything.
        if (rebase)
            return SyncIfChanged(row, leaderVolume, localVolume, localVolume, false,
                "恢复跟单，重新建立部分平仓基准");

        if (row.LastLeaderVolume <= 0 || row.FollowerTargetVolume <= 0)
            return None("等待 CopyFollower 建立部分平仓基准");

        // A close is already pending. If the leader is unchanged and local has fallen to the
        // pending target, that is confirmed as the new baseline. If the leader is unchanged but
        // local has not fallen yet, it waits. If the leader moved, it recomputes below.
        if (row.PendingFollowerTargetVolume > 0)
        {
            if (Math.Abs(leaderVolume - row.PendingLeaderVolume) <= Epsilon &&
                localVolume <= row.PendingFollowerTargetVolume + Epsilon)
            {
                return Sync(row, leaderVolume, localVolume, localVolume, row.PartialCloseAtMinimum,
                    "部分平仓已在本地仓位中确认",
                    row.PendingFollowerTheoreticalTargetVolume > Epsilon
                        ? row.PendingFollowerTheoreticalTargetVolume
                        : localVolume);
            }

            if (Math.Abs(leaderVolume - row.PendingLeaderVolume) <= Epsilon)
                return None("部分平仓等待 MT5 仓位确认");
        }

        // After a broker rejection it retries only once the leader or local volume differs from
        // the values recorded at that time.
        if (row.PartialCloseBlocked &&
            Math.Abs(leaderVolume - row.LastLeaderVolume) <= Epsilon &&
            Math.Abs(localVolume - row.PartialCloseBlockedFollowerVolume) <= Epsilon)
        {
            return None("部分平仓被券商拒绝，等待仓位变化后重算");
        }

        // A leader increase only moves the baseline up; the follower is never scaled up here.
        if (leaderVolume >= row.LastLeaderVolume - Epsilon)
        {
            if (leaderVolume > row.LastLeaderVolume + Epsilon)
                return Sync(row, leaderVolume, localVolume, localVolume, false,
                    "信号源增仓，仅更新部分平仓基准");
            return None("信号源手数未下降");
        }

        if (symbol == null)
            return None("本地品种信息未就绪，无法计算部分平仓");

        // Example: baseline leader 1.0, follower target 0.5, leader now 0.3 gives a ratio of 0.3
        // and a theoretical target of 0.15. With step 0.01 and local 0.5, 0.35 is closed.
        var leaderRatioPrior = leaderVolume / row.LastLeaderVolume;
        var theoreticalTarget = row.FollowerTargetVolume * leaderRatioPrior;
        if (!double.IsFinite(theoreticalTarget) || theoreticalTarget <= 0)
            theoreticalTarget = localVolume;

        var step = symbol.VolumeStep > 0 ? symbol.VolumeStep : 0.01;
        var min = symbol.VolumeMin > 0 ? symbol.VolumeMin : step;
        var target = FloorToStep(theoreticalTarget, step);
        var atMinimum = false;
        // Example: with min 0.1 and a theoretical target of 0.05, the target is raised to 0.1 and
        // a minimum-lot tail is kept.
        if (target < min && localVolume >= min - Epsilon)
        {
            target = min;
            atMinimum = true;
        }

        // Capping at local keeps closeVolume non-negative.
        target = Math.Min(target, localVolume);
        target = Math.Max(0, Math.Round(target, 8));
        var closeVolume = Math.Round(localVolume - target, 8);

        if (closeVolume <= Epsilon)
            return Sync(row, leaderVolume, localVolume, target,
                atMinimum,
                atMinimum ? "已保留本地最小手数尾仓" : "理论目标不超过本地实际仓位",
                theoreticalTarget);

        // A close smaller than the broker minimum cannot be sent, so only the baseline is updated.
        if (closeVolume < min - Epsilon)
            return Sync(row, leaderVolume, localVolume, target, atMinimum,
                "本次部分平仓量低于经纪商最小手数，等待信号源继续减仓",
                theoreticalTarget);

        return new PartialCloseDecision(
            PartialCloseDecisionKind.Close,
            closeVolume,
            target,
            leaderVolume,
            theoreticalTarget,
            atMinimum,
            atMinimum ? "信号源部分平仓，保留本地最小手数尾仓" : "信号源部分平仓");
    }

    private static PartialCloseDecision SyncIfChanged(
        CopyMirrorRow row, double leader, double local, double target,
        bool atMinimum, string reason)
    {
        // Returns None when the row already holds this exact baseline, with no pending or blocked
        // state.
        if (Math.Abs(row.LastLeaderVolume - leader) <= Epsilon &&
            Math.Abs(row.FollowerTargetVolume - target) <= Epsilon &&
            row.PendingFollowerTargetVolume <= Epsilon &&
            !row.PartialCloseBlocked &&
            row.PartialCloseAtMinimum == atMinimum)
        {
            return None(reason);
        }

        return Sync(row, leader, local, target, atMinimum, reason);
    }

    private static PartialCloseDecision Sync(
        CopyMirrorRow row, double leader, double local, double target,
        bool atMinimum, string reason, double? theoretical = null)
    {
        return new PartialCloseDecision(
            PartialCloseDecisionKind.Sync,
            0,
            Math.Min(target, local),
            leader,
            theoretical ?? target,
            atMinimum,
            reason);
    }

    private static PartialCloseDecision None(string reason) =>
        new(PartialCloseDecisionKind.None, 0, 0, 0, 0, false, reason);

    /// <summary>
    /// Epsilon is added before flooring so a quotient like 14.9999999 still floors to 15 steps.
    /// </summary>
    private static double FloorToStep(double value, double step) =>
        Math.Round(Math.Floor((value / step) + Epsilon) * step, 8);
}
