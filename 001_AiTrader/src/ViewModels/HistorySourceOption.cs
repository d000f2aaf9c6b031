/*
 * Pairs an order source value with its display text for selection.
 */
using AiTrader.Protocol;

namespace AiTrader.ViewModels;

public sealed record HistorySourceOption(OrderSource Value, string Text);
