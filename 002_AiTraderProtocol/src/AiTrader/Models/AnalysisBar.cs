/*
 * Immutable record for one price bar: its open time, open, high, low and close prices, and tick
 * volume.
 */
namespace AiTrader.Models;

public sealed record AnalysisBar(
    long OpenTime,
    double Open,
    double High,
    double Low,
    double Close,
    long TickVolume);
