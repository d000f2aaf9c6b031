/*
 * Checks CopyTradingApiClient against a StubServer that answers each request with one canned body
 * and status. Each test builds a client through Client, which points the settings at a fixed base
 * URL and token, and then reads back the requests the stub recorded. The tests cover how requests
 * are addressed and authorised, how refusals and outages come back, that an empty token sends
 * nothing, and that a 401 ends the session. The session collection keeps these tests from running
 * in parallel with other tests that watch session notices.
 */
using System.Net;
using AiTrader.Services;
using AiTrader.Tests.Clients;

namespace AiTrader.Tests.Copy;

[Collection("session")]
public class CopyTradingApiClientTests
{
    /// <summary>
    /// Builds a client whose settings carry a base URL with a trailing slash and the given token;
    /// passing an empty token lets a test check that nothing is sent.
    /// </summary>
    private static CopyTradingApiClient Client(StubServer server, string token = "tok")
    {
        var settings = new AppSettings();
        settings.Auth.BaseUrl = "http://copy.test/";
        settings.Auth.Token = token;
        return new CopyTradingApiClient(settings, server);
    }

    /// <summary>
    /// The handler ignores the request and its body and returns the same JSON and status on every
    /// call, so one stub serves one scenario.
    /// </summary>
    private static StubServer Answer(string body, HttpStatusCode status = HttpStatusCode.OK) => new((_, _) => StubServer.Json(body, status));

    [Fact]
    public async Task Requests_CarryBearerAndEscapedPaths_AndParseAnswers()
    {
        var mirror = Answer("""{"subscription":{"leaderShareCode":"ABC 1","leaderOnline":true,"effectiveFromUtc":"2026-03-02T08:00:00Z"},"positions":[{"ticket":9,"symbol":"XAUUSD","side":"BUY","volume":0.3,"closedAtUtc":null}]}""");
        var res = await Client(mirror).GetMirrorAsync("ABC 1");
        var request = Assert.Single(mirror.Requests).Request;
        Assert.Equal(HttpMethod.Get, request.Method);
        // The space in the share code must reach the path escaped as %20, and the path must join
        // the base URL's trailing slash without doubling it.
        Assert.Equal("http://copy.test/api/copy/leaders/ABC%201/mirror", request.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        Assert.True(res!.Subscription!.LeaderOnline);
        Assert.Equal(0.3, Assert.Single(res.Positions).Volume);

        var favorite = Answer("", HttpStatusCode.NoContent);
        // With favorite false the client sends DELETE, and a 204 with an empty body still counts
        // as success.
        Assert.True(await Client(favorite).SetFavoriteAsync("ABC123", favorite: false));
        Assert.Equal(HttpMethod.Delete, favorite.Requests[0].Request.Method);
        Assert.EndsWith("/api/copy/favorites/ABC123", favorite.Requests[0].Request.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task Refusals_CarryTheServerReason_AndNoTokenSendsNothing()
    {
        var rejected = await Client(Answer("""{"ok":false,"reason":"VIP 已到期"}"""))
            .HeartbeatAsync(new CopyHeartbeatRequest(12345, 1000, 990));
        Assert.True(rejected.IsRejected);
        Assert.Equal("VIP 已到期", rejected.Reason);

        var down = await Client(Answer("<html/>", HttpStatusCode.BadGateway)).PublishAsync(new CopyPublishRequest());
        // A 502 with a non-JSON body gives a result that is neither Ok nor a rejection, so callers
        // can tell an outage from a refusal.
        Assert.False(down.Ok || down.IsRejected);

        var none = Answer("[]");
        // With an empty token the call returns null and the stub records no request at all.
        Assert.Null(await Client(none, token: "").GetSubscriptionsAsync());
        Assert.Empty(none.Requests);
    }

    [Fact]
    public async Task Unauthorized_EndsTheSession_AndFailsTheCall()
    {
        // Collects the session-ended notices raised from here on; exactly one must arrive after
        // the 401.
        var session = StubServer.WatchSession();
        var (ok, _) = await Client(Answer("", HttpStatusCode.Unauthorized)).ResetFollowFromAsync("ABC123");
        Assert.False(ok);
        Assert.Single(session);
    }
}
