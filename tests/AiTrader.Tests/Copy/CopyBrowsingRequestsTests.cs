/*
 * Checks that CopyBrowsingRequests keeps one live load per key. A newer RunAsync with the same key
 * cancels the older one, CancelAll cancels every pending load, and a cancelled load ends without
 * throwing or applying its result.
 */
using AiTrader.Services;

namespace AiTrader.Tests.Copy;

public class CopyBrowsingRequestsTests
{
    [Fact]
    public async Task NewerRequestWithSameKey_CancelsOlder_CancelAllStopsTheRest()
    {
        var browsing = new CopyBrowsingRequests();
        // The gate holds every load open until the end, so only cancellation can finish them
        // earlier.
        var gate = new TaskCompletionSource();
        var applied = new List<string>();
        async Task Load(string name, CancellationToken ct)
        {
            await gate.Task.WaitAsync(ct);
            applied.Add(name);
        }

        var first = browsing.RunAsync("detail:A", ct => Load("first", ct));
        var other = browsing.RunAsync("detail:B", ct => Load("other", ct));
        var second = browsing.RunAsync("detail:A", ct => Load("second", ct));
        await first;                                   // cancelled quietly, nothing applied
        Assert.Empty(applied);

        browsing.CancelAll();
        await Task.WhenAll(other, second);
        Assert.Empty(applied);

        // After CancelAll the same key starts a new load, and that load completes once the gate
        // opens.
        var fresh = browsing.RunAsync("detail:A", ct => Load("fresh", ct));
        gate.SetResult();
        await fresh;
        Assert.Equal(["fresh"], applied);
    }
}
