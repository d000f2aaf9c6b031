using AiTrader.Services.Mcp;
using Microsoft.AspNetCore.Builder;
using Mt5McpServer;

namespace AiTrader.Tests.Mcp;

/// <summary>The MT5 terminal stand-in on a free 127.0.0.1 port with a temp data folder: a class
/// fixture, or started by a test for itself.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    public const string Key = "test-key";
    private WebApplication? _app;

    /// <summary>The terminal's data folder (its MQL5 folder and config).</summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mt5-standin-" + Guid.NewGuid().ToString("N"));

    public string Endpoint { get; private set; } = "";

    public McpConfig Config(string? symbol) => new() { Endpoint = Endpoint, Key = Key, Symbol = symbol };

    /// <summary>A connection made as App.OnStartup makes it, connected on the symbol.</summary>
    public async Task<Mt5McpConnection> ConnectAsync(string symbol)
    {
        var log = new List<string>();
        var mcp = new Mt5McpConnection(() => new Mt5McpClient { DiagnosticLog = log.Add });
        mcp.Error += log.Add;
        Assert.True(await mcp.ConnectAsync(Config(symbol)), string.Join("\n", log));
        return mcp;
    }

    public async Task InitializeAsync()
    {
        _app = Mt5McpServerHost.Build("http://127.0.0.1:0", Key, Folder);
        await _app.StartAsync();
        Endpoint = _app.Urls.First() + "/mcp";
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
