/*
 * Immutable data for one radar-chart axis: label, optional value, display text.
 */
namespace AiTrader.Views.Controls;

public sealed record RadarMetricItem(string Label, double? Value, string Display, string Help = "", bool IsPlatformMetric = false);
