/*
 * Pairs a history range preset with its display text for selection.
 */
using AiTrader.Services;

namespace AiTrader.ViewModels;

public sealed record HistoryRangeOption(HistoryRangePreset Value, string Text);
