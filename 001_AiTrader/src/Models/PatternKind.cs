namespace AiTrader.Models;

/// <summary>Consolidation zones found by ConsolidationPatterns.</summary>
public enum PatternKind
{
    BullFlag,
    BearFlag,
    AscendingTriangle,
    DescendingTriangle,
    SymmetricalTriangle,
}
