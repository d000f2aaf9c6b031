/*
 * Checks how the smaller server clients treat failed HTTP answers: which return null, which throw
 * HttpRequestException, and which only log. Most stubs read a captured status variable, so the
 * answer changes between calls. The collection attribute is there because the AccountConfig 401
 * path fires the shared unauthorized notice.
 */
using System.Net;
using AiTrader.Services;

namespace AiTrader.Tests.Clients;

[Collection("session")]
public class ServerApiClientsTests
{
    private static AppSettings Settings()
    {
        var settings = new AppSettings();
        // Unlike StubServer.Auth, this base URL has no trailing slash.
        settings.Auth.BaseUrl = "http://server.test";
        settings.Auth.Token = "T1";
        return settings;
    }

    [Fact]
    public async Task MarketAnalysis_NoAnalysisIsNull_AndAFailureThrows()
    {
        var status = HttpStatusCode.NotFound;
        var server = new StubServer((_, _) => new HttpResponseMessage(status));
        using var client = new MarketAnalysisApiClient(Settings(), server);
        // A 404 means there is no analysis and gives null. A 500 on the history request throws.
        Assert.Null(await client.GetCurrentAsync("XAUUSD", CancellationToken.None));
        Assert.Null(await client.GetFollowAnalysisAsync("XAUUSD", CancellationToken.None));
        status = HttpStatusCode.InternalServerError;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetHistoryAsync("XAUUSD", "H1", 50, CancellationToken.None));
    }

    [Fact]
    public async Task AccountConfig_FailuresAreNull_AndOnly401EndsTheSession()
    {
        var session = StubServer.WatchSession();
        var status = HttpStatusCode.InternalServerError;
        var server = new StubServer((_, _) => new HttpResponseMessage(status));
        using var client = new AccountConfigApiClient(Settings(), server);
        // A 500 gives null without ending the session. Only the later 401 fires the notice, once.
        Assert.Null(await client.GetAsync(123));
        Assert.Empty(session);
        status = HttpStatusCode.Unauthorized;
        Assert.Null(await client.MetaAsync(123));
        Assert.Single(session);
    }

    [Fact]
    public async Task DefaultPrompts_AFailedDownloadThrows()
    {
        var server = new StubServer((_, _) => new HttpResponseMessage(HttpStatusCode.BadGateway));
        using var client = new DefaultPromptApiClient(Settings(), server);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Heartbeat_PostsAtStart_AndLogsItsFailure()
    {
        // Continuations run asynchronously, so the test does not resume inside the stub handler
        // while the heartbeat's request is still in flight.
        var beat = new TaskCompletionSource<HttpRequestMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = new StubServer((req, _) =>
        {
            beat.TrySetResult(req);
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        });
        var log = new List<string>();
        using var auth = new AuthApiClient(Settings(), new CredentialCrypto(), server);
        using var heartbeat = new CustomerHeartbeatService(auth, log.Add);

        heartbeat.Start();
        // Start posts a beat right away. The 30-second limit only stops a hung test.
        var request = await beat.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal((HttpMethod.Post, "/api/customer/heartbeat"), (request.Method, request.RequestUri!.AbsolutePath));
        // The log entry can arrive after the request has been seen, so the test polls for it. The
        // 503 is logged once.
        await Poll.UntilAsync(() => log.Count > 0);
        Assert.Single(log);
    }

    [Fact]
    public void UpdateCheck_WithoutAnAddressAsksNothing_AndAFailureOnlyLogs()
    {
        var server = new StubServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound));
        var log = new List<string>();
        // An empty update address sends nothing and logs nothing.
        new UpdateService(new AppSettings.UpdateOptions { Url = "" }, log.Add, server).CheckForUpdatesBlocking();
        Assert.Empty(server.Requests);
        Assert.Empty(log);

        var options = new AppSettings.UpdateOptions { Url = "http://server.test/update.json" };
        // A 404 for the update file is logged once and not thrown.
        new UpdateService(options, log.Add, server).CheckForUpdatesBlocking();
        Assert.Equal("http://server.test/update.json", Assert.Single(server.Requests).Request.RequestUri!.ToString());
        Assert.Single(log);
    }
}
