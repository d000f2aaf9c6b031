/*
 * Groups a timeframe label with an immutable array of bars.
 */
using System.Collections.Immutable;
namespace AiTrader.Models;

public sealed record AnalysisTimeframe(
    string Timeframe,
    ImmutableArray<AnalysisBar> Bars)
{
    /// <summary>
    /// Reads Bars.Length, so it fails if Bars is a default, uninitialized ImmutableArray.
    /// </summary>
    public int Count => Bars.Length;
}
