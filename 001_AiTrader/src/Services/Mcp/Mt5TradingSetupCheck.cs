/*
 * Result of an MT5 trading setup check: ready state, repairability and message.
 */
namespace AiTrader.Services.Mcp;

public sealed record Mt5TradingSetupCheck(bool IsReady, bool CanRepair, string Message);
