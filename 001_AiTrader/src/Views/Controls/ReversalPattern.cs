using AiTrader.Models;

namespace AiTrader.Views.Controls;

/// <summary>One classical reversal pattern instance: its key points and neckline.</summary>
public readonly record struct ReversalPattern(
    ReversalKind Kind,
    IReadOnlyList<(int Pivot, double Price)> Points,
    TrendLine Neckline)
{
    /// <summary>
    /// Every other kind is treated as a top pattern by callers of IsBottom.
    /// </summary>
    public bool IsBottom => Kind is ReversalKind.DoubleBottom or ReversalKind.TripleBottom
        or ReversalKind.HeadAndShouldersBottom;
}
