/*
 * Defines the JSON records for market analysis results. The latest-analysis record maps string
 * timeframe keys to per-timeframe direction and confidence results, and a separate record carries
 * a single symbol.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>
/// CurrentPoint defaults to null, so JSON without that key still binds; confidence is a plain int
/// with no range enforced here.
/// </summary>
public sealed record MarketAnalysisTimeframeResultDto(
    [property: JsonPropertyName("direction")] MarketDirection Direction,
    [property: JsonPropertyName("confidence")] int Confidence,
[property: JsonPropertyName("currentPoint")] double? CurrentPoint = null);

/// <summary>
/// The trailing parameters default to null, so payloads lacking those keys still deserialize.
/// </summary>
public sealed record MarketAnalysisLatestDto(
    [property: JsonPropertyName("symbol")] string? Symbol,
    [property: JsonPropertyName("analysisAtUtc")] DateTime? AnalysisAtUtc,
    [property: JsonPropertyName("summary")] string? Summary,
    [property: JsonPropertyName("timeframes")] IReadOnlyDictionary<string, MarketAnalysisTimeframeResultDto>? Timeframes,
[property: JsonPropertyName("currentPoint")] double? CurrentPoint = null,
 [property: JsonPropertyName("requestedSymbol")] string? RequestedSymbol = null,
    [property: JsonPropertyName("analysisRunId")] long? AnalysisRunId = null);

public sealed record MarketAnalysisSymbolDto(
    [property: JsonPropertyName("symbol")] string Symbol);
