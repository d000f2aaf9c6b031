using AiTrader.Protocol;
using AiTrader.Services;
using AiTrader.Services.Data;
using Microsoft.Data.Sqlite;

namespace AiTrader.Tests.Server;

/// <summary>Server market data reaching the program's cache by snapshot then delta, and the analysis schedule.</summary>
[Collection("session")]
public class MarketDataJobsTests
{
    // Wednesday 12:02 at UTC+8: the stand-in's market is open.
    private static readonly DateTimeOffset Wednesday = new(2025, 1, 8, 4, 2, 10, TimeSpan.Zero);

    [Fact]
    public async Task CurrentAndUpdates_ReachTheCacheThroughTheSyncService_AndOnlyCarriedSymbolsResolve()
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
            // The first batch ends at 04:00 UTC even though the clock reads 04:02:10.
            Assert.Equal(new DateTime(2025, 1, 8, 4, 0, 0, DateTimeKind.Utc), first.CapturedToUtc);

            // The next poll brings a delta of the frames that changed since this revision.
            server.Clock.Now += TimeSpan.FromMinutes(5);
            await Poll.UntilAsync(() => cache.ReadBatch("XAUUSD")!.CapturedToUtc != first.CapturedToUtc);
            var next = cache.ReadBatch("XAUUSD")!;
            Assert.Equal(first.CapturedToUtc.AddMinutes(5), next.CapturedToUtc);
            // The first frame's last bar moves 300 s later, matching the five minutes the clock
            // was moved.
            Assert.Equal(first.Timeframes[0].Bars[^1].OpenTime + 300, next.Timeframes[0].Bars[^1].OpenTime);
            Assert.True(sync.IsReady("XAUUSD"));
        }
        finally
        {
            sync.Stop();
            // Pooled SQLite connections keep the file open, so the pools are cleared before the
            // delete.
            SqliteConnection.ClearAllPools();
            File.Delete(database);
        }

        // The analysis source asks which symbols the server carries.
        Assert.True((await api.ResolveSourceAsync("XAUUSD", CancellationToken.None)).Supported);
        // These calls run after the sync has stopped and the cache is gone, so only the server
        // answers them.
        Assert.False((await api.ResolveSourceAsync("USDJPY", CancellationToken.None)).Supported);
    }

    [Fact]
    public async Task AnalysisSchedule_IsOpenOnWeekdays_AndClosedAtTheWeekend()
    {
        await using var server = await StandIn.StartAsync(Wednesday);
        using var api = new MarketDataApiClient(await server.SignUpAsync("erin", "13800000032"));

        Assert.NotNull(await api.EnsureAnalysisScheduleOpenAsync("XAUUSD", false, CancellationToken.None));
        // Saturday 2025-01-11 04:00 UTC is 12:00 at UTC+8, so the schedule is closed and the call
        // throws with AnalysisScheduleMessages.Closed.
        server.Clock.Now = new DateTimeOffset(2025, 1, 11, 4, 0, 0, TimeSpan.Zero);
        var closed = await Assert.ThrowsAsync<AnalysisMarketUnavailableException>(
            () => api.EnsureAnalysisScheduleOpenAsync("XAUUSD", false, CancellationToken.None));
        Assert.Equal(AnalysisScheduleMessages.Closed, closed.Message);
    }
}
