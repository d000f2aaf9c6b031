using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services;
using AiTrader.Services.Data;

namespace AiTrader.ViewModels.AiLog;

/// <summary>
/// AI 日志页：分析记录与一键布局记录两个列表，按页从日志库读取（最新在前），
/// 滚到底部时续读下一页；新写入/更新的记录随仓库事件即时出现。
/// </summary>
public sealed class AiLogViewModel
{
    public const int PageSize = 50;

    private readonly AnalysisLogRepository _repo;
    // The UI thread's context when built there (null elsewhere, e.g. in tests).
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current as DispatcherSynchronizationContext;
    private readonly PagedList _runs;
    private readonly PagedList _layoutRuns;
    private bool _refreshing;
    // A refresh bumps the generation; a page read that started before it is discarded.
    private int _generation;

    public AiLogViewModel(AnalysisLogRepository repo, TradeFailurePoller failurePoller)
    {
        _repo = repo;
        _runs = new PagedList(Runs, repo.Recent);
        _layoutRuns = new PagedList(LayoutRuns, repo.RecentLayout);
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync(), _ => !_refreshing);
        repo.RunCreated += run => OnUi(() => ListFor(run).Insert(run));
        repo.ManualRunMerged += run => OnUi(() => ListFor(run).Insert(run));
        repo.RunUpdated += run => OnUi(() => ListFor(run).Replace(run));
        failurePoller.Failed += OnTradeFailure;
    }

    /// <summary>分析记录（AI1 / AI3 / 手动等，不含一键布局）。</summary>
    public ObservableCollection<AnalysisRun> Runs { get; } = new();

    /// <summary>一键布局记录。</summary>
    public ObservableCollection<AnalysisRun> LayoutRuns { get; } = new();

    public ICommand RefreshCommand { get; }

    /// <summary>滚动到底部时续读下一页；true 续读布局列表。</summary>
    public void LoadMore(bool layoutRuns) => _ = LoadMoreAsync(layoutRuns);

    internal async Task RefreshAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        RequeryCommands();
        var generation = ++_generation;
        try
        {
            var (runs, layouts) = await Task.Run(() =>
                (_repo.Recent(PageSize), _repo.RecentLayout(PageSize)));
            if (generation != _generation) return;
            _runs.Reset(runs);
            _layoutRuns.Reset(layouts);
        }
        finally
        {
            _refreshing = false;
            RequeryCommands();
        }
    }

    internal async Task LoadMoreAsync(bool layoutRuns)
    {
        var list = layoutRuns ? _layoutRuns : _runs;
        if (_refreshing || list.Loading || list.Exhausted) return;
        list.Loading = true;
        var generation = _generation;
        try
        {
            var before = list.Items.LastOrDefault();
            var page = await Task.Run(() => list.Read(PageSize, before));
            if (generation == _generation) list.Append(page);
        }
        finally
        {
            list.Loading = false;
        }
    }

    /// <summary>
    /// 终端回报的下单失败（tradeFaild.flag）记到最近一条已发单、尚未确认也未记错误的分析记录上，
    /// 日志页因此能看到这笔单为何没有成交。
    /// </summary>
    internal void OnTradeFailure(TradeFailure failure)
    {
        var run = Runs.FirstOrDefault(r => r.TradeSentAction is not null && !r.TradeConfirmed
            && string.IsNullOrEmpty(r.ErrorMessage)
            && (string.IsNullOrWhiteSpace(failure.Action)
                || string.Equals(r.TradeSentAction, failure.Action.Trim(), StringComparison.OrdinalIgnoreCase)));
        if (run is null) return;
        var reason = string.IsNullOrWhiteSpace(failure.Reason) ? "(无原因)" : failure.Reason;
        // The repository raises RunUpdated after the save, which replaces the card.
        _repo.AttachError(run.Id, $"下单失败 retcode={failure.Retcode}：{reason}");
    }

    private PagedList ListFor(AnalysisRun run) =>
        string.Equals(run.Stage, "LAYOUT", StringComparison.OrdinalIgnoreCase) ? _layoutRuns : _runs;

    /// <summary>仓库事件可能来自后台线程，集合只在界面线程改动。</summary>
    private void OnUi(Action action)
    {
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    private void RequeryCommands()
    {
        if (_ui is not null) Requery();
    }

    // Kept apart so CommandManager is only loaded where WPF runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Requery() => CommandManager.InvalidateRequerySuggested();

    /// <summary>一个按 StartedAt、Id 倒序分页的列表。</summary>
    private sealed class PagedList(ObservableCollection<AnalysisRun> items,
        Func<int, AnalysisRun?, IReadOnlyList<AnalysisRun>> read)
    {
        public ObservableCollection<AnalysisRun> Items { get; } = items;
        public Func<int, AnalysisRun?, IReadOnlyList<AnalysisRun>> Read { get; } = read;
        public bool Loading { get; set; }
        public bool Exhausted { get; private set; }

        public void Reset(IReadOnlyList<AnalysisRun> page)
        {
            Items.Clear();
            Exhausted = false;
            Append(page);
        }

        public void Append(IReadOnlyList<AnalysisRun> page)
        {
            foreach (var run in page)
                if (!Items.Any(r => r.Id == run.Id)) Items.Add(run);
            // A short page means the end of the log has been reached.
            if (page.Count < PageSize) Exhausted = true;
        }

        /// <summary>新记录插到排序位置；比已读最后一页更旧的记录留给续读。</summary>
        public void Insert(AnalysisRun run)
        {
            if (Items.Any(r => r.Id == run.Id)) { Replace(run); return; }
            var index = 0;
            while (index < Items.Count && IsNewer(Items[index], run)) index++;
            if (index == Items.Count && !Exhausted && Items.Count > 0) return;
            Items.Insert(index, run);
        }

        public void Replace(AnalysisRun run)
        {
            for (var i = 0; i < Items.Count; i++)
            {
                if (Items[i].Id != run.Id) continue;
                Items[i] = run;
                return;
            }
        }

        private static bool IsNewer(AnalysisRun a, AnalysisRun b) =>
            a.StartedAt > b.StartedAt || (a.StartedAt == b.StartedAt && a.Id > b.Id);
    }
}
