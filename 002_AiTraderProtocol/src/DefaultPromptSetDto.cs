namespace AiTrader.Protocol;

/// <summary>
/// 系统默认提示词组合。
/// </summary>
public sealed record DefaultPromptSetDto(
    Guid Id,
    string Name,
    string Timeframes,
    int SortOrder,
    string Analysis,
    string Risk,
    string Monitor,
    int? Ai1MinConfidence = null,
    int? Ai2MinApproveConfidence = null,
    int? Ai3MinCloseConfidence = null
);
