/*
 * Fetches the server's news list using the bearer token from settings. It returns an empty list
 * when there is no token, on any non-success status, on a null body and on any exception. A 401
 * also raises the session's unauthorized notice so the user is asked to log in again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;
using AiTrader.Models;

namespace AiTrader.Services;

public sealed class NewsApiClient : INewsReader, IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _http;

    public NewsApiClient(AppSettings settings)
    {
        _settings = settings;
        // The client is held for the object's lifetime and released in Dispose.
        _http = ServerApiHttpClient.Create(TimeSpan.FromSeconds(20));
    }

    private Uri BuildUri(string path) =>
        new((_settings.Auth.BaseUrl ?? "").TrimEnd('/') + path);

    public async Task<List<ServerNewsItem>> GetNewsAsync(int limit = 50)
    {
        var token = _settings.Auth.Token;
        if (string.IsNullOrEmpty(token))
            return new List<ServerNewsItem>();

        try
        {
            using var msg = new HttpRequestMessage(HttpMethod.Get, BuildUri($"/api/news?limit={limit}"));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await _http.SendAsync(msg).ConfigureAwait(false);
            // The 401 is reported before the general non-success check, which then returns the
            // empty list.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            if (!resp.IsSuccessStatusCode)
                return new List<ServerNewsItem>();

            return await resp.Content.ReadFromJsonAsync<List<ServerNewsItem>>().ConfigureAwait(false)
                   ?? new List<ServerNewsItem>();
        }
        catch
        {
            return new List<ServerNewsItem>();
        }
    }

    public void Dispose() => _http.Dispose();
}
