/*
 * Request and reply records that carry a trading account's market-analysis query and its returned
 * content.
 */
namespace AiTrader.Protocol;
public sealed record AiMarketRequest(
    string RunClientGuid, string Symbol, string Timeframes, long Mt5Account,
    string? LocalMarketJson = null, string? PromptsJson = null,
    DateTimeOffset? AnalyzedAtLocal = null, bool RequireOpenMarket = false);
public sealed record AiMarketReply(string Content, string? MarketJson);
