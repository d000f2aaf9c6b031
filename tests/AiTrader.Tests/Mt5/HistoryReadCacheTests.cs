/*
 * Checks that the history read checkpoint file resumes only for the account and date range it was
 * written for. A cache is opened and its pending windows and rows are changed as a partial read
 * would change them. It is then saved and reopened, first with the same key and then with a
 * different account or start date. A mismatch starts again from the full window with no rows.
 */
using AiTrader.Services.Mcp;

namespace AiTrader.Tests.Mt5;

public class HistoryReadCacheTests
{
    [Fact]
    public async Task Checkpoint_ResumesOnlyTheSameAccountAndRange()
    {
        var path = Path.Combine(Path.GetTempPath(), $"aitrader-history-{Guid.NewGuid():N}.json");
        try
        {
            var to = new DateTime(2026, 3, 2, 8, 0, 0);
            // Opening for account 7 with no start date and an end of `to` keys the checkpoint to
            // that account and range.
            var cache = HistoryReadCache.Open(path, 7, null, to);
            var progress = cache.GetTool("get_trading_history_positions", 1);
            // A fresh tool entry has one pending window covering everything up to `to`.
            Assert.Equal(new HistoryWindow(null, to), Assert.Single(progress.Pending));
            // One window was split and its older half read.
            progress.Pending.Clear();
            progress.Pending.Add(new HistoryWindow(to.AddDays(-1), to));
            using (var row = JsonDocument.Parse("{\"position_id\":5}"))
                progress.Rows[0].Add(row.RootElement.Clone());
            // Saves the changed pending list and rows to the file, so the reopen below can pick
            // them up.
            await cache.SaveAsync(CancellationToken.None);

            var resumed = HistoryReadCache.Open(path, 7, null, to).GetTool("get_trading_history_positions", 1);
            Assert.Equal(new HistoryWindow(to.AddDays(-1), to), Assert.Single(resumed.Pending));
            Assert.Equal(5, Assert.Single(resumed.Rows[0]).GetProperty("position_id").GetInt32());
            // For account 8 the saved state is ignored, and reading starts over from the full
            // window.
            Assert.Equal(new HistoryWindow(null, to),
                Assert.Single(HistoryReadCache.Open(path, 8, null, to).GetTool("get_trading_history_positions", 1).Pending));
            // A different start date also discards the saved rows.
            Assert.Empty(HistoryReadCache.Open(path, 7, to.AddDays(-3), to).GetTool("get_trading_history_positions", 1).Rows[0]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
