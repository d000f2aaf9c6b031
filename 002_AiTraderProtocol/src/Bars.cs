/*
 * Defines the JSON shapes for a price bars response. The payload echoes the request id, symbol,
 * timeframe and digits, and carries a list of OHLC bars with tick volume alongside an error field.
 * Every payload field is nullable, so any of them may be absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>
/// Time stays a string, so deserializing does no date parsing; prices are doubles and tick volume
/// is a long.
/// </summary>
public sealed record MarketBarDto(
    [property: JsonPropertyName("time")] string Time,
    [property: JsonPropertyName("open")] double Open,
    [property: JsonPropertyName("high")] double High,
    [property: JsonPropertyName("low")] double Low,
    [property: JsonPropertyName("close")] double Close,
    [property: JsonPropertyName("tickVolume")] long TickVolume);

public sealed record BarsPayloadDto(
    [property: JsonPropertyName("requestId")] string? RequestId,
    [property: JsonPropertyName("symbol")] string? Symbol,
    [property: JsonPropertyName("timeframe")] string? Timeframe,
    [property: JsonPropertyName("digits")] int? Digits,
    [property: JsonPropertyName("bars")] IReadOnlyList<MarketBarDto>? Bars,
    [property: JsonPropertyName("error")] string? Error);
