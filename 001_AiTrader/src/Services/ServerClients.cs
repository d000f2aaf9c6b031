/*
 * Sends the app's sync traffic to a server whose base URL and bearer token are read from the
 * shared AppSettings on every call, so a changed token takes effect on the next request without
 * rebuilding the client. Each public method builds an absolute URI, attaches "Bearer <token>",
 * sends JSON, multipart or a bodiless request, and on HTTP 401 raises
 * SessionState.NotifyUnauthorized before handling the result. Failures are reported as null or
 * false rather than thrown. The DTO classes at the end fix the JSON names the requests and
 * responses use.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AiTrader.Models;
using AiTrader.Protocol;
using Microsoft.EntityFrameworkCore;

namespace AiTrader.Services;

/// <summary>
/// HTTP client mirroring IpcClient responsibilities: fire-and-forget upload per event,
/// paginated pull for sync, JWT bearer auth.
/// </summary>
public sealed class SyncApiClient : IDisposable
{
    /// <summary>
    /// Held by reference and never copied, so token and base URL edits made elsewhere are seen
    /// here.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// One HttpClient per instance, reused for every request and released only by Dispose.
    /// </summary>
    private readonly HttpClient _http;

    // Read the live settings object so a re-login's fresh JWT is used for the next call.
    internal string Username => _settings.Auth.Username;

    /// <summary>
    /// A non-null handler replaces the default network stack, for example a stub in tests; the
    /// instance is then owned by the HttpClient created on it.
    /// </summary>
    public SyncApiClient(AppSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        _http = handler != null ? new HttpClient(handler) : ServerApiHttpClient.Create(TimeSpan.FromSeconds(20));
        // Set after either branch so an injected-handler client gets the same 20-second limit
        // instead of HttpClient's default.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>
    /// Trailing slashes are trimmed from the base so it joins cleanly with paths that start with
    /// "/": "x/" plus "/api/sync/upload" gives "x/api/sync/upload". Every caller invokes this
    /// inside its try, so a malformed URI ends in that method's catch.
    /// </summary>
    private Uri BuildUri(string path) => new((_settings.Auth.BaseUrl ?? "").TrimEnd('/') + path);

    /// <summary>POST a batch; returns the accepted GUIDs, or null on any failure.</summary>
    public async Task<SyncUploadResponse?> UploadAsync(SyncUploadRequest req, CancellationToken ct = default)
    {
        var token = _settings.Auth.Token;
        // Only null or empty counts as signed out here; a whitespace-only token is still sent,
        // unlike the MT5 uploads, which use IsNullOrWhiteSpace.
        if (string.IsNullOrEmpty(token)) return null;

        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, BuildUri("/api/sync/upload"));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            msg.Content = JsonContent.Create(req);
            using var resp = await _http.SendAsync(msg, ct);
            // A 401 notifies the session and still falls through to the non-success return, so the
            // caller also sees null.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            if (!resp.IsSuccessStatusCode) return null;
            // A body that is not valid JSON throws and lands in the general catch, giving null; a
            // literal JSON null also yields null.
            return await resp.Content.ReadFromJsonAsync<SyncUploadResponse>(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>POST the latest MT5 Balance/Equity snapshot. False on any failure;
    /// <see cref="OperationCanceledException"/> propagates when the caller cancels.</summary>
    public Task<bool> UploadMt5AccountBalanceAsync(Mt5AccountBalanceSnapshot snapshot, CancellationToken ct)
        => UploadAccountSnapshotAsync("/api/sync/mt5-account-balance", snapshot, ct);

    /// <summary>
    /// POSTs the MT5 account profile snapshot with the same rules as the balance upload: false when
    /// signed out or on failure, cancellation rethrown.
    /// </summary>
    public Task<bool> UploadMt5AccountProfileAsync(Mt5AccountProfileSnapshot snapshot, CancellationToken ct)
        => UploadAccountSnapshotAsync("/api/sync/mt5-account-profile", snapshot, ct);

    /// <summary>
    /// Shared by both account snapshot uploads; T is whatever JsonContent serializes, and only the
    /// status code matters, since the response body is never read.
    /// </summary>
    private async Task<bool> UploadAccountSnapshotAsync<T>(string path, T snapshot, CancellationToken ct)
    {
        // The token is read again on the next line rather than cached, so a token changed between
        // the two reads would be the one sent.
        if (string.IsNullOrWhiteSpace(_settings.Auth.Token)) return false;
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, BuildUri(path));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Auth.Token);
            msg.Content = JsonContent.Create(snapshot);
            using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            return resp.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    /// <summary>POST the read-only MT5 history batch.</summary>
    public async Task<bool> UploadMt5StatisticsAsync(Mt5StatisticsBatch batch, CancellationToken ct)
    {
        // Same flow as UploadAccountSnapshotAsync with a fixed path; true means only a 2xx status,
        // since the body is ignored.
        if (string.IsNullOrWhiteSpace(_settings.Auth.Token)) return false;
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, BuildUri("/api/sync/mt5-statistics"));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Auth.Token);
            msg.Content = JsonContent.Create(batch);
            using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            return resp.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    /// <summary>POST one or more historical trades.</summary>
    public async Task<Mt5HistoryUploadResponse?> UploadMt5HistoryAsync(List<Mt5HistoryTrade> trades, CancellationToken ct)
    {
        // The token is captured once, so the value checked is the value put in the Authorization
        // header.
        var token = _settings.Auth.Token;
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, BuildUri("/api/sync/mt5-history"));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The trades list is wrapped in Mt5HistoryUploadRequest, so the body is that object's
            // JSON rather than a bare array.
            msg.Content = JsonContent.Create(new Mt5HistoryUploadRequest(trades));
            using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            // The response body is parsed only on 2xx; any non-success, including the 401 just
            // reported, returns null.
            return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<Mt5HistoryUploadResponse>(ct).ConfigureAwait(false) : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>GET paginated history rows (used for second-machine pull).</summary>
    public async Task<SyncHistoryResponse?> HistoryAsync(DateTime? since, int page, int pageSize, CancellationToken ct = default)
    {
        var token = _settings.Auth.Token;
        if (string.IsNullOrEmpty(token)) return null;
        try
        {
            // Paging values go in unchecked, so zero or negative numbers are sent as written: page
            // 2 with size 50 gives "?page=2&pageSize=50".
            var q = $"?page={page}&pageSize={pageSize}";
            // The "o" round-trip format keeps the DateTime's precision and offset marker; escaping
            // keeps its ':' and '+' characters from being read as query syntax.
            if (since != null) q += "&since=" + Uri.EscapeDataString(since.Value.ToString("o"));
            using var msg = new HttpRequestMessage(HttpMethod.Get, BuildUri("/api/sync/history" + q));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized) SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            if (!resp.IsSuccessStatusCode) return null;
            // HasMore in the result tells the caller whether to request the next page.
            return await resp.Content.ReadFromJsonAsync<SyncHistoryResponse>(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>Last screenshot upload error — for diagnostics.</summary>
    public string? LastScreenshotError { get; private set; }

    /// <summary>
    /// POST one PNG; returns the server-side relative path, or null (error stored in LastScreenshotError).
    /// </summary>
    public async Task<string?> UploadScreenshotAsync(string clientGuid, byte[] pngBytes, int index = 0)
    {
        // Cleared first so the property always describes the latest call, including a successful
        // one.
        LastScreenshotError = null;
        var token = _settings.Auth.Token;
        if (string.IsNullOrEmpty(token) || pngBytes.Length == 0)
        {
            // The token is tested first, so with both missing the message reports the token.
            LastScreenshotError = string.IsNullOrEmpty(token) ? "无登录令牌" : "图片字节为空";
            return null;
        }

        try
        {
            // Disposing the multipart content also disposes the string and byte parts added to it.
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(clientGuid), "clientGuid");
            content.Add(new StringContent(index.ToString()), "index");
            var file = new ByteArrayContent(pngBytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // The form field is named "file" with a file name built from the guid and index: guid
            // "abc" with index 1 sends "abc_1.png".
            content.Add(file, "file", $"{clientGuid}_{index}.png");

            using var msg = new HttpRequestMessage(HttpMethod.Post, BuildUri("/api/sync/screenshot"));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            msg.Content = content;
            // No cancellation token is passed here, so only the 20-second client timeout can stop
            // this request; a timeout is caught below and stored as the error text.
            using var resp = await _http.SendAsync(msg);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            if (!resp.IsSuccessStatusCode)
            {
                var body = "";
                // Reading the error body is best effort; if it throws, the message is built with
                // an empty body.
                try { body = await resp.Content.ReadAsStringAsync(); } catch { }
                // The body is cut to 200 characters, so a long server error page cannot swell the
                // diagnostic string.
                if (body.Length > 200) body = body[..200];
                LastScreenshotError = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}; body={body}";
                return null;
            }
            // If the server omits screenshotPath, the DTO default "" is returned rather than null.
            var r = await resp.Content.ReadFromJsonAsync<ScreenshotUploadResponse>();
            return r?.ScreenshotPath;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is turned into "TypeName: message" and a
            // null return.
            LastScreenshotError = $"{ex.GetType().Name}: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Asks the server to delete a synchronized analysis. False when signed out, the guid is blank,
    /// the request fails or the server does not report success.
    /// </summary>
    public async Task<bool> DeleteAnalysisAsync(string clientGuid)
    {
        var token = _settings.Auth.Token;
        // A blank guid returns false before any request, which would otherwise hit the bare
        // collection path.
        if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(clientGuid)) return false;

        try
        {
            // The guid is escaped so characters such as '/' stay inside one path segment.
            using var msg = new HttpRequestMessage(HttpMethod.Delete, BuildUri("/api/sync/analysis/" + Uri.EscapeDataString(clientGuid)));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(msg);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Download a screenshot by analysis guid. Returns null if missing/not owned.</summary>
    public async Task<byte[]?> DownloadScreenshotAsync(string clientGuid, int index = 0)
    {
        var token = _settings.Auth.Token;
        // Both checks return null with no request, the same result as a missing or not-owned
        // screenshot.
        if (string.IsNullOrEmpty(token) || string.IsNullOrWhiteSpace(clientGuid)) return null;
        try
        {
            using var msg = new HttpRequestMessage(
                HttpMethod.Get,
                BuildUri($"/api/sync/screenshot/{Uri.EscapeDataString(clientGuid)}/{index}"));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(msg);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            if (!resp.IsSuccessStatusCode) return null;
            // The raw bytes are returned without checking the content type or that they are a PNG.
            return await resp.Content.ReadAsByteArrayAsync();
        }
        catch { return null; }
    }

    /// <summary>
    /// Disposes the HttpClient and with it the injected or created handler; the instance must not
    /// be used afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

// --- DTOs (JSON-shaped to match server contracts) ---

public sealed class AnalysisDto
{
    /// <summary>
    /// Non-nullable strings start as "", so a field absent from incoming JSON deserializes as ""
    /// rather than null.
    /// </summary>
    [JsonPropertyName("clientGuid")] public string ClientGuid { get; set; } = "";
    [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
    /// <summary>
    /// The default "AI1" is kept when the server's JSON has no stage field.
    /// </summary>
    [JsonPropertyName("stage")] public string Stage { get; set; } = "AI1";
    [JsonPropertyName("mt5Account")] public long Mt5Account { get; set; }
    [JsonPropertyName("createdAtUtc")] public DateTime CreatedAtUtc { get; set; }
    [JsonPropertyName("analyzedAtLocal")] public DateTime AnalyzedAtLocal { get; set; }
    [JsonPropertyName("decision")] public string? Decision { get; set; }
    [JsonPropertyName("confidence")] public int? Confidence { get; set; }
    [JsonPropertyName("slPoints")] public int? SlPoints { get; set; }
    [JsonPropertyName("tpPoints")] public int? TpPoints { get; set; }
    [JsonPropertyName("marketState")] public string? MarketState { get; set; }
    [JsonPropertyName("supportLevels")] public string? SupportLevels { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("riskVerdict")] public string? RiskVerdict { get; set; }
    [JsonPropertyName("riskLevel")] public string? RiskLevel { get; set; }
    [JsonPropertyName("riskReason")] public string? RiskReason { get; set; }
    [JsonPropertyName("monitorAction")] public string? MonitorAction { get; set; }
    [JsonPropertyName("monitorConfidence")] public int? MonitorConfidence { get; set; }
    [JsonPropertyName("monitorNewSlPoints")] public int? MonitorNewSlPoints { get; set; }
    [JsonPropertyName("monitorReason")] public string? MonitorReason { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("promptText")] public string? PromptText { get; set; }
    [JsonPropertyName("resultText")] public string? ResultText { get; set; }
    [JsonPropertyName("screenshotPath")] public string? ScreenshotPath { get; set; }
    [JsonPropertyName("conversationId")] public string? ConversationId { get; set; }
    [JsonPropertyName("turnIndex")] public int TurnIndex { get; set; }
    /// <summary>
    /// A list of paths for several screenshots, kept next to the single ScreenshotPath above.
    /// </summary>
    [JsonPropertyName("screenshotPaths")] public List<string>? ScreenshotPaths { get; set; }
    [JsonPropertyName("marketJson")] public string? MarketJson { get; set; }
    [JsonPropertyName("promptsJson")] public string? PromptsJson { get; set; }
}

/// <summary>
/// One opened position as sent in an upload batch and returned by the history pull; AnalysisGuid
/// ties it to an AnalysisDto by that DTO's ClientGuid.
/// </summary>
public sealed class TradeDto
{
    [JsonPropertyName("clientGuid")] public string ClientGuid { get; set; } = "";
    [JsonPropertyName("mt5Account")] public long Mt5Account { get; set; }
    [JsonPropertyName("ticket")] public long Ticket { get; set; }
    [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
    [JsonPropertyName("side")] public string Side { get; set; } = "";
    [JsonPropertyName("volume")] public double Volume { get; set; }
    [JsonPropertyName("openPrice")] public double OpenPrice { get; set; }
    [JsonPropertyName("sl")] public double Sl { get; set; }
    [JsonPropertyName("tp")] public double Tp { get; set; }
    [JsonPropertyName("openedAtUtc")] public DateTime OpenedAtUtc { get; set; }
    [JsonPropertyName("analysisGuid")] public string? AnalysisGuid { get; set; }
    [JsonPropertyName("comment")] public string? Comment { get; set; }
    [JsonPropertyName("copyLeaderCode")] public string? CopyLeaderCode { get; set; }
}

/// <summary>
/// A close event for a ticket; TradeGuid refers to a TradeDto by its ClientGuid, and ClosePrice and
/// RealizedProfit are nullable, unlike ClosedVolume, which defaults to zero.
/// </summary>
public sealed class CloseDto
{
    [JsonPropertyName("clientGuid")] public string ClientGuid { get; set; } = "";
    [JsonPropertyName("mt5Account")] public long Mt5Account { get; set; }
    [JsonPropertyName("ticket")] public long Ticket { get; set; }
    [JsonPropertyName("tradeGuid")] public string? TradeGuid { get; set; }
    /// <summary>
    /// The default "Closed" is sent unless the caller sets another status.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "Closed";
    [JsonPropertyName("closeReason")] public string? CloseReason { get; set; }
    [JsonPropertyName("closePrice")] public double? ClosePrice { get; set; }
    [JsonPropertyName("realizedProfit")] public double? RealizedProfit { get; set; }
    [JsonPropertyName("closedVolume")] public double ClosedVolume { get; set; }
    [JsonPropertyName("closedAtUtc")] public DateTime ClosedAtUtc { get; set; }
}

/// <summary>
/// One batch for UploadAsync; all three lists start empty, so unused categories serialize as []
/// rather than null.
/// </summary>
public sealed class SyncUploadRequest
{
    [JsonPropertyName("analyses")] public List<AnalysisDto> Analyses { get; set; } = new();
    [JsonPropertyName("trades")] public List<TradeDto> Trades { get; set; } = new();
    [JsonPropertyName("closes")] public List<CloseDto> Closes { get; set; } = new();
}

/// <summary>
/// The accepted GUIDs per category; lists default to empty, so a server that omits a category gives
/// an empty list, not null.
/// </summary>
public sealed class SyncUploadResponse
{
    [JsonPropertyName("analysisGuids")] public List<string> AnalysisGuids { get; set; } = new();
    [JsonPropertyName("tradeGuids")] public List<string> TradeGuids { get; set; } = new();
    [JsonPropertyName("closeGuids")] public List<string> CloseGuids { get; set; } = new();
}

/// <summary>
/// One page of the history pull, using the same three DTO shapes as the upload batch.
/// </summary>
public sealed class SyncHistoryResponse
{
    [JsonPropertyName("analyses")] public List<AnalysisDto> Analyses { get; set; } = new();
    [JsonPropertyName("trades")] public List<TradeDto> Trades { get; set; } = new();
    [JsonPropertyName("closes")] public List<CloseDto> Closes { get; set; } = new();
    /// <summary>
    /// False when absent from the JSON, which ends a caller's paging loop.
    /// </summary>
    [JsonPropertyName("hasMore")] public bool HasMore { get; set; }
}

public sealed class ScreenshotUploadResponse
{
    /// <summary>
    /// Defaults to "", which UploadScreenshotAsync returns as is when the server omits the field.
    /// </summary>
    [JsonPropertyName("screenshotPath")] public string ScreenshotPath { get; set; } = "";
}
