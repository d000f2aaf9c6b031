/*
 * One stored prompt set with its three stage prompts, any of which may be null, its timeframe
 * combination, kind and sort order, and optional per-stage minimum confidence values.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>一个提示词集（prompt_sets）。Kind 为 <see cref="PromptSetKind"/> 的名称。</summary>
[Table("prompt_sets")]
public sealed class PromptSetRow
{
    public int Id { get; set; }

    /// <summary>自定义集为账户键，后台默认集为目录键。</summary>
    public string AccountKey { get; set; } = "";
    public string SyncGuid { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>逗号分隔的周期组合；基础集为空。</summary>
    public string Timeframes { get; set; } = "";
    public string Template { get; set; } = "";
    /// <summary>
    /// Holds the PromptSetKind member's name, so renaming a member leaves old rows unreadable.
    /// </summary>
    public string Kind { get; set; } = "";
    public int SortOrder { get; set; }
    public string? Analysis { get; set; }
    public string? Risk { get; set; }
    public string? Monitor { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsCloneAnalyst { get; set; }

    // 三个阶段各自的最低信心度，null = 没设过。
    public int? Ai1MinConfidence { get; set; }
    public int? Ai2MinApproveConfidence { get; set; }
    public int? Ai3MinCloseConfidence { get; set; }
}
