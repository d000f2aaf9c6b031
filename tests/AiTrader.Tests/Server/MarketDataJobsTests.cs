using AiTrader.Protocol;
using AiTrader.Services;
using AiTrader.Services.Data;

namespace AiTrader.Tests.Server;

/// <summary>Server market data reaching the program's cache, its history and the analysis schedule.</summary>
[Collection("session")]
public class MarketDataJobsTests
{
    // Wednesday 12:02 at UTC+8: the stand-in's market is open.
    private static readonly DateTimeOffset Wednesday = new(2025, 1, 8, 4, 2, 10, TimeSpan.Zero);

    [Fact]
    public async Task CurrentAndUpdates_ReachTheCacheThroughTheSyncService_AndHistoryPagesFollow()
    {
        await using var server = await StandIn.StartAsync(Wednesday);
        var settings = await server.SignUpAsync("dave", "13800000031");
        using var api = new MarketDataApiClient(settings);
        var database = Path.Combine(Path.GetTempPath(), $"standin-bars-{Guid.NewGuid():N}.db");
        var cache = new ServerMarketCache(database);
        var symbol = new CurrentMarketSymbol();
        var sync = new MarketDataSyncService(api.GetCurrentOrUpdateAsync, cache, symbol, TimeSpan.FromMilliseconds(50),
            () => server.Clock.Now.UtcDateTime);
        try
        {
            symbol.Set("XAUUSD");
            sync.Start();
            await sync.WaitForFreshBatchAsync("XAUUSD", CancellationToken.None);
            var first = cache.ReadBatch("XAUUSD")!;
            Assert.Equal(new DateTime(2025, 1, 8, 4, 0, 0, DateTimeKind.Utc), first.CapturedToUtc);

            server.Clock.Now += TimeSpan.FromMinutes(5);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (cache.ReadBatch("XAUUSD")!.CapturedToUtc == first.CapturedToUtc && DateTime.UtcNow < deadline)
                await Task.Delay(50);
            var next = cache.ReadBatch("XAUUSD")!;
            Assert.Equal(first.CapturedToUtc.AddMinutes(5), next.CapturedToUtc);
            Assert.Equal(first.Timeframes[0].Bars[^1].OpenTime + 300, next.Timeframes[0].Bars[^1].OpenTime);
            Assert.True(sync.IsReady("XAUUSD"));
        }
        finally
        {
            sync.Stop();
        }

        Assert.True((await api.ResolveSourceAsync("XAUUSD", CancellationToken.None)).Supported);
        Assert.False((await api.ResolveSourceAsync("USDJPY", CancellationToken.None)).Supported);
        var batch = cache.ReadBatch("XAUUSD")!;
        var oldest = batch.Timeframes.Single(f => f.Timeframe == "H1").Bars[0].OpenTime;
        var page = await api.GetHistoryAsync(batch, "H1", oldest, 100, CancellationToken.None);
        Assert.Equal(100, page.Bars.Count);
        Assert.Equal(oldest - 3600, page.Bars[^1].OpenTime);
        Assert.True(page.HasMore);
    }

    [Fact]
    public async Task AnalysisSchedule_IsOpenOnWeekdays_AndClosedAtTheWeekend()
    {
        await using var server = await StandIn.StartAsync(Wednesday);
        using var api = new MarketDataApiClient(await server.SignUpAsync("erin", "13800000032"));

        Assert.NotNull(await api.EnsureAnalysisScheduleOpenAsync("XAUUSD", false, CancellationToken.None));
        server.Clock.Now = new DateTimeOffset(2025, 1, 11, 4, 0, 0, TimeSpan.Zero);
        var closed = await Assert.ThrowsAsync<AnalysisMarketUnavailableException>(
            () => api.EnsureAnalysisScheduleOpenAsync("XAUUSD", false, CancellationToken.None));
        Assert.Equal(AnalysisScheduleMessages.Closed, closed.Message);
    }
}
