/*
 * Wraps the copy-trading endpoints under /api/copy in typed calls that all pass through one
 * private sender. Each public method builds a relative path from escaped share codes,
 * invariant-culture numbers and optional query pairs, then hands it to SendAsync. It then reshapes
 * the returned Reply into what its callers expect: the bare value, the value with the server's
 * error text, a success flag, or a CopyPublishResult. The two profit-loss reads differ and turn a
 * failed reply into an InvalidOperationException. Reads take the caller's token. The writes pass
 * CancellationToken.None, so the caller cannot cancel them and they end only on a reply, a
 * transport failure or the 20-second timeout.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace AiTrader.Services;

/// <summary>
/// 跟单接口客户端：信号源/发布者广场、详情、订阅、收藏、镜像、发布与心跳，以及盈亏与个人战绩统计。
/// 所有请求带 <c>Authorization: Bearer</c>（每次读取最新 token）；401 触发
/// <see cref="SessionState.NotifyUnauthorized"/>。失败不抛异常，按各方法约定返回 null / false /
/// 失败结果；调用方取消时抛出 <see cref="OperationCanceledException"/>。订阅扣费由服务端完成，
/// 客户端只带回结果。
/// </summary>
public sealed class CopyTradingApiClient : IDisposable
{
    /// <summary>
    /// BuildUri inserts this prefix between the trimmed base URL and each method's path, so every
    /// path handed to SendAsync starts with '/'.
    /// </summary>
    private const string Root = "/api/copy";

    private readonly AppSettings _settings;
    private readonly HttpClient _http;

    public CopyTradingApiClient(AppSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        // An injected handler gets a plain HttpClient around it, and that client owns and later
        // disposes the handler; otherwise the shared factory builds the client.
        _http = handler != null ? new HttpClient(handler) : ServerApiHttpClient.Create(TimeSpan.FromSeconds(20));
        // Set again after both branches so an injected handler gets the same 20-second limit;
        // HttpClient accepts this only before its first request, which the constructor ensures.
        _http.Timeout = TimeSpan.FromSeconds(20);
    }

    /// <summary>当前登录会话的标识；变化即视为换了登录。</summary>
    public string SessionKey => _settings.Auth.Token ?? "";

    // ---- 广场与详情 ----

    public async Task<List<CopyLeaderCardDto>?> GetLeaderCardsAsync(CancellationToken ct = default)
        => (await SendAsync<List<CopyLeaderCardDto>>(HttpMethod.Get, "/leaders", null, ct)).Value;

    /// <summary>
    /// Either bound may be null; Query then leaves that pair out of the query string, and Time
    /// sends non-null bounds as UTC round-trip strings.
    /// </summary>
    public async Task<CopyLeaderDetailDto?> GetLeaderDetailAsync(string shareCode, CancellationToken ct = default,
        DateTime? from = null, DateTime? to = null)
        => (await SendAsync<CopyLeaderDetailDto>(HttpMethod.Get,
            "/leaders/" + Code(shareCode) + Query(("from", Time(from)), ("to", Time(to))), null, ct)).Value;

    /// <summary>
    /// A null and an empty cursor produce the same request, because Query drops both; pass the
    /// previous page's NextCursor to move on.
    /// </summary>
    public async Task<CopyLeaderOrdersPageDto?> GetLeaderOrdersAsync(string shareCode, DateTime? from, DateTime? to,
        string? cursor, CancellationToken ct = default)
        => (await SendAsync<CopyLeaderOrdersPageDto>(HttpMethod.Get,
            "/leaders/" + Code(shareCode) + "/orders" + Query(("from", Time(from)), ("to", Time(to)), ("cursor", cursor)),
            null, ct)).Value;

    /// <summary>
    /// limit is always sent, even 0, because its invariant string is never empty; the other four
    /// pairs vanish when null or empty.
    /// </summary>
    public async Task<List<CopyPublisherCardDto>?> GetPublisherCardsAsync(string? keyword, string? filter, string? sort,
        int limit, string? followShareCode, CancellationToken ct = default)
        => (await SendAsync<List<CopyPublisherCardDto>>(HttpMethod.Get, "/publishers" + Query(
            ("keyword", keyword), ("filter", filter), ("sort", sort),
            ("limit", limit.ToString(CultureInfo.InvariantCulture)), ("follow", followShareCode)), null, ct)).Value;

    public async Task<CopyPublisherProfileDto?> GetPublisherProfileAsync(int publisherCustomerId, CancellationToken ct = default)
        => (await SendAsync<CopyPublisherProfileDto>(HttpMethod.Get, "/publishers/" + Id(publisherCustomerId), null, ct)).Value;

    /// <summary>当前订阅 + 信号源持仓；每 3 秒由跟单对齐调用。失败返回 null。</summary>
    public async Task<CopyMirrorResponse?> GetMirrorAsync(string shareCode, CancellationToken ct = default)
        => (await SendAsync<CopyMirrorResponse>(HttpMethod.Get, "/leaders/" + Code(shareCode) + "/mirror", null, ct)).Value;

    // ---- 订阅与收藏 ----

    public async Task<List<CopySubscriptionDto>?> GetSubscriptionsAsync(CancellationToken ct = default)
        => (await SendAsync<List<CopySubscriptionDto>>(HttpMethod.Get, "/subscriptions", null, ct)).Value;

    /// <summary>订阅信号源。服务端拒绝时 error 为其给出的原因；网络失败时两者都为 null。</summary>
    public async Task<(CopySubscribeResponse? Response, string? Error)> SubscribeWithErrorAsync(CopySubscribeRequest request)
    {
        // Because this runs with CancellationToken.None, a timeout is not treated as caller
        // cancellation and lands in SendAsync's catch-all, giving (null, null).
        var r = await SendAsync<CopySubscribeResponse>(HttpMethod.Post, "/subscriptions", request, CancellationToken.None);
        return (r.Value, r.Error);
    }

    public async Task<(bool Ok, string? Error)> UnsubscribeAsync(string shareCode)
    {
        // readValue: false skips JSON parsing, so an empty success body still counts as Ok instead
        // of failing deserialization.
        var r = await SendAsync<object>(HttpMethod.Delete, "/subscriptions/" + Code(shareCode), null,
            CancellationToken.None, readValue: false);
        return (r.Ok, r.Error);
    }

    /// <summary>订阅发布者（按月扣费由服务端完成）。</summary>
    public async Task<(CopyPublisherSubscriptionDto? Subscription, string? Error)> SubscribePublisherWithErrorAsync(
        int publisherCustomerId)
    {
        // No body is sent; the publisher id in the path and the token are all the request carries.
        var r = await SendAsync<CopyPublisherSubscriptionDto>(HttpMethod.Post,
            "/publishers/" + Id(publisherCustomerId) + "/subscription", null, CancellationToken.None);
        return (r.Value, r.Error);
    }

    /// <summary>
    /// Only the success flag is returned; any reason the server gave is dropped.
    /// </summary>
    public async Task<bool> UnsubscribePublisherAsync(int publisherCustomerId)
        => (await SendAsync<object>(HttpMethod.Delete, "/publishers/" + Id(publisherCustomerId) + "/subscription",
            null, CancellationToken.None, readValue: false)).Ok;

    public async Task<List<CopyExpiringSubscriptionDto>?> GetExpiringPublisherSubscriptionsAsync(CancellationToken ct = default)
        => (await SendAsync<List<CopyExpiringSubscriptionDto>>(HttpMethod.Get, "/publisher-subscriptions/expiring", null, ct)).Value;

    public async Task<List<CopyFavoriteDto>?> GetFavoritesAsync(CancellationToken ct = default)
        => (await SendAsync<List<CopyFavoriteDto>>(HttpMethod.Get, "/favorites", null, ct)).Value;

    public async Task<bool> SetFavoriteAsync(string? shareCode, bool favorite)
    {
        // A blank code returns false without a request; Code would otherwise trim it to an empty
        // path segment.
        if (string.IsNullOrWhiteSpace(shareCode)) return false;
        // The flag picks the verb on the same path: PUT marks the favourite, DELETE removes it.
        return (await SendAsync<object>(favorite ? HttpMethod.Put : HttpMethod.Delete, "/favorites/" + Code(shareCode),
            null, CancellationToken.None, readValue: false)).Ok;
    }

    /// <summary>把服务端的跟单起点移到此刻：只有此后新开的带单仓位会被跟随。</summary>
    public async Task<(bool Ok, string? Message)> ResetFollowFromAsync(string shareCode)
    {
        var r = await SendAsync<object>(HttpMethod.Post, "/leaders/" + Code(shareCode) + "/reset-follow", null,
            CancellationToken.None, readValue: false);
        return (r.Ok, r.Error);
    }

    // ---- 带单端 ----

    public async Task<List<CopyMyLeaderDto>?> GetMyLeadersAsync(CancellationToken ct = default)
        => (await SendAsync<List<CopyMyLeaderDto>>(HttpMethod.Get, "/my-leaders", null, ct)).Value;

    /// <summary>开启/停止某 MT5 账号的发布；返回更新后的信号源，失败返回 null。</summary>
    public async Task<CopyMyLeaderDto?> SetEnabledAsync(bool enabled, long mt5Account)
        => (await SendAsync<CopyMyLeaderDto>(HttpMethod.Post, "/my-leaders/enabled",
            new { enabled, mt5Account }, CancellationToken.None)).Value;

    /// <summary>保存本机信号源的名称与自填品种，并把它绑定到该 MT5 账号；服务端拒绝时带回原因。</summary>
    public async Task<(CopyMyLeaderDto? Leader, string? Error)> SaveMyLeaderAsync(long mt5Account, string nickname,
        string symbols)
    {
        var r = await SendAsync<CopyMyLeaderDto>(HttpMethod.Put, "/my-leaders",
            new { mt5Account, nickname, symbols }, CancellationToken.None);
        return (r.Value, r.Error);
    }

    /// <summary>我的发布者主页（昵称、风格介绍、月订阅价）；失败返回 null。</summary>
    public async Task<CopyPublisherCardDto?> GetMyPublisherProfileAsync(CancellationToken ct = default)
        => (await SendAsync<CopyPublisherCardDto>(HttpMethod.Get, "/my-publisher", null, ct)).Value;

    /// <summary>保存我的发布者主页；价格为空表示暂不定价。服务端拒绝时带回原因。</summary>
    public async Task<(CopyPublisherCardDto? Card, string? Error)> SaveMyPublisherProfileAsync(string nickname,
        string styleDescription, decimal? priceBullPerMonth)
    {
        // A null price goes out as JSON null rather than being omitted, because the default web
        // serializer options keep null properties.
        var r = await SendAsync<CopyPublisherCardDto>(HttpMethod.Put, "/my-publisher",
            new { nickname, styleDescription, priceBullPerMonth }, CancellationToken.None);
        return (r.Value, r.Error);
    }

    public async Task<(bool Ok, string? Reason)> DeleteLeaderAsync(string shareCode)
    {
        // A refusal carries the server's reason, while a transport failure gives (false, null).
        var r = await SendAsync<object>(HttpMethod.Delete, "/leaders/" + Code(shareCode), null,
            CancellationToken.None, readValue: false);
        return (r.Ok, r.Error);
    }

    /// <summary>
    /// ToPublishResult keeps a parsed server result as it is, including one whose Ok is false.
    /// </summary>
    public async Task<CopyPublishResult> PublishAsync(CopyPublishRequest request)
        => ToPublishResult(await SendAsync<CopyPublishResult>(HttpMethod.Post, "/publish", request, CancellationToken.None));

    public async Task<CopyPublishResult> HeartbeatAsync(CopyHeartbeatRequest request)
        => ToPublishResult(await SendAsync<CopyPublishResult>(HttpMethod.Post, "/heartbeat", request, CancellationToken.None));

    // ---- 统计 ----

    public async Task<List<ProfitLossAccountDto>> GetProfitLossAccountsAsync(long currentAccount, CancellationToken ct)
    {
        // Id never yields an empty string, so the current pair is always present in the query.
        var r = await SendAsync<List<ProfitLossAccountDto>>(HttpMethod.Get,
            "/profit-loss/accounts" + Query(("current", Id(currentAccount))), null, ct);
        // Failure throws: the message is the server's reason when one was given, else a fixed
        // text. A 2xx whose body is JSON null also ends here.
        return r.Value ?? throw new InvalidOperationException(r.Error ?? "盈亏账号列表读取失败");
    }

    public async Task<ProfitLossResponseDto> GetProfitLossAsync(long? mt5Account, string period, DateOnly from, DateOnly to,
        CancellationToken ct)
    {
        // A null account omits mt5Account; dates go out as yyyy-MM-dd in the invariant culture, so
        // the user's calendar and digit settings cannot change the query.
        var r = await SendAsync<ProfitLossResponseDto>(HttpMethod.Get, "/profit-loss" + Query(
            ("mt5Account", mt5Account is { } a ? Id(a) : null), ("period", period),
            ("from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))), null, ct);
        return r.Value ?? throw new InvalidOperationException(r.Error ?? "盈亏统计读取失败");
    }

    /// <summary>
    /// Unlike the profit-loss pair, both performance reads return null on failure instead of
    /// throwing.
    /// </summary>
    public async Task<List<PersonalPerformanceAccountDto>?> GetPersonalPerformanceAccountsAsync(long currentAccount,
        CancellationToken ct)
        => (await SendAsync<List<PersonalPerformanceAccountDto>>(HttpMethod.Get,
            "/performance/accounts" + Query(("current", Id(currentAccount))), null, ct)).Value;

    public async Task<PersonalPerformanceResponseDto?> GetPersonalPerformanceAsync(long mt5Account, CancellationToken ct)
        => (await SendAsync<PersonalPerformanceResponseDto>(HttpMethod.Get,
            "/performance" + Query(("mt5Account", Id(mt5Account))), null, ct)).Value;

    // ---- 传输 ----

    private readonly record struct Reply<T>(bool Ok, T? Value, string? Error);

    /// <summary>服务端的错误体：<c>{"error":"..."}</c>。</summary>
    private sealed class ErrorBody
    {
        /// <summary>
        /// Filled from the error property of the JSON error body; ReadFromJsonAsync uses web
        /// defaults, which match property names case-insensitively.
        /// </summary>
        public string? Error { get; set; }
    }

    /// <summary>
    /// 发送一次请求。未登录（token 为空）不发请求；非 2xx 时带回错误体里的原因；网络或解析失败
    /// 为不成功且无原因；只有调用方取消才抛出。
    /// </summary>
    private async Task<Reply<T>> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct,
        bool readValue = true)
    {
        // The token is read once per call, so a re-login mid-request does not change the header.
        var token = _settings.Auth.Token;
        // Without a token nothing is sent, and the reply has the same shape as a network error:
        // not Ok, no value, no reason.
        if (string.IsNullOrWhiteSpace(token)) return new(false, default, null);
        try
        {
            // BuildUri runs inside the try, so an empty or malformed BaseUrl becomes an ordinary
            // failed reply rather than an exception.
            using var msg = new HttpRequestMessage(method, BuildUri(path));
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Serialized with the value's runtime type; a null body sends no content at all.
            if (body != null) msg.Content = JsonContent.Create(body, body.GetType());
            using var resp = await _http.SendAsync(msg, ct).ConfigureAwait(false);
            // A 401 first notifies the session, then still takes the non-success branch, so the
            // caller also receives a failed reply.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            if (!resp.IsSuccessStatusCode)
                return new(false, default, await ReadErrorAsync(resp, ct).ConfigureAwait(false));
            // With readValue false the body is never read and Value stays default. With readValue
            // true, an empty 2xx body makes parsing throw, and the call counts as a failure.
            var value = readValue ? await resp.Content.ReadFromJsonAsync<T>(ct).ConfigureAwait(false) : default;
            return new(true, value, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return new(false, default, null); }
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // An empty or non-JSON body throws inside ReadFromJsonAsync and is swallowed below;
            // only caller cancellation escapes.
            var error = (await resp.Content.ReadFromJsonAsync<ErrorBody>(ct).ConfigureAwait(false))?.Error;
            // Whitespace-only text is normalised to null, so callers can treat null as no reason
            // given.
            return string.IsNullOrWhiteSpace(error) ? null : error;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// A missing value becomes Ok = false with the error text. With no text, Reason is empty, which
    /// IsRejected reads as a transport failure rather than a refusal.
    /// </summary>
    private static CopyPublishResult ToPublishResult(Reply<CopyPublishResult> r)
        => r.Value ?? new CopyPublishResult { Ok = false, Reason = r.Error ?? "" };

    /// <summary>
    /// Trailing slashes on the base are trimmed so the join has one slash: a base ending in "x/"
    /// plus Root plus "/leaders" gives "x/api/copy/leaders". An empty base leaves a relative string
    /// that new Uri rejects.
    /// </summary>
    private Uri BuildUri(string path) => new((_settings.Auth.BaseUrl ?? "").TrimEnd('/') + Root + path);

    /// <summary>
    /// Trims, then percent-escapes: " ab c " becomes "ab%20c", and a '/' inside a code cannot add a
    /// path segment. Null becomes an empty segment.
    /// </summary>
    private static string Code(string? shareCode) => Uri.EscapeDataString((shareCode ?? "").Trim());

    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null stays null, so Query drops the pair. Otherwise the value is converted to UTC, with
    /// Unspecified kinds treated as local, and written in round-trip "o" form ending in Z.
    /// </summary>
    private static string? Time(DateTime? t) => t?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>拼查询串，跳过空值。</summary>
    private static string Query(params (string Name, string? Value)[] items)
    {
        // Only values are escaped, because names are fixed literals. Example: ("from", null),
        // ("cursor", "a b") gives "?cursor=a%20b"; input that is all empty gives "" rather than a
        // lone "?".
        var parts = items.Where(i => !string.IsNullOrEmpty(i.Value))
            .Select(i => i.Name + "=" + Uri.EscapeDataString(i.Value!)).ToArray();
        return parts.Length == 0 ? "" : "?" + string.Join("&", parts);
    }

    /// <summary>
    /// A call made after this hits ObjectDisposedException, which SendAsync's catch-all turns into
    /// a failed reply.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
