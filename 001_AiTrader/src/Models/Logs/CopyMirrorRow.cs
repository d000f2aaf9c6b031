/*
 * Persisted copy-trading state: the mirror state enum and the copy_mirror_map row linking one
 * leader position to one local follower position, with its state, applied stop levels and
 * partial-close bookkeeping.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>跟单仓位映射状态（按整数存入 copy_mirror_map.State）。</summary>
public enum CopyMirrorState
{
    /// <summary>
    /// Stored as integers, so members keep their numeric values: Following is 0 and Failed is 5.
    /// </summary>
    Following,
    AwaitingConfirm,
    Declined,
    Closed,
    Abandoned,
    Failed,
    /// <summary>同 Closed：平仓状态已同步，不再处理。</summary>
    Synced = Closed,
    /// <summary>
    /// Numbering jumps to 7, leaving 6 unused; BrokenSl, Uncertain and AutoCloseBlocked follow as
    /// 8, 9 and 10.
    /// </summary>
    BrokenTp = 7,
    BrokenSl,
    Uncertain,
    AutoCloseBlocked
}

/// <summary>
/// copy_mirror_map 的一行：带单一侧的一个仓位 ↔ 本机的一个跟单仓位（列见 AnalysisLogRepository 建表语句）。
/// </summary>
[Table("copy_mirror_map")]
public sealed class CopyMirrorRow
{
    public int Id { get; set; }
    public string AccountKey { get; set; } = "";
    public int LeaderCustomerId { get; set; }
    public long LeaderTicket { get; set; }
    public string LeaderShareCode { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Side { get; set; } = "";
    public long LocalMagic { get; set; }
    public long LocalTicket { get; set; }
    public CopyMirrorState State { get; set; }
    public bool SlTpApplied { get; set; }
    public double AppliedSl { get; set; }
    public double AppliedTp { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// These volumes match the partial-close fields of MirrorAction, which carries target, leader
    /// and theoretical volumes to be stored after execution.
    /// </summary>
    public double LastLeaderVolume { get; set; }
    public double FollowerTargetVolume { get; set; }
    public double PendingFollowerTargetVolume { get; set; }
    public double PendingLeaderVolume { get; set; }
    public double PendingFollowerTheoreticalTargetVolume { get; set; }
    public bool PartialCloseBlocked { get; set; }
    public double PartialCloseBlockedFollowerVolume { get; set; }
    public bool PartialCloseAtMinimum { get; set; }
}
