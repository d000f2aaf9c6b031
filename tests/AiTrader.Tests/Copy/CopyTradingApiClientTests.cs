using System.Net;
using System.Reflection;
using System.Text;
using AiTrader.Services;

namespace AiTrader.Tests.Copy;

[Collection("SessionState")]
public class CopyTradingApiClientTests
{
    private sealed class Handler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public List<(HttpMethod Method, string Url, string? Auth, string? Body)> Seen { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add((request.Method, request.RequestUri!.AbsoluteUri, request.Headers.Authorization?.ToString(),
                request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    private static CopyTradingApiClient Client(Handler handler, string token = "tok")
    {
        var settings = new AppSettings();
        settings.Auth.BaseUrl = "http://copy.test/";
        settings.Auth.Token = token;
        return new CopyTradingApiClient(settings, handler);
    }

    [Fact]
    public async Task Requests_CarryBearerAndPaths_AndParseAnswers()
    {
        var mirror = new Handler(HttpStatusCode.OK,
            """{"subscription":{"leaderShareCode":"ABC 1","leaderOnline":true,"effectiveFromUtc":"2026-03-02T08:00:00Z"},"positions":[{"ticket":9,"symbol":"XAUUSD","side":"BUY","volume":0.3,"closedAtUtc":null}]}""");
        var res = await Client(mirror).GetMirrorAsync("ABC 1");
        var (method, url, auth, _) = Assert.Single(mirror.Seen);
        Assert.Equal(HttpMethod.Get, method);
        Assert.Equal("http://copy.test/api/copy/leaders/ABC%201/mirror", url);
        Assert.Equal("Bearer tok", auth);
        Assert.True(res!.Subscription!.LeaderOnline);
        Assert.Equal(0.3, Assert.Single(res.Positions).Volume);

        var publish = new Handler(HttpStatusCode.OK, """{"ok":true,"followerCount":4}""");
        var result = await Client(publish).PublishAsync(new CopyPublishRequest { Mt5Account = 12345 });
        Assert.Equal(HttpMethod.Post, publish.Seen[0].Method);
        Assert.EndsWith("/api/copy/publish", publish.Seen[0].Url);
        Assert.Contains("\"mt5Account\":12345", publish.Seen[0].Body);
        Assert.True(result.Ok && result.HasFollowerCount && result.FollowerCount == 4);

        var favorite = new Handler(HttpStatusCode.NoContent, "");
        Assert.True(await Client(favorite).SetFavoriteAsync("ABC123", favorite: false));
        Assert.Equal(HttpMethod.Delete, favorite.Seen[0].Method);
        Assert.EndsWith("/api/copy/favorites/ABC123", favorite.Seen[0].Url);
    }

    [Fact]
    public async Task Refusals_CarryTheServerReason_AndNoTokenSendsNothing()
    {
        var refused = new Handler(HttpStatusCode.Conflict, """{"error":"牛气值不足"}""");
        var (resp, error) = await Client(refused).SubscribeWithErrorAsync(new CopySubscribeRequest { ShareCode = "ABC123" });
        Assert.Null(resp);
        Assert.Equal("牛气值不足", error);
        Assert.Contains("\"shareCode\":\"ABC123\"", refused.Seen[0].Body);

        var rejected = await Client(new Handler(HttpStatusCode.OK, """{"ok":false,"reason":"VIP 已到期"}"""))
            .HeartbeatAsync(new CopyHeartbeatRequest(12345, 1000, 990));
        Assert.True(rejected.IsRejected);
        Assert.Equal("VIP 已到期", rejected.Reason);

        var down = await Client(new Handler(HttpStatusCode.BadGateway, "<html/>")).PublishAsync(new CopyPublishRequest());
        Assert.False(down.Ok || down.IsRejected);

        var none = new Handler(HttpStatusCode.OK, "[]");
        Assert.Null(await Client(none, token: "").GetSubscriptionsAsync());
        Assert.Empty(none.Seen);
    }

    [Fact]
    public async Task Unauthorized_EndsTheSession_AndFailsTheCall()
    {
        typeof(SessionState).GetField("_fired", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, 0);
        string? reason = null;
        void OnUnauthorized(string r) => reason = r;
        SessionState.Unauthorized += OnUnauthorized;
        try
        {
            var (ok, _) = await Client(new Handler(HttpStatusCode.Unauthorized, "")).ResetFollowFromAsync("ABC123");
            Assert.False(ok);
            Assert.NotNull(reason);
        }
        finally { SessionState.Unauthorized -= OnUnauthorized; }
    }
}
