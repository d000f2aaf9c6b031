/*
 * Defines the request and response shapes and the constants for the analysis-ea analyze call,
 * where the request carries a symbol, account, capture time, prompt and named candle frames, and
 * the response returns content or a failure code. It also provides two checks, one for the
 * endpoint address and one for the service key.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

public sealed record AnalysisEaAnalyzeRequest(
    [property: JsonPropertyName("symbol")] string Symbol,
    [property: JsonPropertyName("mt5Account")] long Mt5Account,
    [property: JsonPropertyName("capturedAtUtc")] DateTime CapturedAtUtc,
    [property: JsonPropertyName("prompt")] string Prompt,
    [property: JsonPropertyName("frames")] IReadOnlyDictionary<string, IReadOnlyList<MarketCandleDto>> Frames,
    [property: JsonPropertyName("expectedApiId")] int? ExpectedApiId = null);

public sealed record AnalysisEaAnalyzeResponse(
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("failure")] string? Failure = null,
    [property: JsonPropertyName("nextApiId")] int? NextApiId = null);

public static class AnalysisEaProtocol {
    public const string Purpose = "analysis-ea";
    public const string Path = "/api/analysis-ea/analyze";
    public const string KeyHeader = "X-AnalysisEA-Key";
    public const string ProviderFailed = "provider_failed";
    public const string ProviderSwitched = "provider_switched";

    public static bool IsSecureEndpoint(Uri endpoint) {
        return endpoint.IsAbsoluteUri && (
            endpoint.Scheme == Uri.UriSchemeHttps ||
            endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback) &&
            string.IsNullOrEmpty(endpoint.UserInfo) &&
            string.IsNullOrEmpty(endpoint.Fragment);
    }

    /// <summary>
    /// Null fails the pattern match. Otherwise the key must be 32 to 256 characters long, and each
    /// character must be an ASCII letter, a digit, a hyphen or an underscore.
    /// </summary>
    public static bool IsServiceKey(string? key) {
        return key is { Length: >= 32 and <= 256 } && key.All(ch =>
            char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');
    }
}
