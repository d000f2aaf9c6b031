/*
 * Diffs the leader's position snapshot against the local mirror journal rows and the live local
 * positions, and returns a plan: a list of actions (open, close, partial close, state syncs,
 * ticket binding, SL/TP updates, abandonment) and a list of skips with reasons. Each leader ticket
 * is handled once per call. A closed leader leads to a close or a state sync. A ticket with no
 * journal row must pass mapping, leader, position-cap, margin, volume and guard checks before an
 * Open. A ticket with a row is matched to a local position by ticket, magic or comment, then
 * checked for partial closes and SL/TP changes. The inputs are only read; the plan is the sole
 * output.
 */
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// Pure desired-state diff between a broker-faithful leader snapshot and the local mirror journal. It
/// performs no filesystem, broker or network I/O and has no access to the mouse pause.
/// </summary>
public static class MirrorReconciler
{
    /// <summary>
    /// Tolerance for double comparisons, used for SL/TP prices and for the volume checks before
    /// partial-close planning; a difference above 1e-9 counts as a change.
    /// </summary>
    private const double PriceEpsilon = 1e-9;

    /// <summary>
    /// currentAsk and currentBid only supply the entry price handed to the guard, and
    /// rebasePartialClose is only forwarded to PartialClosePlanner.Plan.
    /// </summary>
    public static MirrorPlan Reconcile(
        CopyMirrorResponse mirror,
        IReadOnlyList<CopyMirrorRow> localRows,
        IReadOnlyList<PositionInfo> localPositions,
        string chartSymbol,
        double freeMargin,
        double localEquity,
        Func<string, BrokerSymbol?> symbolLookup,
        FollowSizing sizing,
        Func<string, CopySymbolMapping?> symbolMap,
        bool singleSymbolOnly,
        GuardConfig guardConfig,
        double currentBid,
        double currentAsk,
        bool rebasePartialClose = false)
    {
        var actions = new List<MirrorAction>();
        var skips = new List<MirrorSkip>();
        var subscription = mirror.Subscription;
        if (subscription is null) return new MirrorPlan(actions, skips);

        // ToDictionary throws on a repeated LeaderTicket, so localRows must hold at most one row
        // per leader ticket.
        var rows = localRows.ToDictionary(r => r.LeaderTicket);
        // Positions with a ticket or magic of zero or below are left out, and on duplicates the
        // first position wins, so these lookups never throw.
        var positionsByTicket = localPositions.Where(p => p.Ticket > 0)
            .GroupBy(p => p.Ticket).ToDictionary(g => g.Key, g => g.First());
        var positionsByMagic = localPositions.Where(p => p.Magic > 0)
            .GroupBy(p => p.Magic).ToDictionary(g => g.Key, g => g.First());
        var seenLeaderTickets = new HashSet<long>();
        // Counts local positions recognised as copies by magic or comment, and is raised for each
        // Open planned in this call, so MaxOpenPositions also caps opens within one pass; e.g. a
        // cap of 3 with 2 copies open allows one Open, then the next new ticket is skipped.
        int copiedOpen = localPositions.Count(p =>
            CopyMagic.IsMirrored(p.Magic) || CopyOrderIdentity.IsCopyComment(p.Comment));

        foreach (var leader in mirror.Positions)
        {
            // Only the first occurrence of a ticket in the snapshot is processed; later ones
            // become skips.
            if (!seenLeaderTickets.Add(leader.Ticket))
            {
                skips.Add(new MirrorSkip(MirrorSkipReason.DuplicateLeaderTicket, leader.Ticket,
                    $"带单单号 {leader.Ticket} 在本轮快照里重复出现，重复的这条不再下单"));
                continue;
            }
            // A null row means the journal has no entry for this leader ticket, which makes it a
            // candidate for a new Open further down.
            rows.TryGetValue(leader.Ticket, out var row);
            if (row is null && leader.OpenedAtUtc <= subscription.EffectiveFromUtc)
            {
                // Only positions opened after the subscription became effective are replayed. A leader
                // position already open at that moment is intentionally outside the copied result.
                continue;
            }

            if (leader.ClosedAtUtc is not null)
            {
                // Rows in any of these listed states get no close action, and a closed leader with
                // no row is ignored entirely.
                if (row is not null && row.State is not (CopyMirrorState.Synced or CopyMirrorState.BrokenTp
                        or CopyMirrorState.BrokenSl or CopyMirrorState.Uncertain or CopyMirrorState.AutoCloseBlocked))
                {
                    // A leader closed at or before the effective time only syncs state; otherwise
                    // the copy is closed only when the leader asks followers to auto-close and a
                    // live local position is found, else state is synced.
                    var closeKind = leader.ClosedAtUtc <= subscription.EffectiveFromUtc
                        ? MirrorActionKind.SyncCloseState
                        : leader.AutoCloseFollower && FindLivePosition(localPositions, row, leader) is not null
                            ? MirrorActionKind.Close
                            : MirrorActionKind.SyncCloseState;
                    var livePosition = FindLivePosition(localPositions, row, leader);
                    // The close targets the live position's ticket when one is found, falling back
                    // to the row's recorded local ticket.
                    actions.Add(new MirrorAction(closeKind, leader.Ticket, row.Symbol, row.Side, 0, row.LocalMagic, 0, 0,
                        livePosition?.Ticket ?? row.LocalTicket, "信号源已平仓"));
                }
                continue;
            }

            // For a still-open leader, rows in Abandoned, Failed, AwaitingConfirm or Declined
            // state produce neither actions nor skips.
            if (row?.State == CopyMirrorState.Abandoned) continue;
            if (row?.State == CopyMirrorState.Failed) continue;
            if (row?.State == CopyMirrorState.AwaitingConfirm) continue;
            if (row?.State == CopyMirrorState.Declined) continue;

            // Gates run in a fixed order, and the first one that fails yields the only skip for
            // this ticket: mapping, followed flag, chart symbol, leader online, leader enabled,
            // position cap, free margin, volume, guard.
            if (row is null)
            {
                var mapping = symbolMap(leader.Symbol);
                if (mapping is null || string.IsNullOrEmpty(mapping.LocalSymbol))
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.SymbolUnmapped, leader.Ticket,
                        "带单品种 " + leader.Symbol + " 在本地找不到对应品种，请先设置品种映射"));
                    continue;
                }
                if (!mapping.Followed)
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.SymbolNotFollowed, leader.Ticket,
                        "带单品种 " + leader.Symbol + " 未勾选跟随，本笔跳过"));
                    continue;
                }
                string localSymbol = mapping.LocalSymbol!;
                if (singleSymbolOnly && !CopySymbolMatch.IsSame(localSymbol, chartSymbol))
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.SymbolMismatch, leader.Ticket,
                        $"跟单品种 {localSymbol} 与本地图表 {chartSymbol} 不一致，" +
                        "当前版本只能跟随图表品种"));
                    continue;
                }

                if (!subscription.LeaderOnline)
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.LeaderOffline, leader.Ticket, "带单者离线，暂不开新仓"));
                    continue;
                }
                if (!subscription.LeaderEnabled)
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.LeaderDisabled, leader.Ticket, "带单者已停止带单"));
                    continue;
                }
                // A MaxOpenPositions of zero or less turns the cap off, and in the same way a
                // MinFreeMargin of zero or less turns the margin floor off.
                if (sizing.MaxOpenPositions > 0 && copiedOpen >= sizing.MaxOpenPositions)
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.MaxPositionsReached, leader.Ticket,
                        $"已达最大同时跟单仓位数 {sizing.MaxOpenPositions}"));
                    continue;
                }
                if (sizing.MinFreeMargin > 0 && freeMargin < sizing.MinFreeMargin)
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.InsufficientMargin, leader.Ticket,
                        $"可用保证金 {freeMargin:F2} 低于下限 {sizing.MinFreeMargin:F2}"));
                    continue;
                }

                // symbolLookup is called again for the guard input; both calls use the mapped
                // local symbol, not the leader's.
                var sized = VolumeScaler.Scale((VolumeMode)sizing.VolumeMode, sizing.FixedVolume, sizing.Multiplier,
                    leader.Volume, symbolLookup(localSymbol));
                if (sized.Status == VolumeScaleStatus.NoSymbolInfo)
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.NoSymbolInfo, leader.Ticket, sized.Detail));
                    continue;
                }
                // A non-positive scaled volume is skipped even when the status is not BelowMin.
                if (sized.Status == VolumeScaleStatus.BelowMin || sized.Volume <= 0)
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.VolumeTooSmall, leader.Ticket, sized.Detail));
                    continue;
                }

                // A BUY is priced at the ask because buys fill at the ask; any other side string,
                // including SELL, uses the bid.
                double entryPrice = string.Equals(leader.Side, "BUY", StringComparison.OrdinalIgnoreCase)
                    ? currentAsk : currentBid;
                var guard = FollowerGuards.Evaluate(new GuardInput(localSymbol, leader.Side, leader.OpenPrice,
                    entryPrice, sized.Volume, localEquity, mapping.MaxDeviationPoints, symbolLookup(localSymbol)),
                    guardConfig);
                if (guard.Verdict == GuardVerdict.Reject)
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.GuardRejected, leader.Ticket, guard.Detail));
                    continue;
                }
                // The Open carries the guard's volume rather than the scaled one, and uses the
                // guard's detail when it is non-empty; local magic and ticket are zero because no
                // local position exists yet.
                actions.Add(new MirrorAction(MirrorActionKind.Open, leader.Ticket, localSymbol, leader.Side,
                    guard.Volume, 0, leader.Sl, leader.Tp, 0,
                    string.IsNullOrEmpty(guard.Detail) ? sized.Detail : guard.Detail,
                    guard.Verdict, guard.DeviationPoints, mapping.MaxDeviationPoints));
                copiedOpen++;
                continue;
            }

            // A row with a local ticket is matched only by that ticket; a row without one tries
            // its magic, then the unique comment match.
            PositionInfo? copied;
            if (row.LocalTicket > 0)
            {
                copied = positionsByTicket.TryGetValue(row.LocalTicket, out var byTicket) ? byTicket : null;
            }
            else
            {
                copied = row.LocalMagic > 0 && positionsByMagic.TryGetValue(row.LocalMagic, out var byMagic)
                    ? byMagic
                    : FindPendingPosition(localPositions, leader, row);
            }

            if (copied is null)
            {
                // A same-symbol, same-side position is only reported when no unique match exists,
                // never bound or closed by guess.
                if (row.LocalTicket == 0 && localPositions.Any(p =>
                        CopySymbolMatch.IsSame(p.Symbol, row.Symbol) &&
                        string.Equals(p.Type, row.Side, StringComparison.OrdinalIgnoreCase)))
                {
                    skips.Add(new MirrorSkip(MirrorSkipReason.PositionIdentityUnavailable, leader.Ticket,
                        "本地存在同品种同方向候选仓位，但缺少唯一的 source/ticket comment；" +
                        "保持未绑定，不猜测平仓或改单"));
                }
                // A copied position that vanished after its local ticket was bound is the follower
                // manually closing the copy. Once a local ticket exists, user intent wins: AiTrader
                // abandons this leader ticket rather than reopening or rebinding to a later position.
                if (row.LocalTicket != 0)
                {
                    actions.Add(new MirrorAction(MirrorActionKind.MarkAbandoned, leader.Ticket, row.Symbol, row.Side,
                        0, row.LocalMagic, 0, 0, 0, "跟单仓位已被手动平仓，不再补开"));
                }
                continue;
            }

            // A row matched by magic or comment but lacking a local ticket gets a BindTicket, and
            // the checks below still run in this pass against the matched position.
            if (row.LocalTicket == 0)
            {
                actions.Add(new MirrorAction(MirrorActionKind.BindTicket, leader.Ticket, row.Symbol, row.Side,
                    0, row.LocalMagic, 0, 0, copied.Ticket));
            }

            var localSymbolInfo = symbolLookup(row.Symbol);
            // Reports missing symbol info only when auto-close is on, no pending target volume is
            // recorded, and the leader volume has dropped below the last recorded leader volume by
            // more than the epsilon; Plan is still called afterwards with the null info.
            if (leader.AutoCloseFollower && row.PendingFollowerTargetVolume <= PriceEpsilon &&
                row.LastLeaderVolume > 0 && leader.Volume < row.LastLeaderVolume - PriceEpsilon &&
                localSymbolInfo is null)
            {
                skips.Add(new MirrorSkip(MirrorSkipReason.NoSymbolInfo, leader.Ticket,
                    "本地品种 " + row.Symbol + " 信息未就绪，无法计算部分平仓"));
            }
            // The planner's decision yields at most one action here: PartialClose carrying the
            // close volume and the copy's current volume, or SyncPartialCloseState recording the
            // targets without a trade; any other kind adds nothing.
            var partial = PartialClosePlanner.Plan(row, leader.Volume, copied.Volume, localSymbolInfo,
                leader.AutoCloseFollower, rebasePartialClose);
            if (partial.Kind == PartialCloseDecisionKind.Close)
            {
                actions.Add(new MirrorAction(MirrorActionKind.PartialClose, leader.Ticket, row.Symbol, row.Side,
                    partial.CloseVolume, row.LocalMagic, 0, 0, copied.Ticket, partial.Reason,
                    GuardVerdict.Allow, 0, 0, partial.TargetVolume, partial.LeaderVolume,
                    partial.TheoreticalTargetVolume, partial.AtMinimum, copied.Volume));
            }
            else if (partial.Kind == PartialCloseDecisionKind.Sync)
            {
                actions.Add(new MirrorAction(MirrorActionKind.SyncPartialCloseState, leader.Ticket, row.Symbol,
                    row.Side, 0, row.LocalMagic, 0, 0, copied.Ticket, partial.Reason,
                    GuardVerdict.Allow, 0, 0, partial.TargetVolume, partial.LeaderVolume,
                    partial.TheoreticalTargetVolume, partial.AtMinimum, 0));
            }

            // E.g. an applied SL of 1.1000 against a leader SL of 1.1005 gives a SetSlTp, but a
            // leader with SL and TP both zero gives none, even if the row had values applied.
            bool slTpChanged = !row.SlTpApplied
                || Math.Abs(row.AppliedSl - leader.Sl) > PriceEpsilon
                || Math.Abs(row.AppliedTp - leader.Tp) > PriceEpsilon;
            if (slTpChanged && (leader.Sl > 0 || leader.Tp > 0))
            {
                actions.Add(new MirrorAction(MirrorActionKind.SetSlTp, leader.Ticket, row.Symbol, row.Side,
                    0, row.LocalMagic, leader.Sl, leader.Tp, copied.Ticket,
                    row.SlTpApplied ? "带单者调整了止损/止盈" : "补设止损/止盈"));
            }
        }
        return new MirrorPlan(actions, skips);
    }

    /// <summary>
    /// Finds a row's local position by local ticket, else magic, else the unique comment match; a
    /// positive ticket or magic that matches nothing returns null without trying the next key.
    /// </summary>
    private static PositionInfo? FindLivePosition(IReadOnlyList<PositionInfo> positions, CopyMirrorRow row,
        CopyPositionDto leader)
    {
        if (row.LocalTicket > 0)
            return positions.FirstOrDefault(p => p.Ticket == row.LocalTicket);
        if (row.LocalMagic > 0)
            return positions.FirstOrDefault(p => p.Magic == row.LocalMagic);
        return FindPendingPosition(positions, leader, row);
    }

    // A queued copy action carries no ticket or identity until the EA acknowledges it, so the
    // candidate set is deliberately constrained to the exact leader ticket plus symbol and side.
    // If AiTrader loses its queue after a manual/EA restart, MT5 comment is the only recovery source.
    private static PositionInfo? FindPendingPosition(IReadOnlyList<PositionInfo> positions, CopyPositionDto leader,
        CopyMirrorRow row)
    {
        // A candidate needs a positive ticket, a comment naming this row's share code and leader
        // ticket, and the row's symbol and side; zero or several candidates return null, so an
        // ambiguous set never binds.
        var matches = positions.Where(p => p.Ticket > 0 &&
            CopyOrderIdentity.Matches(p.Comment, row.LeaderShareCode, leader.Ticket) &&
            CopySymbolMatch.IsSame(p.Symbol, row.Symbol) &&
            string.Equals(p.Type, row.Side, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
}
