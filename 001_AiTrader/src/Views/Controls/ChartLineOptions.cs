namespace AiTrader.Views.Controls;

/// <summary>Which chart line families are drawn (user-toggleable via the ƒx menu).</summary>
/// <param name="Resistance">Horizontal resistance lines.</param>
/// <param name="Support">Horizontal support lines.</param>
/// <param name="TrendResistance">Dynamic trendline resistance (descending).</param>
/// <param name="TrendSupport">Dynamic trendline support (ascending).</param>
/// <param name="Patterns">Consolidation-pattern fill/outline (triangles, wedges, flags).</param>
/// <param name="Reversals">Reversal warning lines (rising/falling wedges).</param>
public readonly record struct ChartLineOptions(bool Resistance, bool Support,
                                               bool TrendResistance, bool TrendSupport,
                                               bool Patterns, bool Reversals);
