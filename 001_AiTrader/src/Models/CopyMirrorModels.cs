/*
 * Types shared by copy-trading reconciliation: the kinds of planned step, the step record itself,
 * the plan with its skipped signals and their reasons, guard verdicts, volume modes,
 * volume-scaling results and symbol-match confidence. A plan pairs a mutable list of actions with
 * a read-only list of skips. MirrorAction carries the fields any kind may need, and fields that
 * don't apply to a kind keep their defaults, such as Allow, zero deviation and zero partial
 * volumes.
 */
namespace AiTrader.Models;

/// <summary><see cref="AiTrader.Services.MirrorReconciler"/> 规划出的一步动作种类。</summary>
public enum MirrorActionKind
{
    /// <summary>按信号源新开仓。</summary>
    Open,
    /// <summary>信号源已平仓 → 平掉本地跟单仓位。</summary>
    Close,
    /// <summary>信号源减仓 → 按比例平掉本地部分手数。</summary>
    PartialClose,
    /// <summary>只同步部分平仓基准，不下单。</summary>
    SyncPartialCloseState,
    /// <summary>同步止损/止盈。</summary>
    SetSlTp,
    /// <summary>信号源已平仓但本地不自动平：只把映射记为已平仓。</summary>
    SyncCloseState,
    MarkClosed,
    /// <summary>本地跟单仓位被手动平掉：记为放弃，不再补开。</summary>
    MarkAbandoned,
    /// <summary>回填本地持仓 ticket。</summary>
    BindTicket
}

/// <summary>
/// 一步对齐动作。开仓带护栏结论与偏离点数；部分平仓另带目标手数等，供执行后落库。
/// </summary>
public sealed record MirrorAction(
    MirrorActionKind Kind,
    long LeaderTicket,
    string Symbol,
    string Side,
    double Volume,
    long LocalMagic,
    double Sl,
    double Tp,
    long LocalTicket,
    string? Reason = null,
    GuardVerdict Verdict = GuardVerdict.Allow,
    double DeviationPoints = 0,
    int DeviationLimitPoints = 0,
    double PartialTargetVolume = 0,
    double PartialLeaderVolume = 0,
    double PartialTheoreticalTargetVolume = 0,
    bool PartialCloseAtMinimum = false,
    double PartialObservedLocalVolume = 0);

/// <summary>一轮对齐的结果：要执行的动作 + 本轮跳过的信号。</summary>
public sealed record MirrorPlan(List<MirrorAction> Actions, IReadOnlyList<MirrorSkip> Skips);

/// <summary>信号没有被跟的原因。</summary>
public enum MirrorSkipReason
{
    /// <summary>
    /// Each skip also carries a Detail string shown to the user, so these members need no text of
    /// their own.
    /// </summary>
    DuplicateLeaderTicket,
    SymbolUnmapped,
    SymbolNotFollowed,
    SymbolMismatch,
    LeaderOffline,
    LeaderDisabled,
    MaxPositionsReached,
    InsufficientMargin,
    NoSymbolInfo,
    VolumeTooSmall,
    GuardRejected,
    PositionIdentityUnavailable
}

/// <summary>一条被跳过的信号及其说明（<see cref="Detail"/> 直接展示给用户）。</summary>
public sealed record MirrorSkip(MirrorSkipReason Reason, long LeaderTicket, string Detail);

/// <summary>护栏结论：放行 / 需手动确认 / 拒绝。</summary>
public enum GuardVerdict
{
    /// <summary>
    /// Allow is first, so it is also the default verdict and matches the Verdict default of
    /// MirrorAction.
    /// </summary>
    Allow,
    RequireConfirm,
    Reject
}

/// <summary>护栏结论的原因；放行时为 None，手数被截断时为 VolumeCapped。</summary>
public enum GuardReason
{
    None,
    BelowMinEquity,
    VolumeCapped,
    Deviation
}

/// <summary>跟单手数模式（与 CopyTradingOptions.VolumeMode 的 0/1 对应）。</summary>
public enum VolumeMode
{
    /// <summary>每笔固定手数。</summary>
    Fixed = 0,
    /// <summary>带单手数 × 倍率。</summary>
    Multiplier = 1
}

/// <summary>
/// Status of a VolumeScaleResult; Ok is the first member and so the default.
/// </summary>
public enum VolumeScaleStatus
{
    Ok,
    /// <summary>本地品种规格（步长/最小手数）未就绪。</summary>
    NoSymbolInfo,
    /// <summary>算出的手数达不到经纪商最小手数。</summary>
    BelowMin
}

/// <summary><see cref="AiTrader.Services.VolumeScaler.Scale"/> 的结果。</summary>
public sealed record VolumeScaleResult(VolumeScaleStatus Status, double Volume, string Detail);

/// <summary>品种候选的匹配程度；数值越小越可信（排序依赖此顺序）。</summary>
public enum SymbolMatchConfidence
{
    Exact,
    Normalized,
    Prefix
}
