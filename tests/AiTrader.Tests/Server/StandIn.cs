using System.Text.RegularExpressions;
using AiTrader.Services;
using AiTraderServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace AiTrader.Tests.Server;

/// <summary>The vendor-server stand-in started in-process on a free port of 127.0.0.1, with its SMS
/// codes written to a buffer and its market data on a clock the test sets.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly StringWriter _sms = new();

    private StandIn(DateTimeOffset now)
    {
        Clock = new TestClock { Now = now };
        _app = AiTraderServerHost.Build("http://127.0.0.1:0", TextWriter.Synchronized(_sms), Clock);
    }

    public TestClock Clock { get; }
    public string Url => _app.Urls.First();
    public ServerState State => _app.Services.GetRequiredService<ServerState>();

    public static async Task<StandIn> StartAsync(DateTimeOffset? now = null)
    {
        var server = new StandIn(now ?? DateTimeOffset.UtcNow);
        await server._app.StartAsync();
        return server;
    }

    /// <summary>Registers with the SMS code the stand-in wrote and signs in, through the program's client.</summary>
    public async Task<AppSettings> SignUpAsync(string username, string phone, string password = "pw-123456")
    {
        var settings = new AppSettings();
        settings.Auth.BaseUrl = Url;
        using var auth = new AuthApiClient(settings, new CredentialCrypto());
        var (sent, _, _) = await auth.SendRegistrationCodeAsync(phone, "");
        var code = SmsCode("register", phone);
        var (registered, _) = await auth.RegisterAsync(username, password, username, "", phone, null, code);
        var (signedIn, _, _) = await auth.LoginAsync(username, password);
        Assert.True(sent && registered && signedIn);
        return settings;
    }

    /// <summary>The last code the stand-in wrote for this purpose ("register", "reset", "bind") and phone.</summary>
    public string SmsCode(string purpose, string phone) =>
        Regex.Matches(_sms.ToString(), $@"{purpose} code for {phone}: (\d{{6}})").Last().Groups[1].Value;

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    public sealed class TestClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
