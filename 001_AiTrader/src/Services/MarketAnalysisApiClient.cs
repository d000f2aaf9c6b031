using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// Reads the server's published market analysis (the market calendar and calendar follow). A symbol
/// with no analysis yet answers null; every other failure throws, and the callers mark their view
/// stale and retry.
/// </summary>
public sealed class MarketAnalysisApiClient : IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _http;

    public MarketAnalysisApiClient(AppSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        _http = new HttpClient(handler ?? ServerApiHttpClient.CreateHandler()) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>The symbols the server publishes analysis for.</summary>
    public async Task<IReadOnlyList<string>> GetSymbolsAsync(CancellationToken ct)
    {
        var symbols = await GetAsync<List<MarketAnalysisSymbolDto>>("/api/market-analysis/symbols", ct).ConfigureAwait(false);
        return symbols?.Select(s => s.Symbol).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray() ?? [];
    }

    /// <summary>The latest analysis of every timeframe, or null when the symbol has none yet.</summary>
    public Task<MarketAnalysisLatestDto?> GetCurrentAsync(string symbol, CancellationToken ct) =>
        GetAsync<MarketAnalysisLatestDto>("/api/market-analysis/current?symbol=" + Uri.EscapeDataString(symbol), ct);

    /// <summary>The analysis that calendar follow trades on, or null when the symbol has none yet.</summary>
    public Task<MarketAnalysisLatestDto?> GetFollowAnalysisAsync(string symbol, CancellationToken ct) =>
        GetAsync<MarketAnalysisLatestDto>("/api/market-analysis/follow?symbol=" + Uri.EscapeDataString(symbol), ct);

    /// <summary>The signed-in customer that calendar follow runs are kept under.</summary>
    public Task<CalendarFollowSession?> GetFollowSessionAsync(CancellationToken ct) =>
        GetAsync<CalendarFollowSession>("/api/market-analysis/follow/session", ct);

    /// <summary>The calendar strategies offered for a symbol, or null when it has none.</summary>
    public Task<CalendarFollowStrategyCatalog?> GetFollowStrategiesAsync(string symbol, CancellationToken ct) =>
        GetAsync<CalendarFollowStrategyCatalog>("/api/market-analysis/follow/strategies?symbol=" + Uri.EscapeDataString(symbol), ct);

    /// <summary>Newest first, at most <paramref name="limit"/> items, older than <paramref name="before"/> when given.</summary>
    public async Task<IReadOnlyList<MarketAnalysisHistoryItemDto>> GetHistoryAsync(
        string symbol, string timeframe, int limit, CancellationToken ct, DateTime? before = null)
    {
        var path = "/api/market-analysis/history?symbol=" + Uri.EscapeDataString(symbol)
            + "&timeframe=" + Uri.EscapeDataString(timeframe)
            + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
        if (before is { } b)
            path += "&before=" + Uri.EscapeDataString(b.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        return await GetAsync<List<MarketAnalysisHistoryItemDto>>(path, ct).ConfigureAwait(false) ?? [];
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct) where T : class
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, (_settings.Auth.BaseUrl ?? "").TrimEnd('/') + path);
        if (!string.IsNullOrWhiteSpace(_settings.Auth.Token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Auth.Token);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            SessionState.NotifyUnauthorized("登录已失效，请重新登录");
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent) return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();
}
