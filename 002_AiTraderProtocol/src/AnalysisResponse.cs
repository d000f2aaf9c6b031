/*
 * Turns a model's raw text reply into a ParsedAnalysis and reports every problem as
 * InvalidDataException. Parse trims a code-fenced reply down to its outer braces, then reads a
 * summary and a timeframes section. The timeframes may be an object keyed by timeframe name or an
 * array of entries that each carry a timeframe field. AddFrame checks each entry, and
 * RequiredProperty looks up properties in a way that rejects repeated names.
 */
using System.Text.Json;

namespace AiTrader.Protocol;

public sealed record TimeframeAnalysis(string Direction, int Confidence);
public sealed record ParsedAnalysis(string Summary, IReadOnlyDictionary<string, TimeframeAnalysis> Timeframes);

public static class AnalysisResponse {
    public static ParsedAnalysis Parse(string raw) {
        if (string.IsNullOrWhiteSpace(raw)) throw new InvalidDataException("Empty model response.");
        string text = raw.Trim();
        // Only fenced replies are cut down, so "```json\n{...}\n```" becomes "{...}". Unfenced
        // text goes to the JSON parser unchanged.
        if (text.StartsWith("```", StringComparison.Ordinal)) {
            int start = text.IndexOf('{'), end = text.LastIndexOf('}');
            if (start < 0 || end < start) throw new InvalidDataException("Model response has no JSON object.");
            text = text[start..(end + 1)];
        }
        try {
            using var document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            JsonElement summaryElement = RequiredProperty(root, "summary", "response");
            // The summary may also be nested as {"text": "..."}.
            if (summaryElement.ValueKind == JsonValueKind.Object) summaryElement = RequiredProperty(summaryElement, "text", "summary");
            if (summaryElement.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(summaryElement.GetString()))
                throw new InvalidDataException("Model summary must contain non-empty text.");
            JsonElement timeframesElement = RequiredProperty(root, "timeframes", "response");
            var frames = new Dictionary<string, TimeframeAnalysis>(StringComparer.Ordinal);
            if (timeframesElement.ValueKind == JsonValueKind.Object) {
                foreach (JsonProperty property in timeframesElement.EnumerateObject())
                    AddFrame(frames, property.Name, property.Value);
            } else if (timeframesElement.ValueKind == JsonValueKind.Array) {
                // In the array form, each element must be an object holding a timeframe string,
                // and that same element also supplies the direction and confidence.
                foreach (JsonElement frame in timeframesElement.EnumerateArray()) {
                    JsonElement timeframe = RequiredProperty(frame, "timeframe", "timeframes entry");
                    if (timeframe.ValueKind != JsonValueKind.String) throw new InvalidDataException("Model timeframe must be a string.");
                    AddFrame(frames, timeframe.GetString()!, frame);
                }
            } else throw new InvalidDataException("Model timeframes must be an object or array.");
            // AddFrame has already rejected unknown and duplicate names, so this check leaves the
            // result holding exactly the MarketTimeframes.All set.
            foreach (string timeframe in MarketTimeframes.All)
                if (!frames.ContainsKey(timeframe)) throw new InvalidDataException($"Missing {timeframe} analysis.");
            return new(summaryElement.GetString()!, frames);
        } catch (JsonException error) { throw new InvalidDataException("Malformed model response JSON: " + error.Message, error); }
    }
    private static void AddFrame(Dictionary<string, TimeframeAnalysis> result, string timeframe, JsonElement frame) {
        if (!MarketTimeframes.All.Contains(timeframe)) throw new InvalidDataException($"Unexpected model timeframe: {timeframe}.");
        if (result.ContainsKey(timeframe)) throw new InvalidDataException($"Duplicate {timeframe} analysis.");
        JsonElement direction = RequiredProperty(frame, "direction", timeframe);
        if (direction.ValueKind != JsonValueKind.String || direction.GetString() is not ("BUY" or "SELL" or "HOLD"))
            throw new InvalidDataException($"Invalid {timeframe} direction: expected BUY, SELL or HOLD.");
        JsonElement confidenceValue = RequiredProperty(frame, "confidence", timeframe);
        // TryGetInt32 fails for fractional values such as 72.5 and for numbers outside the int
        // range. The accepted range is 0 to 100 inclusive.
        if (confidenceValue.ValueKind != JsonValueKind.Number || !confidenceValue.TryGetInt32(out int confidence) || confidence is < 0 or > 100)
            throw new InvalidDataException($"Invalid {timeframe} confidence: expected an integer from 0 to 100.");
        result.Add(timeframe, new(direction.GetString()!, confidence));
    }
    /// <summary>
    /// Scans every property instead of stopping at the first match, so a repeated name is reported
    /// rather than one copy being picked. The context value goes into the error message, for
    /// example "Missing H1.direction property."
    /// </summary>
    private static JsonElement RequiredProperty(JsonElement parent, string name, string context) {
        if (parent.ValueKind != JsonValueKind.Object) throw new InvalidDataException($"Model {context} must be an object containing {name}.");
        JsonElement? value = null;
        foreach (JsonProperty property in parent.EnumerateObject()) {
            if (property.Name != name) continue;
            if (value is not null) throw new InvalidDataException($"Duplicate {context}.{name} property.");
            value = property.Value;
        }
        return value ?? throw new InvalidDataException($"Missing {context}.{name} property.");
    }
}
