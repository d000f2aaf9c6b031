/*
 * Turns MQL JSON responses into BarsPayload and RecentBarsPayload. ParseRecent first checks the
 * envelope: an object with a positive numeric account, a non-blank requestId, and a frames array
 * with one entry per MarketBarTimeframes.All. It then parses each frame through Parse in strict
 * mode and cross-checks the frames against each other. Any bad frame returns null for the whole
 * response. The optional quote rejects the response only when it is structurally malformed; bad
 * quote values just drop the quote.
 */
using System.Text.Json;
using AiTrader.Models;
using AiTrader.Protocol;

namespace AiTrader.Services;

public static class BarsPayloadParser
{
    /// <summary>
    /// Parses MQL's one-shot all-timeframe response. Any missing/invalid frame
    /// rejects the whole response; an invalid quote is dropped.
    /// </summary>
    public static RecentBarsPayload? ParseRecent(JsonElement root, DateTime capturedAtUtc)
    {
        // The account must be a JSON number that fits in Int64 and is above zero, so a string such
        // as "123" is rejected.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("mt5Account", out var accountElement) || accountElement.ValueKind != JsonValueKind.Number ||
            !accountElement.TryGetInt64(out long account) || account <= 0 ||
            !root.TryGetProperty("requestId", out var requestId) || requestId.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(requestId.GetString()) ||
            !root.TryGetProperty("frames", out var frames) || frames.ValueKind != JsonValueKind.Array ||
            frames.GetArrayLength() != MarketBarTimeframes.All.Count)
            return null;

        var parsed = new List<BarsPayload>();
        foreach (var frame in frames.EnumerateArray())
        {
            var payload = Parse(frame.GetRawText(), strict: true);
            // A frame carrying an Error rejects the response. Timeframes are checked by position,
            // so frame i must equal All[i], and every frame must share the first frame's symbol
            // and digits.
            if (payload is null || payload.Error is not null || payload.Mt5Account != account ||
                payload.RequestId != requestId.GetString() ||
                payload.Timeframe != MarketBarTimeframes.All[parsed.Count] ||
                string.IsNullOrWhiteSpace(payload.Symbol) ||
                (parsed.Count > 0 && (payload.Symbol != parsed[0].Symbol || payload.Digits != parsed[0].Digits)))
                return null;
            parsed.Add(payload);
        }

        MarketQuoteDto? quote = null;
        if (root.TryGetProperty("quote", out var quoteElement))
        {
            // A quote that is not an object, or that fails to deserialize, rejects the whole
            // response.
            if (quoteElement.ValueKind != JsonValueKind.Object) return null;
            Quote? q;
            try { q = JsonSerializer.Deserialize<Quote>(quoteElement); }
            catch (JsonException) { return null; }
            // atr_h1 is kept only when it is a finite positive number; otherwise it becomes null
            // without rejecting anything.
            double? atrH1 = root.TryGetProperty("atr_h1", out var atrElement) &&
                            atrElement.ValueKind == JsonValueKind.Number &&
                            atrElement.TryGetDouble(out double atrValue) &&
                            double.IsFinite(atrValue) && atrValue > 0
                ? atrValue
                : null;
            if (q is not null)
            {
                DateTime? time = null;
                try
                {
                    // A Time of zero or less leaves time null, and seconds out of range throw
                    // ArgumentOutOfRangeException, which is caught and also leaves time null.
                    if (q.Time > 0)
                        time = DateTimeOffset.FromUnixTimeSeconds(q.Time).UtcDateTime;
                }
                catch (ArgumentOutOfRangeException) { }
                var quoteCandidate = new MarketQuoteDto(q.Bid, q.Ask, atrH1, capturedAtUtc, time);
                // An invalid quote becomes null while the bars are still returned.
                if (quoteCandidate.IsValid) quote = quoteCandidate;
            }
        }

        return new RecentBarsPayload(account, parsed, quote);
    }

    /// <summary>
    /// Parse returns null for blank or malformed JSON or a JSON null. Non-strict mode skips bad
    /// rows, while strict mode rejects the payload.
    /// </summary>
    public static BarsPayload? Parse(string? json, bool strict = false)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        BarsPayloadRaw? raw;
        try
        {
            raw = JsonSerializer.Deserialize<BarsPayloadRaw>(json);
        }
        catch (JsonException)
        {
            return null;
        }
        if (raw is null) return null;

        // In strict mode, a payload without an error must literally contain a digits property;
        // error payloads skip this check.
        if (strict && string.IsNullOrWhiteSpace(raw.Error))
        {
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("digits", out _)) return null;
        }

        var bars = new List<Bar>(raw.Bars?.Count ?? 0);
        foreach (var row in raw.Bars ?? [])
        {
            // Each row is time, open, high, low, close, volume. Null or short rows are skipped
            // unless strict.
            if (row is not { Length: >= 6 })
            {
                if (strict) return null; // JSON null or short rows are malformed, not skippable.
                continue;
            }
            // Strict rows need exactly six finite values, plus a positive whole time and a
            // non-negative whole volume, both below 2^63 so the long casts are exact. Example:
            // 1.7e9 passes, 1.5 fails, and 2^63 fails.
            if (strict && (row.Length != 6 || row.Any(double.IsNaN) ||
                row.Any(double.IsInfinity) ||
                row[0] <= 0 || row[0] >= 9_223_372_036_854_775_808d || row[0] != Math.Truncate(row[0]) ||
                row[5] < 0 || row[5] >= 9_223_372_036_854_775_808d || row[5] != Math.Truncate(row[5])))
                return null;
            bars.Add(new Bar(
                OpenTime: (long)row[0],
                Open: row[1],
                High: row[2],
                Low: row[3],
                Close: row[4],
                Volume: (long)row[5]));
        }

        // A blank error becomes null, and a missing symbol or timeframe becomes "".
        return new BarsPayload
        {
            RequestId = raw.RequestId,
            Mt5Account = raw.Mt5Account,
            Symbol = raw.Symbol ?? "",
            Timeframe = raw.Timeframe ?? "",
            Digits = raw.Digits,
            Error = string.IsNullOrWhiteSpace(raw.Error) ? null : raw.Error,
            BeforeOpenTime = raw.BeforeOpenTime,
            HasMore = raw.HasMore,
            Bars = bars,
        };
    }
}
