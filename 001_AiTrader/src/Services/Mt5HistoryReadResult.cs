/*
 * Pairs an Mt5HistoryBatch with a Through timestamp in one immutable record.
 */
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

public sealed record Mt5HistoryReadResult(Mt5HistoryBatch Batch, DateTime Through);
