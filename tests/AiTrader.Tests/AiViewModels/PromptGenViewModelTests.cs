/*
 * Walks PromptGenViewModel.GenerateAsync through its refusals and one paid generation. A stub
 * server answers account reads, and a FakeRelay supplies the model reply. Because the stub's
 * answer is a captured variable, each reassignment changes what the next account refresh returns.
 * Dispose clears the SQLite pools before deleting the database file, since a pooled connection can
 * keep the file open.
 */
using System.Net;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Tests.Clients;
using AiTrader.ViewModels.Prompt;
using Microsoft.Data.Sqlite;

namespace AiTrader.Tests.AiViewModels;

public sealed class PromptGenViewModelTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own database file.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"prompt-gen-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }

    [Fact]
    public async Task Generation_IsRefusedUnlessTheBillingRefreshShowsThePrice_ThenSavesACloneSet()
    {
        using (var ctx = new AppDbContext(_db)) ctx.Database.EnsureCreated();
        // Account reads fail with 500 until a later line reassigns the answer.
        var account = StubServer.Json("", HttpStatusCode.InternalServerError);
        var (auth, settings, server) = StubServer.Auth((_, _) => account);
        var billing = new BillingService(auth);
        var prompts = new PromptStore(Path.Combine(Path.GetTempPath(), "none"), "alice", _db);
        // A reply in the generator's output format.
        var relay = new FakeRelay("【AI分析提示词】\n分析正文\n【AI风控提示词】\n风控正文\n【AI持仓监控提示词】\n监控正文");
        var errors = new List<string>();
        var vm = new PromptGenViewModel(new TradeAnalysisAiClient(prompts, relay, settings), prompts, errors.Add, billing);
        var created = new List<int>();
        vm.SetCreated += created.Add;

        // The timeframe list is checked before anything is sent, so this try makes no server
        // request.
        vm.Timeframes = "M1,M5";   // M1 is not collected by the server: refused before any request
        await vm.GenerateAsync();
        Assert.Empty(server.Requests);
        // Lowercase names with spaces are accepted, and the set is saved as M5,M15,H1,H4.
        vm.Timeframes = "m5, m15, h1, h4";

        await vm.GenerateAsync();   // the account cannot be read: fail closed
        Assert.Equal("服务暂时不可用，请稍后再试", vm.StatusText);
        Assert.Single(errors);

        // A 0.05 balance against a 0.10 price is refused before the relay is called, and no set is
        // saved.
        account = StubServer.Json("""{"balance":0.05,"promptGeneratePrice":0.10}""");
        await vm.GenerateAsync();
        Assert.StartsWith("余额不足", vm.StatusText);
        Assert.Empty(relay.Calls);
        Assert.Empty(prompts.ListSets());

        account = StubServer.Json("""{"balance":5,"promptGeneratePrice":0.10}""");
        // The generation is sent to the relay as role "ai1" and kind "prompt". The three marked
        // sections of the reply fill the set's analysis, risk and monitor texts.
        await vm.GenerateAsync();
        var call = Assert.Single(relay.Calls);
        Assert.Equal(("ai1", "prompt"), (call.Role, call.Kind));
        var set = Assert.Single(prompts.ListSets());
        Assert.Equal(set.Id, Assert.Single(created));
        Assert.Equal(("Custom", true, "M5,M15,H1,H4"), (set.Kind, set.IsCloneAnalyst, set.Timeframes));
        // The new set gets confidence thresholds of 60, 70 and 85.
        Assert.Equal((60, 70, 85), (set.Ai1MinConfidence, set.Ai2MinApproveConfidence, set.Ai3MinCloseConfidence));
        Assert.Contains("分析正文", set.Analysis);
        Assert.Contains("风控正文", set.Risk);
        Assert.Contains("监控正文", set.Monitor);
        Assert.Contains("分析正文", vm.OutputText);
        // The count is 0 for the timeframe refusal, 1 for the 500, 1 for the low balance and 2 for
        // the paid run, so 4 in all.
        Assert.Equal(4, server.Requests.Count);   // one refresh per refused try, two around the charged one
    }
}
