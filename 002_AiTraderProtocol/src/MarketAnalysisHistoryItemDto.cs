/*
 * Shapes one stored market-analysis result for JSON, with each wire name set by an attribute
 * rather than taken from the property name.
 */
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>
/// Timeframe, direction and confidence are required; the trailing optional fields default to null.
/// </summary>
public sealed record MarketAnalysisHistoryItemDto(
    [property: JsonPropertyName("analysisAtUtc")] DateTime? AnalysisAtUtc,
    [property: JsonPropertyName("timeframe")] string Timeframe,
    [property: JsonPropertyName("direction")] MarketDirection Direction,
    [property: JsonPropertyName("confidence")] int Confidence,
    [property: JsonPropertyName("summary")] string? Summary = null,
    [property: JsonPropertyName("analysisPoint")] double? AnalysisPoint = null,
    [property: JsonPropertyName("symbol")] string? Symbol = null,
    [property: JsonPropertyName("requestedSymbol")] string? RequestedSymbol = null);
