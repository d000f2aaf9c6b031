using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.Tests.Server;

/// <summary>Sync uploads, second-machine history and the statistics computed from uploaded MT5 history.</summary>
[Collection("session")]
public class SyncJobsTests
{
    [Fact]
    public async Task Uploads_ComeBackInHistory_ForTheirUserOnly_AndDeleteRemovesThem()
    {
        await using var server = await StandIn.StartAsync();
        using var alice = new SyncApiClient(await server.SignUpAsync("alice", "13800000011"));
        using var bob = new SyncApiClient(await server.SignUpAsync("bob", "13800000012"));

        var accepted = await alice.UploadAsync(new SyncUploadRequest
        {
            Analyses = [new AnalysisDto { ClientGuid = "a1", Symbol = "XAUUSD", Decision = "buy", Confidence = 72 }],
            Trades = [new TradeDto { ClientGuid = "t1", Ticket = 7, Symbol = "XAUUSD", Side = "BUY", AnalysisGuid = "a1" }],
            Closes = [new CloseDto { ClientGuid = "c1", Ticket = 7, TradeGuid = "t1", RealizedProfit = 12.5 }],
        });
        Assert.Equal(["a1", "t1", "c1"], accepted!.AnalysisGuids.Concat(accepted.TradeGuids).Concat(accepted.CloseGuids));
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        Assert.NotNull(await alice.UploadScreenshotAsync("a1", png));

        var history = await alice.HistoryAsync(null, 1, 50);
        var analysis = Assert.Single(history!.Analyses);
        Assert.Equal(("buy", 72), (analysis.Decision, analysis.Confidence));
        Assert.NotNull(analysis.ScreenshotPath);
        Assert.Equal("a1", Assert.Single(history.Trades).AnalysisGuid);
        Assert.Equal(12.5, Assert.Single(history.Closes).RealizedProfit);
        Assert.False(history.HasMore);
        Assert.Equal(png, await alice.DownloadScreenshotAsync("a1"));

        Assert.Empty((await bob.HistoryAsync(null, 1, 50))!.Analyses);
        Assert.Null(await bob.DownloadScreenshotAsync("a1"));
        Assert.True(await bob.DeleteAnalysisAsync("a1"));
        Assert.Single((await alice.HistoryAsync(null, 1, 50))!.Analyses);

        Assert.True(await alice.DeleteAnalysisAsync("a1"));
        Assert.Empty((await alice.HistoryAsync(null, 1, 50))!.Analyses);
        Assert.Null(await alice.DownloadScreenshotAsync("a1"));
    }

    [Fact]
    public async Task UploadedMt5History_IsWhatProfitLossAndPerformanceCount()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("carol", "13800000013");
        using var sync = new SyncApiClient(settings);
        using var copy = new CopyTradingApiClient(settings);
        var day = new DateTime(2025, 3, 4, 10, 0, 0, DateTimeKind.Utc);
        Mt5HistoryTrade Trade(long position, double profit, int hours) => new()
        {
            Mt5Account = 9001, PositionId = position, Symbol = "XAUUSD", Side = "BUY", Volume = 0.1, Profit = profit,
            Costs = new Mt5TradingCosts(-0.5, 0), OpenedAtUtc = day, ClosedAtUtc = day.AddHours(hours),
        };

        Assert.True(await sync.UploadMt5AccountBalanceAsync(new Mt5AccountBalanceSnapshot(9001, 1000, "USD", day), default));
        var uploaded = await sync.UploadMt5HistoryAsync([Trade(1, 30, 1), Trade(2, -10, 30)], default);
        Assert.All(uploaded!.Results, r => Assert.True(r.Error is null && r.TradeGuid!.Length > 0 && r.CloseGuid.Length > 0));

        Assert.Equal("USD", Assert.Single(await copy.GetProfitLossAccountsAsync(9001, default)).Currency);
        var loss = await copy.GetProfitLossAsync(9001, "day", DateOnly.FromDateTime(day), DateOnly.FromDateTime(day.AddDays(1)), default);
        var group = Assert.Single(loss.Groups);
        Assert.Equal((2, 19.0), (group.TradeCount, group.Profit));
        Assert.Equal(["2025-03-04", "2025-03-05"], group.Rows.Select(r => r.Period));

        var performance = await copy.GetPersonalPerformanceAsync(9001, default);
        Assert.Equal((2, 1, 1, 19.0), (performance!.ClosedTrades, performance.WinningTrades, performance.LosingTrades, performance.TotalProfit));
        Assert.Equal(10.5, performance.Risk.MaxDrawdown);
    }
}
