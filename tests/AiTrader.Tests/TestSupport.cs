using System.Reflection;
using System.Runtime.CompilerServices;
using AiTrader.Protocol;
using AiTrader.Services;
using Microsoft.Data.Sqlite;

namespace AiTrader.Tests;

/// <summary>
/// AppPaths (the log and bars databases, mcp.json, claims, accounts) sits under LocalApplicationData,
/// which is $XDG_DATA_HOME here: tests that use it point it at a temp folder and run alone.
/// </summary>
[CollectionDefinition("ai-log-db", DisableParallelization = true)]
public sealed class AiLogDbCollection;

/// <summary>Points $XDG_DATA_HOME at a temp folder of its own until disposed.</summary>
public sealed class DataHome : IDisposable
{
    private readonly string? _old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public DataHome() => Use("first");

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "aitrader-home-" + Guid.NewGuid().ToString("N"));

    /// <summary>Switches to another machine's data folder under the same root.</summary>
    public string Use(string machine)
    {
        // GetFolderPath answers only for a folder that exists.
        var home = Directory.CreateDirectory(Path.Combine(Root, machine)).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        return home;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _old);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

public static class Poll
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>Waits until the condition holds, taking <paramref name="step"/> between checks; fails after 30 s.</summary>
    public static async Task UntilAsync(Func<Task<bool>> done, Action? step = null)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!await done() && DateTime.UtcNow < deadline)
        {
            step?.Invoke();
            await Task.Delay(50);
        }
        Assert.True(await done());
    }

    public static Task UntilAsync(Func<bool> done, Action? step = null) => UntilAsync(() => Task.FromResult(done()), step);
}

/// <summary>
/// StatusPoller, AnalysisScheduler and TradeFailurePoller make DispatcherTimers in their constructors,
/// which can't be made here: they are made without their constructors.
/// </summary>
public static class Timerless
{
    public static T Bare<T>() => (T)RuntimeHelpers.GetUninitializedObject(typeof(T));

    /// <summary>A poller whose ReadNow reads the bridge.</summary>
    public static StatusPoller Poller(Mt5Bridge bridge)
    {
        var poller = Bare<StatusPoller>();
        typeof(StatusPoller).GetField("_bridge", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(poller, bridge);
        return poller;
    }

    /// <summary>One tick of the poller's timer.</summary>
    public static void Tick(StatusPoller poller) =>
        typeof(StatusPoller).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(poller, [null, EventArgs.Empty]);
}

/// <summary>An AI relay that answers from a queue of replies (streamed in one piece) and records each call.</summary>
public sealed class FakeRelay(params string[] replies) : IAiChatRelay
{
    private readonly Queue<string> _replies = new(replies);

    /// <summary>The candles a server-side market reply brings back.</summary>
    public string? MarketJson { get; set; }

    public List<(string Role, string Kind, object[] Messages)> Calls { get; } = [];

    public Task<string> ChatAsync(string role, string kind, object[] messages, string responseFormat, string? note, CancellationToken ct)
    {
        Calls.Add((role, kind, messages));
        return Task.FromResult(_replies.Dequeue());
    }

    public Task<string> ChatStreamAsync(string role, string kind, object[] messages, string responseFormat, string? note,
        Action<string> onDelta, CancellationToken ct)
    {
        var reply = ChatAsync(role, kind, messages, responseFormat, note, ct).Result;
        onDelta(reply);
        return Task.FromResult(reply);
    }

    public Task<AiMarketReply> ChatWithMarketAsync(string role, object[] messages, AiMarketRequest market,
        CancellationToken ct)
    {
        Calls.Add((role, "auto", messages));
        return Task.FromResult(new AiMarketReply(_replies.Dequeue(), MarketJson));
    }
}
