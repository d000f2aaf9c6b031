namespace AiTrader.Services.Data;

/// <summary>
/// One setup's prompts + AI gates, shaped for a legacy import. Carries the 3 dashboard
/// gate columns (<see cref="Ai1MinConfidence"/> / <see cref="Ai2MinApproveConfidence"/> /
/// <see cref="Ai3MinCloseConfidence"/>, null = unset) plus
/// <see cref="IsCloneAnalyst"/>.
/// </summary>
public sealed class LegacySetImport
{
    public string Slug { get; set; } = "";
    public string SyncGuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Timeframes { get; set; } = "";
    public string Template { get; set; } = "";
    /// <summary>
    /// Kind starts as "Custom", so an import whose source gives no kind still carries a value; the
    /// string fields start empty rather than null.
    /// </summary>
    public string Kind { get; set; } = "Custom";
    public bool IsCloneAnalyst { get; set; }
    /// <summary>
    /// Null means the gate is unset, which is distinct from a threshold of zero.
    /// </summary>
    public int? Ai1MinConfidence { get; set; }
    public int? Ai2MinApproveConfidence { get; set; }
    public int? Ai3MinCloseConfidence { get; set; }

    /// <summary>AI-1's setup prompt.</summary>
    public string? Analysis { get; set; }

    /// <summary>AI-2's setup prompt.</summary>
    public string? Risk { get; set; }

    /// <summary>AI-3's setup prompt.</summary>
    public string? Monitor { get; set; }
}
