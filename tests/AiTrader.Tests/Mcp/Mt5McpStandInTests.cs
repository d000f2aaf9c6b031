using AiTrader.Services;
using AiTrader.Services.Mcp;
using Microsoft.AspNetCore.Builder;
using Mt5McpServer;

namespace AiTrader.Tests.Mcp;

/// <summary>The MT5 terminal stand-in, started once on a free 127.0.0.1 port with a temp data folder.</summary>
public sealed class StandInServer : IAsyncLifetime
{
    public const string Key = "test-key";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mt5-standin-" + Guid.NewGuid().ToString("N"));
    private WebApplication? _app;

    public string Endpoint { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = Mt5McpServerHost.Build("http://127.0.0.1:0", Key, _folder);
        await _app.StartAsync();
        Endpoint = _app.Urls.First() + "/mcp";
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}

public class Mt5McpStandInTests(StandInServer server) : IClassFixture<StandInServer>
{
    private const string Symbol = "EURUSD";

    /// <summary>Connection and bridge made the way App.xaml.cs makes them.</summary>
    private async Task<(Mt5McpConnection Mcp, Mt5Bridge Mt5, List<string> Log)> ConnectAsync(string key = StandInServer.Key)
    {
        var log = new List<string>();
        var mcp = new Mt5McpConnection(() => new Mt5McpClient { DiagnosticLog = log.Add });
        mcp.Error += log.Add;
        await mcp.ConnectAsync(new McpConfig { Endpoint = server.Endpoint, Key = key, Symbol = Symbol });
        return (mcp, new Mt5Bridge(new AppSettings(), true, mcp), log);
    }

    private static Task<Mt5McpClient.TradeResult> Execute(Mt5McpConnection mcp,
        Func<Mt5McpClient, CancellationToken, Task<Mt5McpClient.TradeResult>> call) => mcp.ExecuteAsync(call);

    [Fact]
    public async Task MarketOrder_IsOpenedModifiedClosedInPartsAndReadBackFromHistory()
    {
        var (mcp, mt5, log) = await ConnectAsync();
        using var _ = mcp;
        Assert.True(mcp.IsConnected, string.Join("\n", log));
        Assert.Equal(51_234_567, mcp.Snapshot!.Account.Login);
        Assert.True(mcp.Snapshot.TradingAllowed, mcp.Snapshot.TradingBlockReason);
        Assert.True(mcp.Snapshot.PositionsAvailable);
        Assert.True(mcp.Snapshot.AtrH1 > 0);

        var opened = await Execute(mcp, (c, t) => c.SendMarketOrderAsync(Symbol, true, 0.2, null, null, "AI Order stand-in", t, magic: 4242));
        Assert.True(opened.Ok, opened.Message);
        long ticket = opened.PositionTicket;
        Assert.True(await mcp.RefreshAsync());
        var position = Assert.Single(mcp.Snapshot!.Positions, p => p.Ticket == ticket);
        Assert.Equal((4242L, "AI Order stand-in", "buy", 0.2), (position.Magic, position.Comment, position.Type, position.Volume));

        double bid = mcp.Snapshot.Quote.Bid, sl = Math.Round(bid - 0.005, 5), tp = Math.Round(bid + 0.005, 5);
        var modified = await Execute(mcp, (c, t) => c.ModifySlTpAsync(Symbol, ticket, true, sl, tp, t));
        Assert.True(modified.Ok, modified.Message);
        await mcp.RefreshAsync();
        position = mcp.Snapshot!.Positions.Single(p => p.Ticket == ticket);
        Assert.Equal((sl, tp), (position.Sl, position.Tp));

        // A partial close goes through the IOC script and its journal receipt; magic and comment stay.
        var part = await Execute(mcp, (c, t) => c.ClosePositionAsync(Symbol, ticket, 0.1, t));
        Assert.True(part.Ok, part.Message + "\n" + string.Join("\n", log));
        await mcp.RefreshAsync();
        position = mcp.Snapshot!.Positions.Single(p => p.Ticket == ticket);
        Assert.Equal((0.1, 4242L), (position.Volume, position.Magic));

        var closed = await Execute(mcp, (c, t) => c.ClosePositionAsync(Symbol, ticket, 0, t));
        Assert.True(closed.Ok, closed.Message);
        await mcp.RefreshAsync();
        Assert.DoesNotContain(mcp.Snapshot!.Positions, p => p.Ticket == ticket);

        var history = await mt5.QueryClosedAsync([ticket], TimeSpan.FromSeconds(20), default);
        var row = Assert.Single(history!.Results);
        Assert.True(row.Found && row.Closed);
        Assert.Equal((Symbol, "buy", 0.2), (row.Symbol, row.Side, row.Volume));
        Assert.True(row.ClosePrice > 0 && row.CloseTime >= row.OpenTime);
    }

    [Fact]
    public async Task PendingOrder_IsPlacedAndDeleted_AndChartBarsAreRead()
    {
        var (mcp, mt5, log) = await ConnectAsync();
        using var _ = mcp;
        Assert.True(mcp.IsConnected, string.Join("\n", log));

        double price = Math.Round(mcp.Snapshot!.Quote.Bid - 0.01, 5);
        var placed = await Execute(mcp, (c, t) => c.SendPendingOrderAsync(Symbol, "buy_limit", 0.1, price, null, null, null, "pending", t, magic: 77));
        Assert.True(placed.Ok, placed.Message);
        await mcp.RefreshAsync();
        var order = Assert.Single(mcp.Snapshot!.Orders, o => o.Ticket == placed.Ticket);
        Assert.Equal((price, 77L, "pending"), (order.PriceOpen, order.Magic, order.Comment));

        var deleted = await Execute(mcp, (c, t) => c.DeleteOrderAsync(Symbol, placed.Ticket, t));
        Assert.True(deleted.Ok, deleted.Message);
        await mcp.RefreshAsync();
        Assert.DoesNotContain(mcp.Snapshot!.Orders, o => o.Ticket == placed.Ticket);

        var bars = await mt5.RequestBarsAsync("H1", 24, TimeSpan.FromSeconds(20), default);
        Assert.Equal((Symbol, "H1", 24), (bars!.Symbol, bars.Timeframe, bars.Bars.Count));
        Assert.All(bars.Bars.Zip(bars.Bars.Skip(1)), pair => Assert.Equal(3600, pair.Second.OpenTime - pair.First.OpenTime));
        Assert.All(bars.Bars, b => Assert.True(b.High >= Math.Max(b.Open, b.Close) && b.Low <= Math.Min(b.Open, b.Close)));
    }

    [Fact]
    public async Task CalendarFollowOrder_IsOpenedHalfClosedAndReconciledFromDeals()
    {
        var (mcp, _, log) = await ConnectAsync();
        using var _ = mcp;
        long account = mcp.Snapshot!.Account.Login;
        string server = mcp.Snapshot.Account.Server, tag = "CF-" + Guid.NewGuid().ToString("N")[..23];

        var open = await mcp.ExecuteAsync((c, t) => c.RunCalendarOrderAsync(account, server, Symbol, true, 0.2m, 200, 300, tag, true, t));
        Assert.True(open.Attempted && open.Retcode == 10009 && open.PositionId > 0, open.Message + "\n" + string.Join("\n", log));
        await mcp.RefreshAsync();
        var position = mcp.Snapshot!.Positions.Single(p => p.Ticket == open.PositionId);
        Assert.Equal((Mt5McpClient.CalendarFollowMagic, tag), (position.Magic, position.Comment));

        var half = await mcp.ExecuteAsync((c, t) => c.CloseCalendarHalfAsync(account, server, position, 0.1, t));
        Assert.True(half.Ok, half.Message);
        // The close deal has an order of its own, so the deals are matched by their position.
        var (id, progress) = await mcp.ReadAsync((c, t) => c.ReadCalendarOrderHistoryAsync(account, Symbol, tag, 0, DateTime.UtcNow, t));
        Assert.Equal(open.PositionId, id);
        Assert.Equal((false, 0.2, 0.1), (progress!.Closed, progress.Volume, progress.ClosedVolume));
    }

    [Fact]
    public async Task WrongKey_IsRefused()
    {
        var (mcp, mt5, log) = await ConnectAsync("wrong-key");
        using var _ = mcp;
        Assert.False(mcp.IsConnected);
        Assert.Null(mt5.FilesDir);
        Assert.Contains(new McpUnauthorizedException().Message, log);
    }
}
