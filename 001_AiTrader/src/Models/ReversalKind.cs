namespace AiTrader.Models;

/// <summary>Reversal shapes found by ReversalPatterns.</summary>
public enum ReversalKind
{
    DoubleTop,
    DoubleBottom,
    TripleTop,
    TripleBottom,
    HeadAndShouldersTop,
    HeadAndShouldersBottom,
}
