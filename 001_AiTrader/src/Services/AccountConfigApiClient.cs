using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace AiTrader.Services;

/// <summary>
/// Syncs the per-MT5-account settings slice (<see cref="AccountConfigSubset"/>) with the server, so a
/// second machine signing in to the same account gets the same settings. Every call answers null
/// when signed out or on any failure; a cancellation by the caller is thrown.
/// </summary>
public sealed class AccountConfigApiClient : IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _http;

    public AccountConfigApiClient(AppSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        _http = new HttpClient(handler ?? ServerApiHttpClient.CreateHandler()) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>Whether the server holds a slice for this login, and its version.</summary>
    public Task<AccountConfigMeta?> MetaAsync(long mt5Login, CancellationToken ct = default) =>
        SendAsync<AccountConfigMeta>(HttpMethod.Get, $"/api/account-config/{mt5Login}/meta", null, ct);

    public Task<AccountConfigDownload?> GetAsync(long mt5Login, CancellationToken ct = default) =>
        SendAsync<AccountConfigDownload>(HttpMethod.Get, $"/api/account-config/{mt5Login}", null, ct);

    /// <summary>Stores the slice under its login; the server answers the version it now holds.</summary>
    public Task<AccountConfigMeta?> UploadAsync(AccountConfigSubset config, CancellationToken ct = default) =>
        SendAsync<AccountConfigMeta>(HttpMethod.Put, $"/api/account-config/{config.Mt5Login}", config, ct);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, AccountConfigSubset? body, CancellationToken ct)
        where T : class
    {
        var token = _settings.Auth.Token;
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            using var msg = new HttpRequestMessage(method, (_settings.Auth.BaseUrl ?? "").TrimEnd('/') + path);
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null) msg.Content = JsonContent.Create(body);
            using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    public void Dispose() => _http.Dispose();
}

public class AccountConfigMeta
{
    [JsonPropertyName("exists")] public bool Exists { get; set; }
    [JsonPropertyName("version")] public long Version { get; set; }
    [JsonPropertyName("updatedAtUtc")] public DateTime? UpdatedAtUtc { get; set; }
}

/// <summary>The stored slice with its version; Config is null when nothing is stored.</summary>
public sealed class AccountConfigDownload : AccountConfigMeta
{
    [JsonPropertyName("config")] public AccountConfigSubset? Config { get; set; }
}
