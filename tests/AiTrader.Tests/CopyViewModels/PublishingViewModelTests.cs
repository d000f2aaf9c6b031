using System.Net;
using AiTrader.Services;
using AiTrader.Tests.Clients;
using AiTrader.ViewModels;
using AiTrader.ViewModels.Profile;

namespace AiTrader.Tests.CopyViewModels;

/// <summary>
/// Publishing a signal (J31) and stopping it from the publisher profile (J32), through the view
/// models with the program's own clients, billing and mode gate, for what the job test doesn't
/// show (the mode gate, a server that is down, the profile's own checks and stop); the server is
/// a test handler.
/// </summary>
public sealed class PublishingViewModelTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "aitrader-publish-" + Guid.NewGuid().ToString("N"));

    private const string VipExpiresAt = "2099-01-01T00:00:00Z";
    private bool _serverDown;
    private readonly StubServer _server;
    private readonly AppSettings _settings = new();
    private readonly TradeModeGate _gate = new();
    private readonly CopyLocalState _local;
    private readonly CopyTradingApiClient _api;
    private readonly PublishSignalViewModel _publish;
    private readonly List<string> _blocked = new();

    public PublishingViewModelTests()
    {
        _settings.Auth.BaseUrl = "http://server.test/";
        _settings.Auth.Token = "T1";
        _server = new StubServer((req, body) => _serverDown
            ? StubServer.Json("""{"error":"暂时无法处理"}""", HttpStatusCode.ServiceUnavailable)
            : (req.Method.Method, req.RequestUri!.AbsolutePath) switch
            {
                ("GET", "/api/account") => StubServer.Json($$"""{"balance":10,"vipExpiresAt":"{{VipExpiresAt}}"}"""),
                ("GET", "/api/copy/my-publisher") => StubServer.Json("""{"publisherCustomerId":7,"nickname":"Alice","priceBullPerMonth":1000}"""),
                ("PUT", "/api/copy/my-leaders") => StubServer.Json("""{"card":{"shareCode":"GOLD01","nickname":"Gold"},"mt5Account":5001}"""),
                ("POST", "/api/copy/my-leaders/enabled") => StubServer.Json(
                    $$"""{"card":{"shareCode":"GOLD01"},"enabled":{{(body.Contains("\"enabled\":true") ? "true" : "false")}},"mt5Account":5001}"""),
                ("GET", "/api/copy/my-leaders") => StubServer.Json("""[{"card":{"shareCode":"GOLD01","nickname":"Gold"},"enabled":true,"mt5Account":5001}]"""),
                _ => new HttpResponseMessage(HttpStatusCode.NotFound)
            });
        var accounts = new AccountConfigStore(_dir);
        _local = new CopyLocalState(accounts);
        _api = new CopyTradingApiClient(_settings, _server);
        var billing = new BillingService(new AuthApiClient(_settings, new CredentialCrypto(), _server));
        _publish = new PublishSignalViewModel(_settings, _api, _local, null, accounts,
            new SymbolTablePoller(new Mt5Bridge(_settings)), () => 5001, billing, _ => { }, () => { },
            _gate, _ => { })
        {
            NotifyPublishBlocked = _blocked.Add,
            ConfirmStopPublish = _ => true,
        };
        _publish.SignalName = "Gold";
    }

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Publishing_IsRefusedWhileFollowing_AndShutdownWaitsForTheServer()
    {
        // Following is on: publishing is refused before anything is asked of the server.
        _gate.FollowActive = true;
        await _publish.TogglePublishAsync();
        Assert.Equal(_gate.LeadBlockReason, Assert.Single(_blocked));
        Assert.Empty(_server.Requests);

        // Shutdown while the server cannot be reached: closing is blocked and publishing stays on.
        _gate.FollowActive = false;
        await _publish.TogglePublishAsync();
        _serverDown = true;
        Assert.NotNull(await _publish.StopForShutdownAsync());
        Assert.True(_gate.LeadActive && _local.LeadEnabled);
    }

    [Fact]
    public async Task ProfilePage_RefusesANegativePrice_AndStoppingThisAccountsSignalEndsLocalPublishing()
    {
        var navigated = new List<string>();
        var profile = new MyPublisherProfileViewModel(_api, navigated.Add, _ => Task.CompletedTask);
        var saved = 0;
        profile.ProfileSaved += () => saved++;
        // Wired as the app wires it.
        profile.SignalStopped = _publish.OnSignalStopped;
        await _publish.TogglePublishAsync();
        Assert.True(_gate.LeadActive);

        await profile.ReloadAsync();
        Assert.Equal(("Alice", "1000"), (profile.Nickname, profile.PriceText));
        var row = Assert.Single(profile.Signals);

        // A negative price is refused without a request.
        _server.Requests.Clear();
        profile.PriceText = "-5";
        profile.SaveCommand.Execute(null);
        Assert.Empty(_server.Requests);
        Assert.Equal(0, saved);

        // Stopping the signal of the MT5 account this terminal publishes from ends local publishing.
        profile.StopSignalCommand.Execute(row);
        await Poll.UntilAsync(() => !_gate.LeadActive);
        Assert.False(_local.LeadEnabled);
        Assert.Contains(_server.Requests, r => r.Request.RequestUri!.AbsolutePath == "/api/copy/my-leaders/enabled"
            && r.Body.Contains("\"enabled\":false"));
        Assert.Empty(navigated);
    }
}
