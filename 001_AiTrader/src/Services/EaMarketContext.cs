using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>EA 行情上下文：分析标识、是否支持最近批量数据与当前报价；
/// 不持有 EA 帧、Protocol 解码器或 MCP 协议模型。</summary>
public sealed record EaMarketContext(AnalysisIdentity Identity, bool SupportsRecentBatch, MarketQuoteDto Quote);
