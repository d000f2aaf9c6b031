/*
 * Maps requested symbols to market data source symbols, lists the supported K-line timeframes, and
 * gives the JSON shape of a bar request.
 */
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>请求品种与行情源品种的对应关系；无行情源品种时不支持。</summary>
public sealed record MarketSourceDto(string RequestedSymbol, string? SourceSymbol)
{
    /// <summary>
    /// A null source symbol means no data source exists for the requested symbol.
    /// </summary>
    public bool Supported => SourceSymbol is not null;
}

/// <summary>支持的 K 线周期。</summary>
public static class MarketTimeframes
{
    public static IReadOnlyList<string> All { get; } = ["M5", "M15", "M30", "H1", "H4", "D1"];
}

/// <summary>K 线数据请求。</summary>
public sealed record BarsRequest(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("timeframe")] string Timeframe,
    [property: JsonPropertyName("count")] int Count
);
