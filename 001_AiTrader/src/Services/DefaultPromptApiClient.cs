/*
 * Fetches the default prompt sets with the stored Bearer token and reports every failure by
 * throwing. Network errors and cancellation from SendAsync pass through unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// Downloads the server's default prompt sets. A failure throws with a message for the user, so
/// the caller keeps the last downloaded catalogue.
/// </summary>
public sealed class DefaultPromptApiClient : IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _http;

    public DefaultPromptApiClient(AppSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        // A separate client over the shared handler factory with a 20-second timeout; an injected
        // handler takes the factory's place.
        _http = new HttpClient(handler ?? ServerApiHttpClient.CreateHandler()) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<List<DefaultPromptSetDto>> DownloadAsync(CancellationToken ct)
    {
        var token = _settings.Auth.Token;
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("请先登录");
        using var msg = new HttpRequestMessage(HttpMethod.Get,
            (_settings.Auth.BaseUrl ?? "").TrimEnd('/') + "/api/prompts/defaults");
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
        // A 401 first notifies the session, then still throws below with status 401.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
            SessionState.NotifyUnauthorized("登录已失效，请重新登录");
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"下载默认提示词失败（HTTP {(int)resp.StatusCode}）", null, resp.StatusCode);
        // A body of JSON null would deserialize to null, so it is turned into an error instead.
        return await resp.Content.ReadFromJsonAsync<List<DefaultPromptSetDto>>(ct).ConfigureAwait(false)
               ?? throw new InvalidDataException("服务器返回了空的默认提示词");
    }

    public void Dispose() => _http.Dispose();
}
