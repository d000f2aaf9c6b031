using System.Net;
using System.Text;
using AiTrader.Services;

namespace AiTrader.Tests.Clients;

/// <summary>
/// Answers a client's requests in the test: each request is recorded with its body, then the
/// test's function decides the answer.
/// </summary>
internal sealed class StubServer(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((request, body));
        return answer(request, body);
    }

    /// <summary>The program's AuthApiClient signed in (token "T1" unless given) against a stub server.</summary>
    public static (AuthApiClient Client, AppSettings Settings, StubServer Server) Auth(
        Func<HttpRequestMessage, string, HttpResponseMessage> answer, string token = "T1")
    {
        var settings = new AppSettings();
        settings.Auth.BaseUrl = "http://server.test/";
        settings.Auth.Token = token;
        var server = new StubServer(answer);
        return (new AuthApiClient(settings, new CredentialCrypto(), server), settings, server);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>The session notice fires once per process; tests of the 401 path re-arm it.</summary>
    public static List<string> WatchSession()
    {
        typeof(SessionState).GetField("_fired", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .SetValue(null, 0);
        var reasons = new List<string>();
        SessionState.Unauthorized += reasons.Add;
        return reasons;
    }
}

/// <summary>Tests that watch the process-wide session notice do not run side by side.</summary>
[CollectionDefinition("session", DisableParallelization = true)]
public sealed class SessionCollection;
