using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using AiTrader.Models;
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// Client of the vendor server for the account: sign-in, registration and password flows, phone
/// binding, the account and its ledger, activation, recharge, the support contact, the AI relay and
/// the broadcast inbox address. Every answer is the server's; the client grants nothing itself.
/// Failures come back as the values the callers test for (false, null, an error text); only a
/// cancellation by the caller is thrown.
/// </summary>
public sealed class AuthApiClient : IDisposable
{
    private const string SessionExpired = "登录已失效，请重新登录";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly AppSettings _settings;
    private readonly HttpMessageHandler _handler;
    // Account calls stop after 20 seconds; AI answers may take minutes, so they use their own
    // client over the same handler.
    private readonly HttpClient _http;
    private readonly HttpClient _aiHttp;

    /// <summary>
    /// The startup crypto is taken for the callers' signature; no answer of this server is
    /// encrypted on the client.
    /// </summary>
    public AuthApiClient(AppSettings settings, CredentialCrypto crypto, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        _handler = handler ?? ServerApiHttpClient.CreateHandler();
        _http = new HttpClient(_handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(20) };
        _aiHttp = new HttpClient(_handler, disposeHandler: false) { Timeout = TimeSpan.FromMinutes(5) };
    }

    private Uri BuildUri(string path) => new((_settings.Auth.BaseUrl ?? "").TrimEnd('/') + path);

    // ---- sign-in, registration, passwords ----

    /// <summary>
    /// On success the token, user name and expiry are set in the settings; the login window saves
    /// them with the remember-password choice.
    /// </summary>
    public async Task<(bool Ok, LoginResult? Result, string? Error)> LoginAsync(string identifier, string password)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/auth/login",
            new { username = identifier, password }, bearer: false).ConfigureAwait(false);
        var result = answer.Ok ? Parse<LoginResult>(answer.Body) : null;
        if (result is null || string.IsNullOrEmpty(result.Token))
            return (false, null, answer.Error ?? "服务器响应格式错误");
        _settings.Auth.Token = result.Token;
        _settings.Auth.Username = result.Username;
        _settings.Auth.ExpiresAt = result.ExpiresAtUtc;
        return (true, result, null);
    }

    /// <summary>Best effort: asks the server to revoke the token; its answer is not checked.</summary>
    public async Task LogoutAsync()
    {
        // A 401 here only means the session is already gone, so no session notice is raised.
        await SendAsync(HttpMethod.Post, "/api/auth/logout", null, bearer: true, sessionCheck: false)
            .ConfigureAwait(false);
    }

    public Task<(bool Ok, string Message, int Cooldown)> SendRegistrationCodeAsync(string phone, string inviteCode) =>
        SendCodeAsync("/api/auth/register/code", new { phone, inviteCode }, bearer: false);

    public async Task<(bool Ok, string? Message)> RegisterAsync(string username, string password, string nickname,
        string email, string phone, string? inviteCode, string smsCode)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/auth/register",
            new { username, password, nickname, email, phone, inviteCode, smsCode }, bearer: false).ConfigureAwait(false);
        return (answer.Ok, answer.Ok ? Parse<Reply>(answer.Body)?.Message : answer.Error);
    }

    public Task<(bool Ok, string Message, int Cooldown)> SendPasswordResetCodeAsync(string phone) =>
        SendCodeAsync("/api/auth/password-reset/code", new { phone }, bearer: false);

    /// <summary>Returns the user name of the reset account, or null with the error.</summary>
    public async Task<(string? Username, string? Error)> ResetPasswordAsync(string phone, string smsCode, string newPassword)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/auth/password-reset",
            new { phone, smsCode, newPassword }, bearer: false).ConfigureAwait(false);
        if (!answer.Ok) return (null, answer.Error);
        var username = Parse<ResetReply>(answer.Body)?.Username;
        return string.IsNullOrEmpty(username) ? (null, "服务器响应格式错误") : (username, null);
    }

    /// <summary>A reset request that an administrator reviews; ServerMessage is the server's note.</summary>
    public async Task<(bool Ok, string? ServerMessage, string? Error)> RequestPasswordResetAsync(
        string username, string? contact, string? reason)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/auth/password-reset/request",
            new { username, contact, reason }, bearer: false).ConfigureAwait(false);
        return answer.Ok ? (true, Parse<Reply>(answer.Body)?.Message, null) : (false, null, answer.Error);
    }

    public async Task<(bool Ok, string? Error)> ChangePasswordAsync(string oldPassword, string newPassword)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/auth/change-password",
            new { oldPassword, newPassword }, bearer: true).ConfigureAwait(false);
        return (answer.Ok, answer.Error);
    }

    // ---- phone binding ----

    /// <summary>True when a verified phone is bound, false when not, null when unknown.</summary>
    public async Task<bool?> GetPhoneBindingStatusAsync()
    {
        var answer = await SendAsync(HttpMethod.Get, "/api/auth/phone", null, bearer: true).ConfigureAwait(false);
        return answer.Ok ? Parse<PhoneReply>(answer.Body)?.Bound : null;
    }

    /// <summary>The current password is required (not null) when replacing a bound phone.</summary>
    public Task<(bool Ok, string Message, int Cooldown)> SendPhoneBindingCodeAsync(string phone, string? currentPassword) =>
        SendCodeAsync("/api/auth/phone/code", new { phone, currentPassword }, bearer: true);

    public async Task<(bool Ok, string? Error)> BindPhoneAsync(string phone, string smsCode, string? currentPassword)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/auth/phone",
            new { phone, smsCode, currentPassword }, bearer: true).ConfigureAwait(false);
        return (answer.Ok, answer.Error);
    }

    // ---- account, billing, recharge ----

    public async Task<AccountInfo?> GetAccountAsync()
    {
        var answer = await SendAsync(HttpMethod.Get, "/api/account", null, bearer: true).ConfigureAwait(false);
        return answer.Ok ? Parse<AccountInfo>(answer.Body) : null;
    }

    /// <summary>
    /// One page of the ledger, or null when it cannot be read. The dates bound the day range in
    /// local time and are sent in UTC; an empty type means every type.
    /// </summary>
    public async Task<LedgerPage?> GetLedgerAsync(int page, int pageSize, DateTime? start, DateTime? end, string type)
    {
        var q = $"?page={page}&pageSize={pageSize}";
        if (!string.IsNullOrEmpty(type)) q += "&type=" + Uri.EscapeDataString(type);
        if (start is { } s) q += "&start=" + Uri.EscapeDataString(s.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        if (end is { } e) q += "&end=" + Uri.EscapeDataString(e.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        var answer = await SendAsync(HttpMethod.Get, "/api/account/ledger" + q, null, bearer: true).ConfigureAwait(false);
        return answer.Ok ? Parse<LedgerPage>(answer.Body) : null;
    }

    /// <summary>The server deducts the price of <paramref name="kind"/> and answers the new balance.</summary>
    public async Task<(ChargeResult? Result, AiCredentials? Credentials, string? Error)> ChargeAsync(string kind, string note)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/billing/charge", new { kind, note }, bearer: true)
            .ConfigureAwait(false);
        var result = answer.Ok ? Parse<ChargeResult>(answer.Body) : null;
        if (result is null) return (null, null, answer.Error ?? "服务器响应格式错误");
        return (result, Parse<ChargeReply>(answer.Body)?.Credentials, null);
    }

    /// <summary>Redeems an activation code; the expiry is the one the server sets.</summary>
    public Task<(bool Ok, DateTime? VipExpiresAt, string? Error)> ActivateAsync(string code) =>
        RedeemAsync("/api/account/activate", code);

    /// <summary>Redeems a renewal code; the server adds its days to the current expiry.</summary>
    public Task<(bool Ok, DateTime? VipExpiresAt, string? Error)> RenewVipAsync(string code) =>
        RedeemAsync("/api/account/renew", code);

    private async Task<(bool Ok, DateTime? VipExpiresAt, string? Error)> RedeemAsync(string path, string code)
    {
        var answer = await SendAsync(HttpMethod.Post, path, new { code }, bearer: true).ConfigureAwait(false);
        var reply = answer.Ok ? Parse<VipReply>(answer.Body) : null;
        return reply?.VipExpiresAt is { } expires ? (true, expires, null) : (false, null, answer.Error ?? "服务器响应格式错误");
    }

    public async Task<(bool Ok, RechargeOrder? Order, string? Error)> CreateRechargeAsync(long amountFen)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/recharge", new { amountFen }, bearer: true)
            .ConfigureAwait(false);
        var order = answer.Ok ? Parse<RechargeOrder>(answer.Body) : null;
        return order is { OrderId.Length: > 0, PayUrl.Length: > 0 }
            ? (true, order, null)
            : (false, null, answer.Error ?? "服务器响应格式错误");
    }

    /// <summary>The order status ("Pending", "Paid", "Expired", "Failed"), or null when unknown.</summary>
    public async Task<string?> GetRechargeStatusAsync(string orderId)
    {
        var answer = await SendAsync(HttpMethod.Get, "/api/recharge/" + Uri.EscapeDataString(orderId), null,
            bearer: true).ConfigureAwait(false);
        return answer.Ok ? Parse<RechargeStatusReply>(answer.Body)?.Status : null;
    }

    public async Task<string?> GetSupportWeChatAsync()
    {
        var answer = await SendAsync(HttpMethod.Get, "/api/support/contact", null, bearer: false).ConfigureAwait(false);
        return answer.Ok ? Parse<SupportReply>(answer.Body)?.WeChat : null;
    }

    /// <summary>Tells the server this signed-in customer is online.</summary>
    public async Task<bool> HeartbeatAsync(CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/customer/heartbeat", null, bearer: true, ct)
            .ConfigureAwait(false);
        return answer.Ok;
    }

    /// <summary>The inbox of broadcast messages at /api/inbox, read with the current token.</summary>
    public BroadcastInbox CreateBroadcastInbox() =>
        BroadcastInboxHttp.Create(_http, BuildUri("/api/inbox"), _settings.Auth.Token ?? "", response =>
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized(SessionExpired);
        });

    // ---- AI relay (the server picks the model and bills the call) ----

    public async Task<(string? Content, string? Error)> ChatAsync(string role, string kind, object[] messages,
        string? responseFormat, string? note, CancellationToken ct, string? runClientGuid = null, string? symbol = null)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/ai/chat",
            new { role, kind, messages, responseFormat, note, runClientGuid, symbol }, bearer: true, ct, _aiHttp)
            .ConfigureAwait(false);
        if (!answer.Ok) return (null, answer.Error);
        var reply = Parse<ChatReply>(answer.Body);
        return reply is null ? (null, "服务器响应格式错误") : (reply.Content, null);
    }

    /// <summary>
    /// Streams the answer as server-sent events: each "data:" line is {"delta": text} or
    /// {"error": text}, and "data: [DONE]" ends it. <paramref name="onDelta"/> gets each piece as it
    /// arrives; the result is the whole text. A stream cut before [DONE] is an error.
    /// </summary>
    public async Task<(string? Content, string? Error)> ChatStreamAsync(string role, string kind, object[] messages,
        string? responseFormat, string? note, Action<string> onDelta, CancellationToken ct)
    {
        var token = _settings.Auth.Token;
        if (string.IsNullOrWhiteSpace(token)) return (null, "请先登录");
        try
        {
            using var msg = CreateRequest(HttpMethod.Post, "/api/ai/chat/stream",
                new { role, kind, messages, responseFormat, note }, token);
            msg.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            using var resp = await _aiHttp.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return (null, await FailureAsync(resp, sessionCheck: true, ct).ConfigureAwait(false));
            using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), Encoding.UTF8);
            var text = new StringBuilder();
            while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
            {
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                var data = line[5..].Trim();
                if (data == "[DONE]") return (text.ToString(), null);
                var chunk = Parse<StreamChunk>(data);
                if (chunk?.Error is { } error) return (null, error);
                if (string.IsNullOrEmpty(chunk?.Delta)) continue;
                text.Append(chunk.Delta);
                onDelta(chunk.Delta);
            }
            return (null, "AI 回复中断，请重试");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return (null, TransportError(ex)); }
    }

    /// <summary>An analysis whose market data the server supplies; the reply carries that data.</summary>
    public async Task<(AiMarketReply? Reply, string? Error)> ChatWithMarketAsync(string role, object[] messages,
        AiMarketRequest market, CancellationToken ct)
    {
        var answer = await SendAsync(HttpMethod.Post, "/api/ai/chat/market",
            new { role, messages, market }, bearer: true, ct, _aiHttp).ConfigureAwait(false);
        if (!answer.Ok) return (null, answer.Error);
        var reply = Parse<AiMarketReply>(answer.Body);
        return reply is null ? (null, "服务器响应格式错误") : (reply, null);
    }

    public void Dispose()
    {
        _http.Dispose();
        _aiHttp.Dispose();
        _handler.Dispose();
    }

    // ---- transport ----

    private readonly record struct Answer(bool Ok, string Body, string? Error);

    /// <summary>
    /// One round trip. A bearer call without a token fails before the network, a 401 on a bearer
    /// call raises the session notice, and a failure carries the server's "error" (or "message")
    /// text. Only the caller's cancellation is thrown.
    /// </summary>
    private async Task<Answer> SendAsync(HttpMethod method, string path, object? body, bool bearer,
        CancellationToken ct = default, HttpClient? client = null, bool sessionCheck = true)
    {
        var token = bearer ? _settings.Auth.Token : null;
        if (bearer && string.IsNullOrWhiteSpace(token)) return new(false, "", "请先登录");
        try
        {
            using var msg = CreateRequest(method, path, body, token);
            using var resp = await (client ?? _http).SendAsync(msg, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                var error = await FailureAsync(resp, bearer && sessionCheck, ct).ConfigureAwait(false);
                // The refusal's body is kept: a refused code request carries its cooldown in it.
                return new(false, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false), error);
            }
            return new(true, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { return new(false, "", TransportError(ex)); }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string path, object? body, string? token)
    {
        var msg = new HttpRequestMessage(method, BuildUri(path));
        if (token is not null) msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) msg.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return msg;
    }

    private static async Task<string> FailureAsync(HttpResponseMessage resp, bool sessionCheck, CancellationToken ct)
    {
        if (resp.StatusCode == HttpStatusCode.Unauthorized && sessionCheck)
        {
            SessionState.NotifyUnauthorized(SessionExpired);
            return SessionExpired;
        }
        var body = "";
        try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch (HttpRequestException) { }
        var reply = Parse<Reply>(body);
        return reply?.Error ?? reply?.Message ?? $"服务器错误（HTTP {(int)resp.StatusCode}）";
    }

    private static string TransportError(Exception ex) => ex switch
    {
        // HttpClient reports its own timeout as a cancellation the caller did not ask for.
        OperationCanceledException => "请求超时，请稍后重试",
        HttpRequestException => "无法连接服务器，请检查网络",
        _ => "请求失败：" + ex.Message,
    };

    private static T? Parse<T>(string body) where T : class
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try { return JsonSerializer.Deserialize<T>(body, Json); }
        catch (JsonException) { return null; }
    }

    private async Task<(bool Ok, string Message, int Cooldown)> SendCodeAsync(string path, object body, bool bearer)
    {
        var answer = await SendAsync(HttpMethod.Post, path, body, bearer).ConfigureAwait(false);
        // The cooldown counts on a refusal too, e.g. a code asked for again too early.
        var reply = Parse<Reply>(answer.Body);
        return (answer.Ok, answer.Ok ? reply?.Message ?? "验证码已发送" : answer.Error!, reply?.CooldownSeconds ?? 0);
    }

    // ---- JSON shapes ----

    /// <summary>The common answer of a form call: a message or error and, for codes, the cooldown.</summary>
    private sealed class Reply
    {
        public string? Message { get; set; }
        public string? Error { get; set; }
        public int CooldownSeconds { get; set; }
    }

    private sealed record ResetReply(string? Username);
    private sealed record PhoneReply(bool? Bound);
    private sealed record VipReply(DateTime? VipExpiresAt);
    private sealed record ChargeReply(AiCredentials? Credentials);
    private sealed record RechargeStatusReply(string? Status);
    private sealed record SupportReply(string? WeChat);
    private sealed record ChatReply(string? Content);
    private sealed record StreamChunk(string? Delta, string? Error);

    public sealed class LoginResult
    {
        public string Token { get; set; } = "";
        public string Username { get; set; } = "";
        public DateTime? ExpiresAtUtc { get; set; }
        /// <summary>Set when an administrator reset the password; the user must change it first.</summary>
        public bool MustChangePassword { get; set; }
    }

    /// <summary>The account as the server bills it: balance, VIP expiry (UTC), prices and limits.</summary>
    public sealed class AccountInfo
    {
        public decimal Balance { get; set; }
        public DateTime? VipExpiresAt { get; set; }
        public decimal AutoAnalyzePrice { get; set; }
        public decimal ManualAnalyzePrice { get; set; }
        public decimal PromptGeneratePrice { get; set; }
        public decimal PromptRevisionPrice { get; set; }
        public int FreeManualPerDay { get; set; }
        public int FreeManualUsedToday { get; set; }
        public decimal AutoAnalyzeDebtLimit { get; set; }
        public bool CanSwitchDistributor { get; set; }
    }

    public sealed class ChargeResult
    {
        public decimal Balance { get; set; }
    }

    public sealed class LedgerPage
    {
        public List<LedgerItem> Items { get; set; } = new();
        public bool HasMore { get; set; }
        public int TotalPages { get; set; }
    }

    public sealed class LedgerItem
    {
        public string? Type { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? Note { get; set; }
        public decimal Amount { get; set; }
        public decimal BalanceAfter { get; set; }
        public bool IsCredit { get; set; }
    }

    public sealed class RechargeOrder
    {
        public string OrderId { get; set; } = "";
        public string PayUrl { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
    }
}
