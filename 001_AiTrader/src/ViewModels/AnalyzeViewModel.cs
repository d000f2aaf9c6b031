/*
 * Drives the AI analysis page. It collects up to seven images per turn from file picks, the
 * clipboard or locally rendered chart snapshots, streams a multi-turn AI conversation, and logs
 * each turn to the local repository with its screenshots uploaded. It also offers a follow-up that
 * turns the latest analysis into pending-order plans. RunAsync and OpenLayoutCoreAsync both start
 * with a forced billing refresh, and the _isRunning flag keeps them from overlapping with
 * conversation loading and deletion. Chart snapshots are recorded in a provenance map together
 * with the trading identity that rendered them. Only a result tied to that identity may open the
 * order-entry window, and the tie is checked again right before the orders are written.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.ViewModels;
using AiTrader.Models;
using AiTrader.Models.Logs;

namespace AiTrader.ViewModels;

/// <summary>绑定「AI 分析」页面的 UI 到数据。</summary>
public sealed class AnalyzeViewModel : INotifyPropertyChanged
{
    // 系统提示词：本应用内置、固定。
    private const string DefaultSystemPrompt =
        "你是一名交易分析师，请基于用户给出的图表（如有）和问题给出合理的" +
        "中文分析（2000字左右）和交易建议（以表格方式展示）。";

    // 一键布局的追问提示词：不改动上方「分析和建议」区（AiResult），
    // 让 AI 基于刚才的分析继续给出结构化的挂单规划（触发价 + 止损/止盈）。
    private const string LayoutFollowUpPrompt =
        "请基于上面的分析，给出可直接执行的挂单方案。" +
        "在回复末尾输出一个 ```json 代码块，内容为方案数组，每个方案字段为：" +
        "direction（\"BUY\" 或 \"SELL\"）、entry（挂单价）、sl（止损价）、tp（止盈价）、reason（中文理由）。" +
        "价格用数字，不要带引号。若无合适挂单机会，请输出空数组 []。";
    private readonly TradeAnalysisAiClient _aiClient;
    private readonly AppSettings _settings;
    private readonly BillingService _billing;
    private readonly PendingFlagWriter _pendingWriter;
    private readonly AnalysisLogRepository _logRepo;
    private readonly SyncApiClient _syncApi;

    /// <summary>
    /// Hard cap on attachments for one turn; CanAddImage, the upload, paste and capture paths all
    /// compare PendingImages.Count against it.
    /// </summary>
    public const int MaxImagesPerTurn = 7;
    /// <summary>
    /// Pixel size passed to the chart renderer for every local snapshot, so all captured periods
    /// come out the same size.
    /// </summary>
    public const int ScreenshotWidth = 1000;
    public const int ScreenshotHeight = 500;

    /// <summary>
    /// Keyed by the BitmapSource reference, so only images produced by CaptureChartsAsync are found
    /// here; uploaded or pasted images never match, even if they show the same chart.
    /// </summary>
    private readonly Dictionary<BitmapSource, (AnalysisIdentity context, string symbol)> _chartProvenance = new();
    private bool _isRunning;
    private bool _riskConfirmedLayout;
    /// <summary>
    /// Trading identity under which the current AiResult was produced, or null when the result is
    /// not tied to one market context; OpenLayoutCoreAsync refuses to open the order window when it
    /// is null.
    /// </summary>
    private AnalysisIdentity? _resultTradingIdentity;
    /// <summary>
    /// Log row created by the last plan generation; after a successful order write the confirmed
    /// parameters are written into it and the field is cleared, so each row is updated at most
    /// once.
    /// </summary>
    private AnalysisRun? _lastLayoutRun;                // 一键布局候补行（写回挂单参数）
    private bool _autoOpenResultRequested;
    private bool _capturingCharts;
    private bool _openingLayout;
    /// <summary>
    /// Symbol, account number and market label of the chart behind the current result; it is passed
    /// to the layout log and its notice is shown when plans can only be viewed.
    /// </summary>
    private (string? symbol, long mt5Account, string? notice) _resultMarket;
    private string? _currentConversationId;
    /// <summary>
    /// Index that the next turn of the current conversation will be logged under; it only advances
    /// after a run row is actually inserted.
    /// </summary>
    private int _currentTurnCount;
    /// <summary>
    /// Incremented on every streamed chunk and at the start of a round so the view can react, for
    /// example by scrolling, without watching the bubble text itself.
    /// </summary>
    private int _streamingTick;

    private readonly KLineViewModel? _charts;
    private readonly Action<string>? _onError;
    private readonly Action<string> _showAnalysisError;
    private readonly Func<Task>? _triggerUpload;

    public AnalyzeViewModel(TradeAnalysisAiClient aiClient,
                            AppSettings settings,
                            StatusPoller poller,
                            BillingService billing,
                            PendingFlagWriter pendingWriter,
                            AnalysisLogRepository logRepo,
                            SyncApiClient syncApi,
                            KLineViewModel charts,
                            Action<string>? onError = null,
                            Func<Task>? triggerUpload = null,
                            Action<string>? showAnalysisError = null)
    {
        _aiClient = aiClient;
        _settings = settings;
        _billing = billing;
        _pendingWriter = pendingWriter;
        _logRepo = logRepo;
        _syncApi = syncApi;
        _charts = charts;
        _onError = onError;
        // When no handler is supplied, analysis failures fall back to a modal error dialog.
        _showAnalysisError = showAnalysisError ?? (message => AiTrader.Views.DarkDialog.Error(message));
        _triggerUpload = triggerUpload;

        UploadImageCommand = new RelayCommand(_ => UploadImage());
        // Capture is disabled while a capture is already in progress and when the image cap is
        // reached; CaptureChartsAsync invalidates requery on entry and exit so the button state
        // follows.
        ChartScreenshotCommand = new RelayCommand(async _ => await CaptureChartsAsync(), _ => CanAddImage && !_capturingCharts);
        PasteImageCommand = new RelayCommand(_ => PasteImage());
        RemoveImageCommand = new RelayCommand(_ => RemoveSelectedImage(), _ => HasImages);
        ClearImagesCommand = new RelayCommand(_ => ClearImages(), _ => HasImages);
        RunCommand = new RelayCommand(async _ => await RunAsync());
        ExportPdfCommand = new RelayCommand(_ => ExportPdf(), _ => HasConversation);
        // Plan generation needs a finished result and no request in flight; AiResult and IsRunning
        // both invalidate requery when they change so this is re-evaluated.
        OpenLayoutCommand = new RelayCommand(async _ => await OpenLayoutAsync(), _ => HasResult && !IsRunning);
        NewConversationCommand = new RelayCommand(_ => StartNewConversation());

        // Offers every supported period as a checkbox and pre-selects the one the chart view
        // currently shows, compared case-insensitively.
        ScreenshotTimeframes = TimeframePresets.SupportedPeriods
            .Select(tf => new LayoutTimeframeOption(tf) { IsSelected = string.Equals(tf, charts.Timeframe, System.StringComparison.OrdinalIgnoreCase) })
            .ToList();

        // 加载历史对话
        History = new ObservableCollection<ConversationItemViewModel>();
        RefreshHistoryConversations();

        // 监听日志仓库，自动刷新历史列表
        _logRepo.ManualRunMerged += _ =>
        {
            // History is bound to the view, so the refresh is queued onto the UI dispatcher
            // instead of running on whatever thread raises the merge event.
            System.Windows.Application.Current?.Dispatcher
                .BeginInvoke(new Action(() => RefreshHistoryConversations()));
        };
    }

    public ObservableCollection<ChatTurnViewModel> CurrentTurns { get; } = new();
    public ObservableCollection<ConversationItemViewModel> History { get; }
    public bool HasHistory => History.Count > 0;
    /// <summary>
    /// Changes to CurrentTurns do not raise this by themselves, so every method that adds or
    /// removes bubbles raises it explicitly.
    /// </summary>
    public bool HasConversation => CurrentTurns.Count > 0;

    public int StreamingTick
    {
        get => _streamingTick;
        set => Set(ref _streamingTick, value);
    }

    /// <summary>
    /// Rebuilds the list from the repository each time instead of patching it; each item gets
    /// callbacks to load or delete its conversation.
    /// </summary>
    private void RefreshHistoryConversations()
    {
        History.Clear();
        foreach (var conv in _logRepo.RecentConversations())
        {
            History.Add(new ConversationItemViewModel(conv, LoadConversationById, DeleteConversationAsync));
        }
        OnPropertyChanged(nameof(HasHistory));
    }

    /// <summary>
    /// async void because it is handed to list items as a plain callback; all exceptions are caught
    /// inside, and the _isRunning guard drops clicks that arrive while another request is running.
    /// </summary>
    private async void LoadConversationById(string conversationId)
    {
        if (_isRunning) return;
        IsRunning = true;
        try
        {
            var runs = _logRepo.LoadConversation(conversationId);
            // An id with no stored runs leaves the current conversation untouched.
            if (runs.Count == 0) return;

            CurrentTurns.Clear();
            Plans = [];
            _currentConversationId = conversationId;
            // Continuing a loaded conversation logs the next turn with an index equal to the
            // number of loaded runs, e.g. three runs lead to turn index 3.
            _currentTurnCount = runs.Count;

            foreach (var run in runs)
            {
                // 加载该轮图片（每轮可多张）
                var entries = _logRepo.LoadImageEntriesFor(run);
                var images = new List<BitmapSource>();
                foreach (var (index, _) in entries)
                {
                    // Images are fetched by the index they were uploaded under; a missing or empty
                    // download simply leaves that image out of the bubble.
                    var pngBytes = await _syncApi.DownloadScreenshotAsync(run.ClientGuid, index);
                    if (pngBytes != null && pngBytes.Length > 0)
                    {
                        try
                        {
                            using var ms = new MemoryStream(pngBytes);
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            // OnLoad decodes the whole image during EndInit, so the memory stream
                            // can be disposed when the using scope ends; Freeze makes the bitmap
                            // shareable across threads.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                            bmp.Freeze();
                            images.Add(bmp);
                        }
                        catch { }
                    }
                }
                CurrentTurns.Add(new ChatTurnViewModel { IsUser = true, Prompt = run.PromptText ?? "", Images = images });
                CurrentTurns.Add(new ChatTurnViewModel { IsUser = false, Result = run.ResultText ?? "" });
            }

            // 展示最后一轮的结果在「分析和建议」区
            var last = runs[^1];
            AiResult = last.ResultText ?? "";
            // A loaded result has no live market context, so any plans generated from it can only
            // be viewed, never sent to the order window.
            _resultTradingIdentity = null;
            _resultMarket = default;
            UserPrompt = "";
            ClearImages();
            OnPropertyChanged(nameof(HasConversation));
            // Asks the view to open the result area; the view resets the flag through
            // ConsumeAutoOpenResultRequest.
            AutoOpenResultRequested = true;
            StatusText = $"已加载对话（{runs.Count} 轮）";
        }
        catch (Exception ex)
        {
            _onError?.Invoke($"加载对话失败: {ex.Message}");
            StatusText = "加载对话失败";
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Deletes run by run, always on the server first; only a confirmed server delete removes the
    /// local row.
    /// </summary>
    private async Task DeleteConversationAsync(ConversationItemViewModel item)
    {
        if (_isRunning) return;
        IsRunning = true;
        try
        {
            var runs = _logRepo.LoadConversation(item.ConversationId);
            foreach (var run in runs)
            {
                // 仅接口确认「无记录」后才删本地，避免断网时本地删了下次启动又从服务器把记录同步回来
                if (!await _syncApi.DeleteAnalysisAsync(run.ClientGuid))
                {
                    _onError?.Invoke("删除失败：无法连接服务器，请稍后重试");
                    StatusText = "删除失败，请稍后重试";
                    // Earlier runs of this conversation may already be gone locally, so the list
                    // is reloaded from the repository instead of keeping the stale item.
                    RefreshHistoryConversations();
                    return;
                }
                _logRepo.DeleteRun(run.ClientGuid);
            }
            History.Remove(item);
            OnPropertyChanged(nameof(HasHistory));

            // 如果删除的是当前展示的对话，开启新对话
            if (item.ConversationId == _currentConversationId)
            {
                // StartNewConversation returns early while _isRunning is set, so the flag is
                // dropped here or the displayed conversation would not be reset; finally sets it
                // false again anyway.
                IsRunning = false; // 临时释放
                StartNewConversation();
            }
            StatusText = "已删除该对话";
        }
        catch (Exception ex)
        {
            _onError?.Invoke($"删除对话失败: {ex.Message}");
            StatusText = "删除失败，请稍后重试";
        }
        finally
        {
            IsRunning = false;
        }
    }

    #region 上传的图片（最多多张）
    public ObservableCollection<AttachedImageViewModel> PendingImages { get; } = new();
    public bool HasImages => PendingImages.Count > 0;
    /// <summary>
    /// True while fewer than seven images are pending; this also drives the can-execute of the
    /// capture command.
    /// </summary>
    public bool CanAddImage => PendingImages.Count < MaxImagesPerTurn;

    private int _selectedImageIndex = -1;
    public int SelectedImageIndex
    {
        get => _selectedImageIndex;
        set => Set(ref _selectedImageIndex, value);
    }

    /// <summary>添加附图（已满返回 false）。</summary>
    private bool TryAddImage(BitmapSource? image, string? label = null)
    {
        if (image == null) return false;
        if (!CanAddImage)
        {
            StatusText = $"最多 {MaxImagesPerTurn} 张图片，请先移除一张";
            return false;
        }
        // Frozen images can be used across threads and kept as stable dictionary keys for the
        // provenance map.
        if (image.CanFreeze && !image.IsFrozen) image.Freeze();
        PendingImages.Add(new AttachedImageViewModel(image, RemoveImage, label));
        RenumberImages();
        SelectedImageIndex = PendingImages.Count - 1;
        return true;
    }

    /// <summary>
    /// Keeps the selection at the removed position, clamped to the new end: removing the third of
    /// three selects index 1, removing the first of three selects index 0, removing the last one
    /// leaves -1.
    /// </summary>
    private void RemoveImage(AttachedImageViewModel item)
    {
        var index = PendingImages.IndexOf(item);
        if (index < 0) return;
        PendingImages.Remove(item);
        RenumberImages();
        SelectedImageIndex = PendingImages.Count == 0
            ? -1
            : Math.Min(index, PendingImages.Count - 1);
    }

    private void RemoveSelectedImage()
    {
        var i = SelectedImageIndex;
        if (i < 0 || i >= PendingImages.Count) return;
        RemoveImage(PendingImages[i]);
    }

    private void ClearImages()
    {
        if (PendingImages.Count == 0) return;
        PendingImages.Clear();
        SelectedImageIndex = -1;
        NotifyImagesChanged();
    }

    /// <summary>
    /// Ordinals are 1-based positions shown in the view, recomputed after every add or remove so
    /// they stay contiguous.
    /// </summary>
    private void RenumberImages()
    {
        for (var i = 0; i < PendingImages.Count; i++)
            PendingImages[i].Ordinal = i + 1;
        NotifyImagesChanged();
    }

    private void NotifyImagesChanged()
    {
        OnPropertyChanged(nameof(HasImages));
        OnPropertyChanged(nameof(CanAddImage));
        // Command can-execute states depend on the image count, so WPF is asked to re-query them.
        CommandManager.InvalidateRequerySuggested();
    }
    #endregion

    #region 输入
    private string _userPrompt = "";
    public string UserPrompt { get => _userPrompt; set => Set(ref _userPrompt, value); }
    #endregion

    #region
    public IReadOnlyList<LayoutTimeframeOption> ScreenshotTimeframes { get; }

    /// <summary>
    /// CaptureChartsAsync calls this before it reads IsAvailable on the same option objects.
    /// </summary>
    public void RefreshScreenshotTimeframes()
        => _charts!.RefreshTimeframeAvailability(ScreenshotTimeframes);

    private string _aiResult = "";
    public string AiResult
    {
        get => _aiResult;
        // Set returns true only on an actual change, so HasResult and command states are refreshed
        // only then.
        set { if (Set(ref _aiResult, value)) { OnPropertyChanged(nameof(HasResult)); CommandManager.InvalidateRequerySuggested(); } }
    }
    #endregion

    #region 一键布局挂单方案
    private List<PendingPlan> _plans = new();
    public List<PendingPlan> Plans
    {
        get => _plans;
        // No equality check, so assigning a new empty list always refreshes the bound view and
        // HasPlans.
        set { _plans = value; OnPropertyChanged(nameof(Plans)); OnPropertyChanged(nameof(HasPlans)); CommandManager.InvalidateRequerySuggested(); }
    }
    public bool HasPlans => _plans.Count > 0;
    public bool HasResult => !string.IsNullOrWhiteSpace(_aiResult);
    public bool IsRunning
    {
        get => _isRunning;
        // The button caption follows the running state, and commands that test IsRunning are
        // re-queried.
        set { if (Set(ref _isRunning, value)) { OnPropertyChanged(nameof(SubmitButtonText)); CommandManager.InvalidateRequerySuggested(); } }
    }

    public string SubmitButtonText => _isRunning ? "发送中..." : "发送";

    private string _statusText = "";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    public bool AutoOpenResultRequested
    {
        get => _autoOpenResultRequested;
        private set => Set(ref _autoOpenResultRequested, value);
    }
    #endregion

    #region 命令
    public ICommand UploadImageCommand { get; }
    private void UploadImage()
    {
        // Checked before opening the dialog so a full tray does not show a picker at all.
        if (!CanAddImage)
        {
            StatusText = $"最多 {MaxImagesPerTurn} 张图片，请先移除一张";
            return;
        }
        var dialog = new OpenFileDialog
        {
            Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;
        int added = 0, skipped = 0;
        foreach (var path in dialog.FileNames)
        {
            // Once the cap is reached the remaining selected files are only counted: with five
            // images pending and four files chosen, two are added and two are reported as ignored.
            if (!CanAddImage) { skipped++; continue; }
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the file completely during EndInit, so the file is not held open
                // after loading.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path);
                bmp.EndInit();
                bmp.Freeze();
                if (TryAddImage(bmp)) added++;
            }
            catch (Exception ex) { _onError?.Invoke($"加载图片失败: {ex.Message}"); }
        }
        // The overflow message takes precedence over the count of added images.
        if (skipped > 0) StatusText = $"最多 {MaxImagesPerTurn} 张图片，已忽略多余的 {skipped} 张";
        else if (added > 0) StatusText = $"已添加 {added} 张图片";
    }

    public ICommand ChartScreenshotCommand { get; }

    /// <summary>生成多周期本地 K 线截图。</summary>
    public void CaptureCharts()
    {
        // Fire-and-forget wrapper; CaptureChartsAsync catches its own exceptions and reports them
        // through StatusText.
        _ = CaptureChartsAsync();
    }
    public async Task CaptureChartsAsync()
    {
        // The flag guards against a second capture starting while the first is still awaiting
        // chart data.
        if (_capturingCharts) return;
        _capturingCharts = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            StatusText = "正在生成本地 K 线图...";
            await _charts!.PrepareLocalChartDataAsync();
            RefreshScreenshotTimeframes();
            // Selected periods are ordered from longest to shortest by minutes, so e.g. H4, H1 and
            // M15 are attached in that order.
            var timeframes = ScreenshotTimeframes
                .Where(o => o.IsSelected)
                .OrderByDescending(o => TimeframePresets.Minutes(o.Timeframe))
                .ToList();
            if (timeframes.Count == 0) { StatusText = "请先选择截图周期"; return; }

            var unavailable = timeframes.Where(o => !o.IsAvailable).Select(o => o.Timeframe).ToList();
            if (unavailable.Count > 0)
            {
                StatusText = string.Join("、", unavailable) + " 暂无 K 线数据，请等待行情加载或选择其他周期";
                return;
            }
            // All periods must fit at once or none are rendered: with five images pending and
            // three periods selected, 8 exceeds 7 and the message reports two free slots.
            if (PendingImages.Count + timeframes.Count > MaxImagesPerTurn)
            {
                StatusText = $"最多 {MaxImagesPerTurn} 张图片，当前还可添加 {MaxImagesPerTurn - PendingImages.Count} 张，请减少周期或移除图片";
                return;
            }

            var snapshots = _charts!.RenderChartSnapshots(
                timeframes.Select(o => o.Timeframe).ToList(), ScreenshotWidth, ScreenshotHeight, true);
            // A count mismatch means the renderer skipped some period, so nothing is attached
            // rather than a partial set.
            if (snapshots.Count != timeframes.Count)
            {
                StatusText = "部分周期的 K 线数据已变化，请重新截图";
                return;
            }

            // The identity is read once so every snapshot of this capture is stamped with the same
            // context and symbol.
            var identity = _charts!.TradingIdentity;
            foreach (var snapshot in snapshots)
            {
                // Provenance is recorded only for images that were actually attached.
                if (TryAddImage(snapshot.Image, snapshot.Timeframe))
                    _chartProvenance[snapshot.Image] = (identity, _charts.AnalysisSymbol);
            }
            StatusText = $"已添加 {snapshots.Count} 张本地 K 线图";
        }
        catch (Exception ex)
        {
            StatusText = $"本地 K 线截图失败：{ToFriendlyMessage(ex)}";
            _onError?.Invoke($"本地 K 线截图失败: {ex.Message}");
        }
        finally
        {
            _capturingCharts = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public ICommand PasteImageCommand { get; }
    public void PasteImage()
    {
        try
        {
            if (!CanAddImage)
            {
                StatusText = $"最多 {MaxImagesPerTurn} 张图片，请先移除一张";
                return;
            }
            // A null result means the clipboard held no readable image.
            var clip = ClipboardImageReader.TryRead();
            if (clip != null)
            {
                if (TryAddImage(clip)) StatusText = "已从剪贴板粘贴图片";
                return;
            }
            StatusText = "剪贴板没有图片";
        }
        catch (Exception ex) { StatusText = ""; _onError?.Invoke($"粘贴图片失败: {ex.Message}"); }
    }

    public ICommand RemoveImageCommand { get; }
    public ICommand ClearImagesCommand { get; }
    #endregion

    public ICommand RunCommand { get; }
    public ICommand ExportPdfCommand { get; }

    public ICommand OpenLayoutCommand { get; }
    public ICommand NewConversationCommand { get; }

    /// <summary>
    /// Ignored while a request is running so a streaming answer cannot land in a cleared
    /// conversation.
    /// </summary>
    private void StartNewConversation()
    {
        if (_isRunning) return;
        CurrentTurns.Clear();
        _currentConversationId = null;
        _currentTurnCount = 0;
        UserPrompt = "";
        ClearImages();
        Plans = [];
        AiResult = "";
        _resultTradingIdentity = null;
        OnPropertyChanged(nameof(HasConversation));
        StatusText = "已开始新对话";
    }

    /// <summary>
    /// Relies on bubbles being stored as user, AI pairs at even and odd positions; pairs whose AI
    /// text is empty are left out of the context sent to the model.
    /// </summary>
    private IReadOnlyList<ConversationTurn> BuildPriorTurns()
    {
        // 从 CurrentTurns 中提取历史轮次：用户气泡 + 紧邻的 AI 气泡
        var priors = new List<ConversationTurn>();
        for (int i = 0; i + 1 < CurrentTurns.Count; i += 2)
        {
            var user = CurrentTurns[i];
            var ai = CurrentTurns[i + 1];
            if (user.IsUser && !ai.IsUser && !string.IsNullOrEmpty(ai.Result))
            {
                priors.Add(new ConversationTurn(user.Prompt, ai.Result, user.Images));
            }
        }
        return priors;
    }

    /// <summary>
    /// Runs one manual analysis turn: billing and activation checks, then it adds the bubbles,
    /// streams the answer into the AI bubble, stores the result, logs the run and uploads its
    /// images. On failure it removes the bubbles it added.
    /// </summary>
    private async Task RunAsync()
    {
        if (_isRunning) return;
        Plans = [];
        bool chargedBeforeAi = false;
        ChatTurnViewModel? userBubble = null;
        ChatTurnViewModel? aiBubble = null;
        bool isNewConversation = false;
        // Captured before any await so the round is judged against the market context that was
        // active when the user pressed send.
        var identityAtStart = _charts!.TradingIdentity;
        try
        {
            IsRunning = true;
            if (string.IsNullOrWhiteSpace(UserPrompt)) { StatusText = "请先输入提示词"; return; }

            // 手动分析只比余额，确保实时性：先刷新余额
            if (!await _billing.RefreshAsync(force: true))
            {
                StatusText = "服务暂时不可用，请稍后再试";
                _onError?.Invoke("无法连接计费服务器，手动分析已暂停（fail-closed）");
                return;
            }
            // An account that is not activated may only use the daily free manual quota; e.g. with
            // three free runs per day and three used, the activation warning is shown instead.
            if (!_billing.IsActivated && _billing.FreeManualUsedToday >= _billing.FreeManualPerDay) { EnsureActivated(); return; }
            if (!_billing.CanManualAnalyze)
            {
                StatusText = "暂时无法使用，请稍后再试";
                _onError?.Invoke("余额不足（手动分析需余额 >= 0），请联系管理员充值");
                return;
            }
            StatusText = "分析中...";
            // From here on a failure is reported with the retry wording.
            chargedBeforeAi = true;

            isNewConversation = string.IsNullOrEmpty(_currentConversationId);
            if (isNewConversation)
            {
                // The first turn of a conversation creates its id here; the catch block clears it
                // again if that turn fails.
                _currentConversationId = Guid.NewGuid().ToString("N");
                _currentTurnCount = 0;
            }
            int turnIndex = _currentTurnCount;

            var promptThisTurn = UserPrompt.Trim();
        // The untrimmed prompt is kept so the input box is cleared later only if the user has not
        // typed a new draft while the answer was streaming.
        var draftPrompt = UserPrompt;
            // Attachments are snapshotted so that images added during streaming stay pending for
            // the next turn.
            var attachmentsThisTurn = PendingImages.ToArray();
            var imagesThisTurn = attachmentsThisTurn.Select(p => p.Image).ToList();
            // Built before the new bubbles are added, so the current turn is not part of its own
            // context.
            var priorTurns = BuildPriorTurns();

            // The round is tied to the starting identity only if there is at least one image,
            // every image is a chart snapshot taken under that identity, and either this is the
            // first turn or the previous result was tied to the same identity; otherwise it is
            // null.
            var roundIdentity = identityAtStart is not null
                                && imagesThisTurn.Count > 0
                                && imagesThisTurn.All(image => _chartProvenance.TryGetValue(image, out var provenance)
                                                               && provenance.context == identityAtStart)
                                && (priorTurns.Count == 0 || _resultTradingIdentity == identityAtStart)
                ? identityAtStart
                : null;
            // Provenance of the chart images in this turn, with duplicates removed; images without
            // provenance are ignored.
            var chartOrigins = imagesThisTurn.Where(_chartProvenance.ContainsKey)
                .Select(image => _chartProvenance[image]).Distinct().ToArray();
            // One distinct origin is used as the round's market, e.g. two periods from the same
            // capture; snapshots of two different symbols give two origins and fall back to no
            // symbol.
            var chartOrigin = chartOrigins.Length == 1
                ? chartOrigins[0]
                : ((AnalysisIdentity? context, string? symbol))default;
            string? marketLabel = null;
            if (chartOrigin.symbol != null)
            {
                // A null context is labelled as server quotes, otherwise as terminal quotes; a
                // market notice from the chart view is appended when one exists.
                marketLabel = chartOrigin.context is null ? "服务器行情" : "MT5 行情";
                var notice = await _charts.GetMarketNoticeAsync(chartOrigin.symbol, chartOrigin.context!);
                if (notice is not null) marketLabel += " · " + notice;
            }
            // Show the committed user turn only after eligibility checks pass.
            // If the request fails, the catch block removes this placeholder.
            userBubble = new ChatTurnViewModel
            {
                IsUser = true,
                Prompt = promptThisTurn,
                Images = imagesThisTurn
            };
            CurrentTurns.Add(userBubble);

            aiBubble = new ChatTurnViewModel { IsUser = false };
            CurrentTurns.Add(aiBubble);
            OnPropertyChanged(nameof(HasConversation));

            StreamingTick++;
            // Reset before streaming so that setting it to true afterwards raises a change the
            // view can react to.
            AutoOpenResultRequested = false;
            var raw = await _aiClient.ContinueConversationStreamAsync(
                DefaultSystemPrompt,
                priorTurns,
                promptThisTurn,
                imagesThisTurn,
                "analyze",
                "manual",
                delta =>
                {
                    // Chunks may arrive off the UI thread, so each is queued at Background
                    // priority and appended to the bubble in arrival order.
                    System.Windows.Application.Current?.Dispatcher
                        .BeginInvoke(new Action(() =>
                        {
                            aiBubble.Result += delta;
                            StreamingTick++;
                        }), DispatcherPriority.Background);
                }, CancellationToken.None)
                ?? "";

            var trimmed = raw.Trim();
            if (System.Windows.Application.Current?.Dispatcher is { } dispatcher)
            {
                // Awaited at the same priority as the chunks, so it runs after all queued appends
                // and replaces the accumulated text with the full trimmed answer.
                await dispatcher.BeginInvoke(new Action(() => aiBubble.Result = trimmed), DispatcherPriority.Background);
            }
            else
            {
                aiBubble.Result = trimmed;
            }
            AiResult = trimmed;
            // Records which identity and market produced this result for later plan generation.
            _resultTradingIdentity = roundIdentity;
            _resultMarket = (chartOrigin.symbol, chartOrigin.context?.Mt5Account ?? 0, marketLabel);
            AutoOpenResultRequested = true;

            // Only cleared when unchanged; a new draft typed during streaming is kept.
            if (UserPrompt == draftPrompt) UserPrompt = "";
            // Removes only the images that were sent, leaving any added during the request.
            foreach (var attachment in attachmentsThisTurn) RemoveImage(attachment);

            // 本客户端写本地分析日志 + 上传服务器（后台云同步）——每轮独立行
            try
            {
                // Logs the turn under the conversation id and the turn index captured earlier; a
                // null run means nothing was stored and the turn count is not advanced.
                var run = _logRepo.InsertManualRun(chartOrigin.symbol ?? "", chartOrigin.context?.Mt5Account ?? 0L,
                    promptThisTurn, trimmed, null, _currentConversationId, turnIndex, marketLabel);
                if (run != null)
                {
                    _currentTurnCount = turnIndex + 1;
                    RefreshHistoryConversations();

                    // 上传该轮所有图片（每张独立入库）
                    for (int imgIdx = 0; imgIdx < imagesThisTurn.Count; imgIdx++)
                    {
                        try
                        {
                            var pngBytes = EncodePng(imagesThisTurn[imgIdx]);
                            var relPath = await _syncApi.UploadScreenshotAsync(run.ClientGuid, pngBytes,
                                imgIdx);
                            if (!string.IsNullOrEmpty(relPath))
                            {
                                _logRepo.SaveImagePath(run.ClientGuid, imgIdx, relPath);
                                // The first image also becomes the run's main screenshot path.
                                if (imgIdx == 0)
                                {
                                    _logRepo.UpdateScreenshotPath(run.ClientGuid, relPath);
                                    run.ScreenshotPath = relPath;
                                }
                            }
                            else
                            {
                                _onError?.Invoke($"第 {imgIdx + 1} 张截图上传失败（{pngBytes.Length / 1024}KB）：{_syncApi.LastScreenshotError}；报告文本已保存，该图将无法回看");
                            }
                        }
                        catch (Exception ex)
                        {
                            _onError?.Invoke($"第 {imgIdx + 1} 张截图上传异常: {ex.Message}");
                        }
                    }

                    // Pushes the stored run to the server; an upload failure is only reported
                    // because the analysis itself already succeeded.
                    if (_triggerUpload != null) { try { await _triggerUpload(); } catch (Exception ex) { _onError?.Invoke($"手动分析上传服务器失败: {ex.Message}"); } }
                }
            }
            catch (Exception ex) { _onError?.Invoke($"手动分析同步入库失败: {ex.Message}"); }

            // The server has charged for the run, so the balance is reloaded for display.
            await _billing.RefreshAsync(force: true); // 服务端已记账，刷新余额
            StatusText = $"已生成 {DateTime.Now:HH:mm:ss}"
                         + (marketLabel == null ? "" : " · " + marketLabel);
        }
        catch (Exception ex)
        {
            // Both bubbles are removed so the conversation never keeps a user turn without an
            // answer.
            if (aiBubble != null && CurrentTurns.Contains(aiBubble)) CurrentTurns.Remove(aiBubble);
            if (userBubble != null && CurrentTurns.Contains(userBubble)) CurrentTurns.Remove(userBubble);
            OnPropertyChanged(nameof(HasConversation));
            // A brand-new conversation whose first turn failed drops its id, so the next attempt
            // starts a fresh one.
            if (isNewConversation && CurrentTurns.Count == 0) _currentConversationId = null;

            StatusText = chargedBeforeAi ? "分析失败，请稍后再试" : "分析失败";
            _showAnalysisError($"{"分析失败"}：{ToFriendlyMessage(ex)}");
            _onError?.Invoke($"AI 分析失败: {ex.Message}");
        }
        finally
        {
            IsRunning = false;
        }
    }

    public void ConsumeAutoOpenResultRequest() => AutoOpenResultRequested = false;

    /// <summary>
    /// Market-data and invalid-operation messages are shown as they are; network, timeout and JSON
    /// errors get fixed wording, and anything else a generic message.
    /// </summary>
    private static string ToFriendlyMessage(Exception ex) => ex switch
    {
        MarketDataUnavailableException mde => mde.Message,
        InvalidOperationException ioe => ioe.Message,
        HttpRequestException => "连接 AI 服务失败，请检查网络后重试",
        TaskCanceledException => "请求超时，请稍后重试",
        System.Text.Json.JsonException => "解析 AI 返回数据失败，请稍后重试",
        _ => "操作失败，请稍后重试"
    };

    public Func<Task<bool>>? PrepareMt5Async { get; set; }

    private async Task OpenLayoutAsync()
    {
        // _openingLayout blocks a second click while dialogs from the first are still open, before
        // IsRunning is set.
        if (_openingLayout || _isRunning || !HasResult) return;
        _openingLayout = true;
        try { await OpenLayoutCoreAsync(); }
        finally { _openingLayout = false; }
    }

    private async Task OpenLayoutCoreAsync()
    { if (_isRunning || !HasResult) return;

        // The risk disclosure must be accepted once per view-model instance before any plan is
        // generated.
        if (!_riskConfirmedLayout)
        {
            var riskConfirmed = new AiTrader.Views.RiskDisclosureDialog { Owner = System.Windows.Application.Current?.MainWindow }.ShowDialog();
            if (riskConfirmed != true) return;
            _riskConfirmedLayout = true;
        }
        if (!await _billing.RefreshAsync(force: true))
        {
            StatusText = "服务暂时不可用，请稍后再试";
            _onError?.Invoke("无法连接计费服务器，挂单方案生成已暂停（fail-closed）");
            return;
        }
        if (!EnsureActivated()) return;
        // Round identity, market and result text are captured before any await so later checks can
        // detect that a new round replaced them.
        var roundIdentity = _resultTradingIdentity;
        var market = _resultMarket;
        var roundResult = AiResult;

        // Plans already generated for this result are reused; only an empty plan list triggers a
        // new AI call.
        if (!HasPlans)
        { bool started = false; try {

        if (!_billing.CanAutoAnalyze)
        {
            StatusText = "暂时无法使用，请稍后再试";
            _onError?.Invoke("余额不足，无法生成挂单方案");
            return;
        }
        IsRunning = true;
        StatusText = "正在生成挂单方案...";
        // Marks that the request was started, which chooses the retry wording if it fails.
        started = true;

        // 下一轮二级 AI：不改动「分析和建议」(AiResult)，
        // 仅把刚才的分析（AiResult）作为上下文，让 AI 继续做结构化的挂单规划。
        // 图片取最近一轮的首张图片（如有）。
        var lastUser = CurrentTurns.LastOrDefault(t => t.IsUser);
        var raw = await _aiClient.ContinueRawAsync(
                       DefaultSystemPrompt,
                       lastUser?.Images.FirstOrDefault(),
                       lastUser?.Prompt ?? "",
                       roundResult,
                       LayoutFollowUpPrompt,
                       "ai1",
                       "auto",
                       CancellationToken.None,
                       "一键布局");
        // Parses the plan array from the reply; an empty array means the AI found no order
        // opportunity.
        Plans = PendingPlanParser.Parse(raw?.Trim());
        // The reply is logged even when it yields no plans.
        _lastLayoutRun = await LogLayoutAsync(raw ?? "", lastUser?.Images.FirstOrDefault(), market);
        await _billing.RefreshAsync(force: true);
        if (!HasPlans) { StatusText = "AI 未给出可执行的挂单方案"; return; }
        StatusText = $"已生成 {Plans.Count} 个挂单方案 {DateTime.Now:HH:mm:ss}";
        // 不要把 AI 的裸 JSON 放进结果区（它会当成普通分析文本渲染）。
        }
        catch (Exception ex)
        {
            StatusText = started ? "挂单方案生成失败，请稍后再试" : "挂单方案生成失败";
            AiTrader.Views.DarkDialog.Error("生成挂单方案失败：" + ToFriendlyMessage(ex));
            _onError?.Invoke($"挂单方案生成失败: {ex.Message}");
            return;
        }
        finally { IsRunning = false; } }
        // Without an identity, or after the account, symbol, period or login changed, plans are
        // only listed in an info dialog.
        if (roundIdentity is null || roundIdentity != _charts!.TradingIdentity)
        {
            // The plan remains visible, but account/symbol/period/login no longer
            // match the market context that produced it. Do not open the enabled order page.
            StatusText = "仅查看挂单方案 · " + (market.notice ?? "分析结果");
            AiTrader.Views.DarkDialog.Info(string.Join("\n", Plans.Select(p => $"{p.Direction} {p.Entry} · {p.Reason}")), StatusText);
            return;
        }

        var vm = new PendingLayoutViewModel(Plans, _settings.Trading.Volume);
        var win = new AiTrader.Views.PendingLayoutWindow(vm);
        win.Owner = System.Windows.Application.Current?.MainWindow;
        if (win.ShowDialog() != true) return;
        // Re-check the completed round at the only commit side effects. Results cannot
        // be retargeted (the textbox is read-only), but a different round or re-run can.
        if (roundIdentity != _charts!.TradingIdentity || roundResult != AiResult)
        { StatusText = "分析结果或 MT5 连接已变化，仅保留分析结果"; return; }
        string? failure = null;

        // beforeWrite repeats the same check at the moment of writing; onFailure captures the
        // reason, which takes precedence over the generic status text.
        var ok = await _pendingWriter.WriteAsync(win.ConfirmedItems, _settings.Trading.MagicNumber, CancellationToken.None,
            beforeWrite: () => roundResult == AiResult && roundIdentity == _charts.TradingIdentity,
            onFailure: reason => failure = reason);
        StatusText = ok ? $"已提交 {win.ConfirmedItems.Count} 个挂单方案 {DateTime.Now:HH:mm:ss}"
                        : failure ?? "挂单提交失败，请确认 MT5 已连接";
        if (!ok)
        {
            _onError?.Invoke("写 pending.flag 失败，挂单未提交");
            return;
        }

        // 把实际执行的挂单参数回写到本轮分析记录（接口返回写回本地 AnalysisRuns）
        if (_lastLayoutRun != null)
        {
            try
            {
                // Each confirmed order is formatted as one line, with the decimal places inferred
                // from its entry, stop-loss and take-profit prices.
                var layoutText = string.Join(Environment.NewLine,
                    win.ConfirmedItems.Select(i => LayoutOrderText.Format(
                        i.Action, i.Entry, i.Sl, i.Tp, i.Volume,
                        LayoutOrderText.InferDigits(i.Entry, i.Sl, i.Tp))));
                _logRepo.UpdateLayoutOrder(_lastLayoutRun.Id, layoutText);
                _lastLayoutRun = null;
                if (_triggerUpload != null) await _triggerUpload();
            }
            catch (Exception ex) { _onError?.Invoke($"回写一键布局挂单参数失败: {ex.Message}"); }
        }

        // 「交易成功」提示：由设置开关控制
        if (_settings.Trading.ShowTradeSuccessPopup)
            AiTrader.Views.DarkDialog.Success($"已提交 {win.ConfirmedItems.Count} 个挂单方案", "交易成功");
    }

    /// <summary>
    /// Logs one plan-generation call as its own run; direction and reason come from the first plan,
    /// or HOLD with a fixed reason when there is none. Returns null if storing fails.
    /// </summary>
    private async Task<AnalysisRun?> LogLayoutAsync(string raw, BitmapSource? image, (string? symbol, long mt5Account, string? notice) market)
    {
        try
        {
            var plan = Plans.Count > 0 ? Plans[0] : null;
            var direction = plan?.Direction ?? "HOLD";
            var reason = plan?.Reason ?? "AI 未给出可执行的挂单方案";
            var run = _logRepo.InsertLayoutRun(market.symbol ?? "", market.mt5Account, LayoutFollowUpPrompt,
                raw, direction, reason, market.notice);
            if (run == null) return null;
            if (image != null)
            {
                try
                {
                    var png = EncodePng(image);
                    // The image is stored as index 0 and also becomes the run's main screenshot.
                    var s = await _syncApi.UploadScreenshotAsync(run.ClientGuid, png, 0);
                    if (!string.IsNullOrEmpty(s))
                    {
                        _logRepo.SaveImagePath(run.ClientGuid, 0, s);
                        _logRepo.UpdateScreenshotPath(run.ClientGuid, s);
                    }
                    else
                    {
                        _onError?.Invoke($"一键布局截图上传失败（{png.Length / 1024}KB）：{_syncApi.LastScreenshotError}");
                    }
                }
                catch (Exception ex) { _onError?.Invoke($"一键布局截图上传异常: {ex.Message}"); }
            }
            if (_triggerUpload != null) { try { await _triggerUpload(); } catch (Exception ex) { _onError?.Invoke($"一键布局记录上传服务器失败: {ex.Message}"); } }
            return run;
        }
        catch (Exception ex) { _onError?.Invoke($"一键布局日志入库失败: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Returns true for activated accounts; otherwise it shows the activation warning and returns
    /// false.
    /// </summary>
    private bool EnsureActivated()
    {
        if (_billing.IsActivated) return true;
        StatusText = "未激活";
        AiTrader.Views.DarkDialog.Warn("当前账户尚未激活，请先在「我的账户」页使用激活码激活后再使用 AI 功能。", "未激活");
        return false;
    }

    private void ExportPdf()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"牛牛AI分析_{DateTime.Now:yyyyMMddHHmmss}.pdf",
            DefaultExt = ".pdf",
            Filter = "PDF 文件|*.pdf"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // 将 CurrentTurns 中所有完整的 (用户, AI) 对转为 tuple 列表
            var pdfTurns = new List<(string Prompt, IReadOnlyList<BitmapSource> Images, string Result)>();
            // Pairs bubbles the same way as BuildPriorTurns, but keeps pairs with an empty AI
            // result too.
            for (int i = 0; i + 1 < CurrentTurns.Count; i += 2)
            {
                var user = CurrentTurns[i];
                var ai = CurrentTurns[i + 1];
                if (user.IsUser && !ai.IsUser)
                    pdfTurns.Add((user.Prompt, user.Images, ai.Result));
            }

            PdfReportExporter.ExportConversation(
                dialog.FileName,
                pdfTurns,
                modelName: "GPT-5.5",
                generatedAt: DateTime.Now);

            StatusText = $"PDF 已保存 {DateTime.Now:HH:mm:ss}";
            AiTrader.Views.DarkToast.Success("已导出：" + Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            AiTrader.Views.DarkDialog.Error("导出失败：" + ToFriendlyMessage(ex));
            _onError?.Invoke($"PDF 导出失败: {ex.Message}");
        }
    }

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent notifications only on a
    /// real change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
    private void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Encodes one frame as PNG into memory; used for every screenshot upload.
    /// </summary>
    private static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
    #endregion
}
