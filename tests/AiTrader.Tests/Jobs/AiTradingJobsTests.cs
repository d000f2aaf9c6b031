using System.Collections.Immutable;
using System.Globalization;
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Services.Mcp;
using AiTrader.Tests.Mcp;
using AiTrader.Tests.Server;
using AiTrader.ViewModels;

namespace AiTrader.Tests.Jobs;

/// <summary>
/// Scheduled and manual AI analysis, AI-3 monitoring and the AI pending-order layout (J16-J19, J23, J24),
/// as far as they run here. Their entries can't: AnalysisScheduler, MainViewModel, BarPoller and
/// StatusPoller make DispatcherTimers in their constructors; AnalyzeViewModel's run, history load and
/// delete first set properties that call CommandManager; both layout entries open RiskDisclosureDialog
/// before their billing check; and the PDF export takes WPF bitmaps (PresentationCore can't load
/// here). So the tests run the services those entries call, made as App makes them, against the
/// vendor-server and MT5 stand-ins; the analysis log database sits under XDG_DATA_HOME, hence the
/// non-parallel "ai-log-db" collection.
/// </summary>
[Collection("ai-log-db")]
public sealed class AiTradingJobsTests(StandInServer mt5) : IClassFixture<StandInServer>, IDisposable
{
    private const string Symbol = "EURUSD";
    private readonly DataHome _home = new();

    public void Dispose() => _home.Dispose();

    private Task<Mt5McpConnection> ConnectMt5Async() => mt5.ConnectAsync(Symbol);

    [Fact]
    public async Task ScheduledRound_Ai1IsRefusedForTheUnpaidAccount_AndAiOrdersCarryTheAiMagic_WhichAlonePassAi3()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("dora", "13800000021");
        using var auth = new AuthApiClient(settings, new CredentialCrypto());
        var ai = new TradeAnalysisAiClient(new PromptStore(Path.GetTempPath()), new AiChatRelayClient(auth), settings);
        // AI-1 of a round on MT5 bars goes out on the scheduled relay route: the unpaid account is refused.
        var t = new DateTime(2024, 3, 5, 8, 0, 0, DateTimeKind.Utc);
        var input = new AnalysisInput(new AnalysisMarketSnapshot(51_234_567, Symbol, 5, t, t, ImmutableArray<AnalysisTimeframe>.Empty)
            { SourceId = "mcp-local" }, new AnalysisPromptSnapshot(1, "M5,H1", "分析", "风控", "监控"));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => ai.AnalyzeAsync(input, CancellationToken.None));
        Assert.Equal("余额不足，请先充值", refused.Message);

        // Past the gates the scheduler writes its orders through TradeFlagWriter on the App's bridge.
        using var mcp = await ConnectMt5Async();
        var writer = new TradeFlagWriter(new Mt5Bridge(settings, true, mcp));
        var buy = new TradeCommand
        {
            Action = "BUY", Symbol = Symbol, Volume = settings.Trading.Volume, SlPoints = 500, TpPoints = 800,
            Confidence = 72, Source = "AI-1", Comment = $"{settings.Trading.Comment} conf=72",
        };
        Assert.True(await writer.WriteAsync(buy, CancellationToken.None));
        await mcp.RefreshAsync();
        var position = mcp.Snapshot!.Positions.Single(p => p.Ticket == buy.BrokerPositionTicket);
        double point = mcp.Symbols.Single(s => s.Symbol == Symbol).Point;
        Assert.Equal((TradeFlagWriter.DefaultAiMagic, "AI Order conf=72"), (position.Magic, position.Comment));
        Assert.InRange((position.PriceOpen - position.Sl) / point, 450, 550);
        Assert.InRange((position.Tp - position.PriceOpen) / point, 750, 850);

        // AI-3 closes by ticket only an AI-owned position: a hand-opened one is refused, untouched.
        var manual = await mcp.ExecuteAsync((c, ct) => c.SendMarketOrderAsync(Symbol, false, 0.1, null, null, "", ct));
        Assert.True(manual.Ok, manual.Message);
        TradeCommand Close(long ticket) => new() { Action = "CLOSE", Symbol = Symbol, Ticket = ticket, Source = "AI-3", Comment = "AI-3 Close conf=90" };
        Assert.Equal(TradeWriteOutcome.Rejected, await writer.WriteWithOutcomeAsync(Close(manual.PositionTicket), CancellationToken.None));
        Assert.True(await writer.WriteAsync(Close(position.Ticket), CancellationToken.None));
        await mcp.RefreshAsync();
        Assert.DoesNotContain(mcp.Snapshot!.Positions, p => p.Ticket == position.Ticket);
        Assert.Contains(mcp.Snapshot.Positions, p => p.Ticket == manual.PositionTicket);
    }

    [Fact]
    public async Task ManualAnalysis_IsRefusedForTheUnpaidAccount_AndAConversationLoadsInTurnOrder_AndIsDeletedOnTheServerThenHere()
    {
        await using var server = await StandIn.StartAsync();
        var settings = await server.SignUpAsync("emil", "13800000022");
        using var auth = new AuthApiClient(settings, new CredentialCrypto());
        // The streamed manual turn (role analyze, kind manual) that AnalyzeViewModel.RunAsync sends
        // through TradeAnalysisAiClient, whose overload takes WPF bitmaps: the relay refuses it.
        var pieces = new List<string>();
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new AiChatRelayClient(auth).ChatStreamAsync("analyze", "manual",
            TradeAnalysisAiClient.BuildMessages("你是一名交易分析师", "黄金怎么看", null), null!, null, pieces.Add, CancellationToken.None));
        Assert.Equal("余额不足，请先充值", refused.Message);
        Assert.Empty(pieces);

        // Turns stored and uploaded as RunAsync stores them (SyncService without the poller hooks App
        // adds), with the first turn's image, then read back as the history list loads them.
        var repo = new AnalysisLogRepository();
        repo.EnsureCreated();
        repo.InsertManualRun("", 0, "那空单呢", "观望为主", "", "conv-1", 1);
        var first = repo.InsertManualRun("XAUUSD", 0, "黄金怎么看", "偏多", "", "conv-1", 0, "服务器行情")!;
        using var syncApi = new SyncApiClient(settings);
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        var shot = await syncApi.UploadScreenshotAsync(first.ClientGuid, png, 0);
        Assert.NotNull(shot);
        repo.SaveImagePath(first.ClientGuid, 0, shot);
        repo.UpdateScreenshotPath(first.ClientGuid, shot);
        await new SyncService(syncApi, repo).UploadPendingAsync();
        var conversation = Assert.Single(repo.RecentConversations());
        Assert.Equal(("黄金怎么看", 2), (conversation.FirstPrompt, conversation.TurnCount));
        var turns = repo.LoadConversation(conversation.ConversationId);
        Assert.Equal(["黄金怎么看", "那空单呢"], turns.Select(r => r.PromptText));
        var (index, _) = Assert.Single(repo.LoadImageEntriesFor(turns[0]));
        Assert.Equal(png, await syncApi.DownloadScreenshotAsync(turns[0].ClientGuid, index));
        Assert.Equal(shot, Assert.Single((await syncApi.HistoryAsync(null, 1, 50))!.Analyses, a => a.ClientGuid == first.ClientGuid).ScreenshotPath);

        // Deleting a conversation removes each turn on the server and here, as DeleteConversationAsync does.
        foreach (var run in turns)
            Assert.True(await syncApi.DeleteAnalysisAsync(run.ClientGuid) && repo.DeleteRun(run.ClientGuid));
        Assert.Empty(repo.RecentConversations());
        Assert.Empty((await syncApi.HistoryAsync(null, 1, 50))!.Analyses);
        Assert.Null(await syncApi.DownloadScreenshotAsync(first.ClientGuid, index));
    }

    [Fact]
    public async Task LayoutPlans_FromTheAiReply_BecomePendingOrdersOfTheRightType_OnlyWhileTheRoundIsCurrent()
    {
        using var mcp = await ConnectMt5Async();
        var settings = new AppSettings();
        var quote = mcp.Snapshot!.Quote;
        string P(double price) => Math.Round(price, 5).ToString(CultureInfo.InvariantCulture);
        // A BUY below the ask waits as a limit; a SELL below the bid as a stop.
        var reply = $$"""
            回踩做多，跌破做空。
            ```json
            [{"direction":"BUY","entry":{{P(quote.Ask - 0.002)}},"sl":{{P(quote.Ask - 0.004)}},"tp":{{P(quote.Ask + 0.003)}},"reason":"回踩支撑"},
             {"direction":"sell","entry":{{P(quote.Bid - 0.003)}},"sl":{{P(quote.Bid - 0.001)}},"tp":{{P(quote.Bid - 0.006)}},"reason":"跌破加速"}]
            ```
            """;
        var layout = new PendingLayoutViewModel(PendingPlanParser.Parse(reply), settings.Trading.Volume);
        Assert.True(layout.TryBuildConfirmed(out var items, out var error), error);

        var writer = new PendingFlagWriter(new Mt5Bridge(settings, true, mcp));
        string? failure = null;
        Assert.False(await writer.WriteAsync(items, settings.Trading.MagicNumber, CancellationToken.None, () => false, r => failure = r));
        Assert.Equal("分析结果或 MT5 连接已变化，挂单未提交", failure);
        Assert.True(await writer.WriteAsync(items, settings.Trading.MagicNumber, CancellationToken.None, () => true, r => failure = r), failure);

        await mcp.RefreshAsync();
        var placed = mcp.Snapshot!.Orders.Where(o => o.Comment == "AI Layout" && o.Magic == settings.Trading.MagicNumber)
            .OrderBy(o => o.Ticket).Select(o => (o.Type!, o.PriceOpen, o.Sl, o.Tp, o.Volume));
        Assert.Equal(items.Select(i => (i.Action == "BUY" ? "buy_limit" : "sell_stop", i.Entry, i.Sl, i.Tp, settings.Trading.Volume)), placed);

        // Pending orders are withdrawn the way the strategy runner's close deletes them.
        foreach (var order in mcp.Snapshot.Orders.Where(o => o.Comment == "AI Layout").ToList())
            Assert.True((await mcp.ExecuteAsync((c, t) => c.DeleteOrderAsync(order.Symbol!, order.Ticket, t), default)).Ok);
        await mcp.RefreshAsync();
        Assert.DoesNotContain(mcp.Snapshot!.Orders, o => o.Comment == "AI Layout");
    }
}
