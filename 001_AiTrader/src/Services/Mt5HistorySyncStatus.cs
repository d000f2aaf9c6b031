namespace AiTrader.Services;

/// <summary>Display model for the history-sync status: the phase,
/// counters and any error, rendered as one status line.</summary>
public sealed record Mt5HistorySyncStatus(
    string Phase, int Read, int Saved, int Uploaded, int Gaps,
    DateTime? Earliest, string? Error)
{
    /// <summary>The status as one display line (phase · counters · earliest · error).</summary>
    public string Text =>
        $"历史同步：{Phase} · 已读取 {Read} / 保存 {Saved} / 上传 {Uploaded}" +
        (Gaps > 0 ? $" · 缺口 {Gaps}" : "") +
        (Earliest is { } e ? $" · 最早 {e:yyyy-MM-dd}" : "") +
        (string.IsNullOrWhiteSpace(Error) ? "" : " · " + Error);
}
