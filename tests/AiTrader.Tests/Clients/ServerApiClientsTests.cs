using System.Net;
using System.Text.Json;
using AiTrader.Services;

namespace AiTrader.Tests.Clients;

[Collection("session")]
public class ServerApiClientsTests
{
    private static AppSettings Settings()
    {
        var settings = new AppSettings();
        settings.Auth.BaseUrl = "http://server.test";
        settings.Auth.Token = "T1";
        return settings;
    }

    [Fact]
    public async Task MarketAnalysis_AsksForTheSymbolsHistory_NoAnalysisIsNull_AndAFailureThrows()
    {
        var status = HttpStatusCode.OK;
        var server = new StubServer((req, _) => req.RequestUri!.AbsolutePath switch
        {
            "/api/market-analysis/history" => StubServer.Json(
                """[{"analysisAtUtc":"2030-01-01T00:00:00Z","timeframe":"H1","direction":0,"confidence":70,"symbol":"XAUUSD"}]""", status),
            "/api/market-analysis/symbols" => StubServer.Json("""[{"symbol":"XAUUSD"},{"symbol":"EURUSD"}]""", status),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        });
        using var client = new MarketAnalysisApiClient(Settings(), server);

        var history = await client.GetHistoryAsync("XAUUSD", "H1", 50, CancellationToken.None, new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal(70, Assert.Single(history).Confidence);
        var request = server.Requests[0].Request;
        Assert.Equal("?symbol=XAUUSD&timeframe=H1&limit=50&before=2030-01-02T00%3A00%3A00.0000000Z", request.RequestUri!.Query);
        Assert.Equal("Bearer T1", request.Headers.Authorization!.ToString());
        Assert.Equal(new[] { "XAUUSD", "EURUSD" }, await client.GetSymbolsAsync(CancellationToken.None));
        Assert.Null(await client.GetCurrentAsync("XAUUSD", CancellationToken.None));
        Assert.Null(await client.GetFollowAnalysisAsync("XAUUSD", CancellationToken.None));

        status = HttpStatusCode.InternalServerError;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetHistoryAsync("XAUUSD", "H1", 50, CancellationToken.None));
    }

    [Fact]
    public async Task AccountConfig_UploadsTheSliceUnderItsLogin_AndFailuresAreNull()
    {
        var session = StubServer.WatchSession();
        var status = HttpStatusCode.OK;
        var server = new StubServer((req, _) => StubServer.Json(
            """{"exists":true,"version":7,"updatedAtUtc":"2030-01-01T00:00:00Z"}""", status));
        using var client = new AccountConfigApiClient(Settings(), server);

        var stored = await client.UploadAsync(new AccountConfigSubset { Mt5Login = 123 });
        Assert.Equal(7, stored!.Version);
        var (request, body) = server.Requests[0];
        Assert.Equal((HttpMethod.Put, "/api/account-config/123"), (request.Method, request.RequestUri!.AbsolutePath));
        Assert.Equal(123, JsonDocument.Parse(body).RootElement.GetProperty("Mt5Login").GetInt64());
        var meta = await client.MetaAsync(123);
        Assert.True(meta!.Exists);
        Assert.Equal("/api/account-config/123/meta", server.Requests[1].Request.RequestUri!.AbsolutePath);

        status = HttpStatusCode.InternalServerError;
        Assert.Null(await client.GetAsync(123));
        Assert.Empty(session);
        status = HttpStatusCode.Unauthorized;
        Assert.Null(await client.MetaAsync(123));
        Assert.Single(session);
    }

    [Fact]
    public async Task DefaultPrompts_AreDownloadedWithTheBearer_AndAFailureThrows()
    {
        var status = HttpStatusCode.OK;
        var server = new StubServer((_, _) => StubServer.Json(
            """[{"id":"6f9619ff-8b86-d011-b42d-00c04fc964ff","name":"标准","timeframes":"M5,H1","sortOrder":1,"analysis":"a","risk":"r","monitor":"m"}]""", status));
        using var client = new DefaultPromptApiClient(Settings(), server);

        var sets = await client.DownloadAsync(CancellationToken.None);
        Assert.Equal("标准", Assert.Single(sets).Name);
        Assert.Equal("/api/prompts/defaults", server.Requests[0].Request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer T1", server.Requests[0].Request.Headers.Authorization!.ToString());

        status = HttpStatusCode.BadGateway;
        await Assert.ThrowsAsync<HttpRequestException>(() => client.DownloadAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Heartbeat_PostsAtStart_AndLogsItsFailure()
    {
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
        var request = await beat.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal((HttpMethod.Post, "/api/customer/heartbeat"), (request.Method, request.RequestUri!.AbsolutePath));
        await Task.Delay(200);
        Assert.Single(log);
    }

    [Fact]
    public void UpdateCheck_WithoutAnAddressAsksNothing_AndAFailureOnlyLogs()
    {
        var server = new StubServer((_, _) => new HttpResponseMessage(HttpStatusCode.NotFound));
        var log = new List<string>();
        new UpdateService(new AppSettings.UpdateOptions { Url = "" }, log.Add, server).CheckForUpdatesBlocking();
        Assert.Empty(server.Requests);
        Assert.Empty(log);

        var options = new AppSettings.UpdateOptions { Url = "http://server.test/update.json" };
        new UpdateService(options, log.Add, server).CheckForUpdatesBlocking();
        Assert.Equal("http://server.test/update.json", Assert.Single(server.Requests).Request.RequestUri!.ToString());
        Assert.Single(log);
    }
}
