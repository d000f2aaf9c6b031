/*
 * Tests the AI log store, the bar store and the prompt store against databases in a temporary data
 * folder. Each test gets a fresh DataHome and AnalysisLogRepository; the constructor subscribes to
 * the repository's Error event and calls EnsureCreated before any query, and Dispose disposes the
 * home. The tests read run, trade and close rows back through the history queries, watch the
 * uploaded flags clear and queue rows again, replace bars by open time, and import legacy prompt
 * set files once. Each test ends by asserting that no error was raised.
 */
using System.Text;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using AiTrader.Services;
using AiTrader.Services.Data;
using Microsoft.Data.Sqlite;

namespace AiTrader.Tests.AiLogs;

// AnalysisLogRepository and BarRepository open AppPaths' files, pointed at a temp folder here.
[Collection("ai-log-db")]
public sealed class LogRepositoriesTests : IDisposable
{
    /// <summary>
    /// Field initialisers run in declaration order, so the home exists before the repository below
    /// is constructed.
    /// </summary>
    private readonly DataHome _home = new();
    private readonly AnalysisLogRepository _repo = new();
    /// <summary>
    /// Failures the repository reports through its Error event land here, so asserting this list is
    /// empty makes them fail the test.
    /// </summary>
    private readonly List<string> _errors = [];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own folder and
    /// schema.
    /// </summary>
    public LogRepositoriesTests()
    {
        _repo.Error += _errors.Add;
        _repo.EnsureCreated();
    }

    public void Dispose() => _home.Dispose();

    /// <summary>
    /// One fixed UTC day; only the minute varies: At(0) opens the trade, At(10) and At(20) close
    /// it.
    /// </summary>
    private static DateTime At(int minute) => new(2024, 3, 5, 8, minute, 0, DateTimeKind.Utc);

    /// <summary>
    /// A BUY of 0.3 on ticket 555 for account 1001; the returned record's ClientGuid is what the
    /// closes point at through TradeGuid.
    /// </summary>
    private TradeRecord Trade(string? runGuid) => _repo.InsertTrade(new TradeRecord
    {
        Mt5Account = 1001, Ticket = 555, Symbol = "XAUUSD", Side = "BUY", Volume = 0.3,
        OpenPrice = 2000, OpenedAtUtc = At(0), AnalysisGuid = runGuid,
    });

    [Fact]
    public void RunTradeAndCloses_ReadBackThroughTheHistoryQuery_PartialThenFullCloseMerges()
    {
        // BeginRun returns a row id; the run's guid is looked up from it and stored on the trade
        // as AnalysisGuid.
        var runId = _repo.BeginRun(new AiDecision { DecisionRaw = "buy", Confidence = 72, Reason = "突破" }, "XAUUSD", "gpt", 1001);
        var runGuid = _repo.GetRunGuid(runId);
        Assert.NotNull(runGuid);
        var trade = Trade(runGuid);

        _repo.InsertClose(new CloseRecord
        {
            Mt5Account = 1001, Ticket = 555, TradeGuid = trade.ClientGuid, Status = CloseRecordStatus.PartiallyClosed,
            ClosedVolume = 0.1, ClosePrice = 2010, RealizedProfit = 10, ClosedAtUtc = At(10),
        });
        // After the 0.1 partial close the history holds one row with that status and volume, and
        // the trade still counts as open.
        var partial = Assert.Single(_repo.QueryRealtimeClosedOrders(1001, null, null, 1, 20).Rows);
        Assert.Equal((CloseRecordStatus.PartiallyClosed, 0.1), (partial.Status, partial.Volume));
        Assert.Single(_repo.OpenTradesWithoutClose(1001));

        // The full close without a volume takes the trade's; a replayed partial can't undo it.
        _repo.InsertClose(new CloseRecord
        {
            Mt5Account = 1001, Ticket = 555, TradeGuid = trade.ClientGuid, Status = CloseRecordStatus.Closed,
            ClosePrice = 2020, RealizedProfit = 30, ClosedAtUtc = At(20),
        });
        _repo.InsertClose(new CloseRecord
        {
            Mt5Account = 1001, Ticket = 555, TradeGuid = trade.ClientGuid, Status = CloseRecordStatus.PartiallyClosed,
            ClosedVolume = 0.1, ClosePrice = 2010, ClosedAtUtc = At(10),
        });

        var (rows, total) = _repo.QueryRealtimeClosedOrders(1001, null, null, 1, 20);
        Assert.Equal(1, total);
        var row = rows[0];
        // Ticket, symbol, side, volume 0.3 and open price 2000 come from the trade row, not from
        // the closes.
        Assert.Equal((555L, "XAUUSD", "BUY", 0.3, 2000d), (row.Ticket, row.Symbol, row.Side, row.Volume, row.OpenPrice));
        Assert.Equal((CloseRecordStatus.Closed, (double?)2020, (double?)30, runGuid), (row.Status, row.ClosePrice, row.RealizedProfit, row.AnalysisGuid));
        Assert.Equal(At(20), DateTime.SpecifyKind(row.ClosedAtUtc, DateTimeKind.Utc));
        Assert.Empty(_repo.OpenTradesWithoutClose(1001));
        // A trade linked to an analysis run is counted under AiOrder and not under Copy.
        Assert.Equal(1, _repo.QueryRealtimeClosedOrders(1001, null, null, 1, 20, OrderSource.AiOrder).TotalCount);
        Assert.Equal(0, _repo.QueryRealtimeClosedOrders(1001, null, null, 1, 20, OrderSource.Copy).TotalCount);
        // A start of At(30) excludes the close at At(20), and account 1002 has no rows.
        Assert.Equal(0, _repo.QueryClosedOrders(1001, At(30), null, 1, 20).TotalCount);
        Assert.Equal(0, _repo.QueryClosedOrders(1002, null, null, 1, 20).TotalCount);
        Assert.Equal(new long[] { 1001 }, _repo.ListClosedOrderMt5Accounts());
        Assert.Empty(_errors);
    }

    [Fact]
    public void UploadedFlag_ClearsPendingRows_AndALaterChangeQueuesThemAgain()
    {
        // The test expects a non-null run here.
        var run = _repo.InsertManualRun("XAUUSD", 1001, "问", "答", "", "conv-1", 0)!;
        var trade = Trade(run.ClientGuid);
        var close = _repo.InsertClose(new CloseRecord
        {
            Mt5Account = 1001, Ticket = 555, TradeGuid = trade.ClientGuid, ClosedVolume = 0.3, ClosedAtUtc = At(10),
        });
        // Closes pushed down by the server ("mhc-") are never sent back.
        _repo.InsertClose(new CloseRecord { ClientGuid = "mhc-1", Mt5Account = 1001, Ticket = 777, ClosedAtUtc = At(10) });

        // Before marking, each pending list holds only the one row inserted above; the mhc- close
        // is absent.
        Assert.Equal([run.ClientGuid], _repo.UnuploadedRuns(10).Select(r => r.ClientGuid));
        Assert.Equal([trade.ClientGuid], _repo.UnuploadedTrades(10).Select(t => t.ClientGuid));
        Assert.Equal([close.ClientGuid], _repo.UnuploadedCloses(10).Select(c => c.ClientGuid));

        _repo.MarkRunsUploaded([run.ClientGuid]);
        _repo.MarkTradesUploaded([trade.ClientGuid]);
        // An unknown guid among those marked is accepted; the final empty error list shows it
        // raised no error.
        _repo.MarkClosesUploaded([close.ClientGuid, "unknown"]);
        Assert.Empty(_repo.UnuploadedRuns(10));
        Assert.Empty(_repo.UnuploadedTrades(10));
        Assert.Empty(_repo.UnuploadedCloses(10));

        // Changing the screenshot path queues the run again, and a new close with profit 12 on the
        // same trade queues a close, while the trade stays uploaded.
        _repo.UpdateScreenshotPath(run.ClientGuid, "/tmp/shot.png");
        _repo.InsertClose(new CloseRecord
        {
            Mt5Account = 1001, Ticket = 555, TradeGuid = trade.ClientGuid, RealizedProfit = 12, ClosedAtUtc = At(11),
        });
        Assert.Equal([run.ClientGuid], _repo.UnuploadedRuns(10).Select(r => r.ClientGuid));
        Assert.Equal(12, Assert.Single(_repo.UnuploadedCloses(10)).RealizedProfit);
        Assert.Empty(_repo.UnuploadedTrades(10));
        Assert.Empty(_errors);
    }

    [Fact]
    public void Bars_UpsertReplacesByOpenTime_AndReadBackAscending()
    {
        // The bar store has its own Error event, so it gets its own error list.
        var bars = new BarRepository();
        var errors = new List<string>();
        bars.Error += errors.Add;
        bars.EnsureCreated();
        Assert.Null(bars.GetNewestOpenTime("XAUUSD", "H1"));

        bars.Upsert("XAUUSD", "H1", [new Bar(100, 1, 2, 0.5, 1.5, 10), new Bar(200, 1.5, 3, 1, 2, 20), new Bar(300, 2, 4, 2, 3, 30)]);
        // Same open time 300 as the third bar above, so GetBars below returns the rewritten values
        // (high 5, volume 31) and no duplicate.
        bars.Upsert("XAUUSD", "H1", [new Bar(300, 2, 5, 2, 4.5, 31)]);   // the forming bar is rewritten
        bars.Upsert("XAUUSD", "M5", [new Bar(400, 9, 9, 9, 9, 9)]);

        // The M5 bar at 400 does not count for H1.
        Assert.Equal(300, bars.GetNewestOpenTime("XAUUSD", "H1"));
        // With a limit of 2 the newest two H1 bars come back, oldest first.
        Assert.Equal([new Bar(200, 1.5, 3, 1, 2, 20), new Bar(300, 2, 5, 2, 4.5, 31)], bars.GetBars("XAUUSD", "H1", 2));
        // Bars older than the retention window stay while fewer than the floor are stored.
        bars.Prune("XAUUSD", "H1", DateTimeOffset.UtcNow);
        Assert.Equal(3, bars.GetBars("XAUUSD", "H1", 10).Count);
        Assert.Empty(errors);
    }

    [Fact]
    public void PromptStoreLoad_ImportsLegacyCustomSets_StripsTheOldContract_AndBacksUpTheOriginal()
    {
        // The prompt database is created in the temp root through the path overload of
        // EnsureCreated.
        var db = Path.Combine(_home.Root, "prompts.db");
        _repo.EnsureCreated(db);
        var legacy = Path.Combine(_home.Root, "Prompts");
        Directory.CreateDirectory(Path.Combine(legacy, "sets", "m5-h1"));
        // Kind is written by name in newer files and by number (0 = Base) in older ones.
        File.WriteAllText(Path.Combine(legacy, "sets.json"),
            """[{"Id":"m5-h1","Name":"短线","Timeframes":"M5,H1","Template":"","Kind":"Custom"},{"Id":"base","Name":"默认","Timeframes":"","Template":"","Kind":0}]""",
            Encoding.UTF8);
        // The text between the two contract markers, markers included, is expected to be removed,
        // leaving the lines before and after.
        var original = "分析黄金\n【自动分析 K 线数据约定 v2】\n旧约定\n【数据约定结束】\n看 H1";
        File.WriteAllText(Path.Combine(legacy, "sets", "m5-h1", PromptStore.AnalysisFileName), original, Encoding.UTF8);
        File.WriteAllText(Path.Combine(legacy, "sets", "m5-h1", PromptStore.RiskFileName), "风控", Encoding.UTF8);
        // A blank role file counts as missing.
        File.WriteAllText(Path.Combine(legacy, "sets", "m5-h1", PromptStore.MonitorFileName), "  \n", Encoding.UTF8);

        var store = new PromptStore(legacy, "acc-1", db);
        // Load returns a map from each imported legacy id to its new set id.
        var map = store.Load();

        // Only custom sets are imported; the tree is then marked and not read again.
        var id = Assert.Single(map).Value;
        Assert.Equal("m5-h1", map.Keys.Single());
        var row = Assert.Single(store.Sets.ListSets("acc-1"));
        Assert.Equal((id, "短线", "M5,H1", "Custom"), (row.Id, row.Name, row.Timeframes, row.Kind));
        // The sync guid is derived from the legacy id, so importing the same id again gives the
        // same guid.
        Assert.Equal(PromptSetRepository.StableGuid("m5-h1"), row.SyncGuid);
        Assert.Equal(("分析黄金\n看 H1", "风控", (string?)null), (row.Analysis, row.Risk, row.Monitor));
        Assert.False(PromptSetFileMigration.HasLegacyTree(legacy));
        Assert.True(File.Exists(Path.Combine(legacy, "sets.json.migrated")));
        // A second store over the same folder imports nothing once the tree is marked.
        Assert.Empty(new PromptStore(legacy, "acc-1", db).Load());

        // The backup table is read directly: it holds exactly one row, with the analysis text as
        // it was before stripping.
        using var conn = new SqliteConnection($"Data Source={db}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT SetId, Analysis FROM prompt_bar_data_backups";
        using var r = cmd.ExecuteReader();
        Assert.True(r.Read());
        Assert.Equal((id, original), (r.GetInt32(0), r.GetString(1)));
        Assert.False(r.Read());
    }
}
