/*
 * Converts MarketBarBatchDto to and from a compact JSON object whose keys are one or two letters.
 * F holds the frames, and each frame holds its timeframe under T and its candles under B as
 * six-number arrays. Write emits every scalar field and always writes F, which is empty when
 * Timeframes is null. It adds Q only when a quote exists and serialises that quote with the
 * caller's options. Read rebuilds the record and requires every scalar key, but treats a missing
 * or non-array F as no frames and a missing or non-object Q as no quote. CF and CT come back as
 * UTC through ReadUtc.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>
/// Writes a bar batch in the compact wire form used beside <see cref="MarketHoursDto"/>: short
/// property names, and each candle as an array [openTime, open, high, low, close, tickVolume].
/// </summary>
public sealed class CompactMarketBatchConverter : JsonConverter<MarketBarBatchDto>
{
    public override MarketBarBatchDto? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null gives a null batch rather than an exception.
        if (reader.TokenType == JsonTokenType.Null) return null;
        // ParseValue consumes the whole value from the reader, which a converter's Read must do
        // before returning.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("Compact market batch must be an object.");

        var frames = new List<MarketBarFrameDto>();
        if (root.TryGetProperty("F", out var f) && f.ValueKind == JsonValueKind.Array)
        {
            foreach (var frame in f.EnumerateArray())
            {
                var bars = new List<MarketCandleDto>();
                // A frame without B or T throws KeyNotFoundException from GetProperty. A null T
                // becomes an empty string.
                foreach (var c in frame.GetProperty("B").EnumerateArray())
                {
                    // The positions are OpenTime, Open, High, Low, Close, TickVolume. For example,
                    // [1000, 1.10, 1.20, 1.00, 1.15, 42] gives open 1.10, high 1.20, low 1.00,
                    // close 1.15 and volume 42.
                    if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() != 6)
                        throw new JsonException("Compact candle must hold six values.");
                    // OpenTime and TickVolume are read as whole numbers, so a fractional value in
                    // position 0 or 5 throws FormatException.
                    bars.Add(new MarketCandleDto(c[0].GetInt64(), c[1].GetDouble(), c[2].GetDouble(),
                        c[3].GetDouble(), c[4].GetDouble(), c[5].GetInt64()));
                }
                frames.Add(new MarketBarFrameDto(frame.GetProperty("T").GetString() ?? "", bars));
            }
        }

        MarketQuoteDto? quote = null;
        // Q is deserialised with the same options as the batch, matching how Write serialises it.
        if (root.TryGetProperty("Q", out var q) && q.ValueKind == JsonValueKind.Object)
            quote = q.Deserialize<MarketQuoteDto>(options);

        // Each scalar key is required. A missing V, S, I, Y, D, TB, CF or CT throws
        // KeyNotFoundException from GetProperty.
        return new MarketBarBatchDto(
            root.GetProperty("V").GetInt32(),
            root.GetProperty("S").GetString() ?? "",
            root.GetProperty("I").GetString() ?? "",
            root.GetProperty("Y").GetString() ?? "",
            root.GetProperty("D").GetInt32(),
            root.GetProperty("TB").GetString() ?? "",
            ReadUtc(root.GetProperty("CF")),
            ReadUtc(root.GetProperty("CT")),
            frames,
            quote);
    }

    public override void Write(Utf8JsonWriter writer, MarketBarBatchDto value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber("V", value.Version);
        writer.WriteString("S", value.SourceId);
        writer.WriteString("I", value.BatchId);
        writer.WriteString("Y", value.Symbol);
        writer.WriteNumber("D", value.Digits);
        writer.WriteString("TB", value.TimeBasis);
        // Utf8JsonWriter writes a DateTime in ISO 8601 form, with a trailing Z when its Kind is
        // Utc, which is what ReadUtc relies on.
        writer.WriteString("CF", value.CapturedFromUtc);
        writer.WriteString("CT", value.CapturedToUtc);
        writer.WriteStartArray("F");
        // A null Timeframes still writes an empty F array, which Read turns into an empty frame
        // list.
        foreach (var frame in value.Timeframes ?? [])
        {
            writer.WriteStartObject();
            writer.WriteString("T", frame.Timeframe);
            writer.WriteStartArray("B");
            foreach (var c in frame.Bars)
            {
                writer.WriteStartArray();
                writer.WriteNumberValue(c.OpenTime);
                writer.WriteNumberValue(c.Open);
                writer.WriteNumberValue(c.High);
                writer.WriteNumberValue(c.Low);
                writer.WriteNumberValue(c.Close);
                writer.WriteNumberValue(c.TickVolume);
                writer.WriteEndArray();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        if (value.Quote is not null)
        {
            writer.WritePropertyName("Q");
            JsonSerializer.Serialize(writer, value.Quote, options);
        }
        writer.WriteEndObject();
    }

    // Batch times are UTC; a value written with "Z" must come back with Kind = Utc.
    private static DateTime ReadUtc(JsonElement e)
    {
        var d = e.GetDateTime();
        // A value without an offset is tagged Utc without shifting its clock time. A value with an
        // offset is converted: 12:00+08:00 comes back as 04:00 UTC.
        return d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime();
    }
}
