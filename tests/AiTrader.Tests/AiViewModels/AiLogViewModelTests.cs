/*
 * Checks AiLogViewModel paging, live updates and failure recording, and AnalysisDetailViewModel
 * loading, against a real AnalysisLogRepository whose database sits in a temporary DataHome. The
 * constructor creates the schema and collects repository errors, and the first test expects that
 * list to stay empty. Dispose removes the temporary home. Tests in the same named xUnit collection
 * run one after another, so they do not share the database at the same time.
 */
using System.Collections.Immutable;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.ViewModels.AiLog;

namespace AiTrader.Tests.AiViewModels;

/// <summary>The analysis log opens its database under AppPaths, pointed at a temp folder here.</summary>
[Collection("ai-log-db")]
public sealed class AiLogViewModelTests : IDisposable
{
    /// <summary>
    /// Field initializers run in textual order, so the temporary home exists before the repository
    /// is built.
    /// </summary>
    private readonly DataHome _home = new();
    private readonly AnalysisLogRepository _repo = new();
    private readonly List<string> _errors = [];

    public AiLogViewModelTests()
    {
        // Repository errors are gathered rather than thrown, so a test can assert that none
        // happened.
        _repo.Error += _errors.Add;
        _repo.EnsureCreated();
    }

    public void Dispose() => _home.Dispose();

    [Fact]
    public async Task Log_PagesNewestFirst_FollowsNewRuns_AndRecordsTerminalFailures()
    {
        // Sixty manual runs, q0 to q59, are inserted in order, so q59 is the newest.
        for (var i = 0; i < 60; i++)
            _repo.InsertManualRun("XAUUSD", 1, $"q{i}", "a", "", $"c{i}", 0);
        _repo.InsertLayoutRun("XAUUSD", 1, "p", "r", "BUY", "入场 2000，0.01 手");
        // Trade failures are fed in below by calling OnTradeFailure directly.
        var vm = new AiLogViewModel(_repo, Timerless.Bare<TradeFailurePoller>());

        await vm.RefreshAsync();
        Assert.Equal(AiLogViewModel.PageSize, vm.Runs.Count);
        Assert.Equal("q59", vm.Runs[0].PromptText);
        // The layout run is listed separately in LayoutRuns.
        Assert.Equal("LAYOUT", Assert.Single(vm.LayoutRuns).Stage);

        await vm.LoadMoreAsync(false);
        // Sixty distinct ids together with q0 last show that paging reached the oldest run without
        // adding any row twice.
        await vm.LoadMoreAsync(false);   // the end was reached: nothing more, nothing twice
        Assert.Equal(60, vm.Runs.Select(r => r.Id).Distinct().Count());
        Assert.Equal("q0", vm.Runs[^1].PromptText);

        // A new AI-1 run that sent an order shows at the top; the terminal's rejection is written to it.
        var runId = _repo.BeginRun(new AiDecision { DecisionRaw = "buy", AnalyzedAt = DateTime.Now.AddMinutes(1) }, "XAUUSD", "m", 1);
        _repo.AttachTrade(runId, new TradeCommand { Action = "BUY", Volume = 0.01 });
        Assert.Equal((runId, "BUY"), (vm.Runs[0].Id, vm.Runs[0].TradeSentAction));
        // A SELL failure does not match the BUY that was sent, so the run stays clean. The later
        // lowercase "buy" does match, so the action comparison ignores case.
        vm.OnTradeFailure(new TradeFailure { Action = "SELL", Retcode = 10019, Reason = "no money" });
        Assert.Null(vm.Runs[0].ErrorMessage);   // another order's failure
        vm.OnTradeFailure(new TradeFailure { Action = "buy", Retcode = 10019, Reason = "no money" });
        Assert.Equal("下单失败 retcode=10019：no money", vm.Runs[0].ErrorMessage);
        // The failure text is also stored, not just shown.
        Assert.Equal("下单失败 retcode=10019：no money", _repo.Recent(1)[0].ErrorMessage);

        await vm.RefreshAsync();
        // A refresh brings the list back to a single page.
        Assert.Equal(AiLogViewModel.PageSize, vm.Runs.Count);
        Assert.Empty(_errors);
    }

    [Fact]
    public async Task Detail_ShowsTheFrozenInput_OrSaysWhyThereIsNone()
    {
        // The first number is a Unix time in seconds, followed by open, high, low, close and
        // volume.
        var bar = new AnalysisBar(1_700_000_000, 2000, 2001, 1999, 2000.5, 10);
        var market = new AnalysisMarketSnapshot(1, "XAUUSD", 2, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow,
            [new AnalysisTimeframe("H1", [bar, bar])]);
        var input = new AnalysisInput(market, new AnalysisPromptSnapshot(1, "H1", "a", "r", "m"));
        // Only this run stores its input. The hold run is one second later, so Recent(2) returns
        // it first and runs[1] is the run with candles.
        _repo.BeginRun(new AiDecision { DecisionRaw = "sell", Confidence = 72, Reason = "跌破支撑", AnalyzedAt = DateTime.Now }, "XAUUSD", "m", 1, input);
        _repo.BeginRun(new AiDecision { DecisionRaw = "hold", AnalyzedAt = DateTime.Now.AddSeconds(1) }, "XAUUSD", "m", 1);
        var runs = _repo.Recent(2);

        var withInput = new AnalysisDetailViewModel(runs[1]);
        await withInput.LoadAsync(CancellationToken.None);
        Assert.Equal(market.Summary, withInput.ChartLabel);
        // When candles exist there is no legacy screenshot, and the label comes from the market
        // summary.
        Assert.Null(withInput.LegacyScreenshot);
        Assert.Equal(("SELL", "置信度 72%", "跌破支撑"), (withInput.DecisionText, withInput.ConfidenceText, withInput.ReasonText));

        var without = new AnalysisDetailViewModel(runs[0]);
        await without.LoadAsync(CancellationToken.None);
        Assert.Equal("本轮未保存 K 线数据", without.ChartLabel);

        // A damaged snapshot is reported in the dialog instead of failing it.
        using (var ctx = new AppDbContext())
        {
            // The stored market JSON is corrupted through the context to check that the dialog
            // reports the problem instead of throwing.
            ctx.AnalysisInputs.Single().MarketJson = "{";
            ctx.SaveChanges();
        }
        var damaged = new AnalysisDetailViewModel(runs[1]);
        await damaged.LoadAsync(CancellationToken.None);
        Assert.StartsWith("本轮 K 线数据无法读取", damaged.ChartLabel);
    }
}
