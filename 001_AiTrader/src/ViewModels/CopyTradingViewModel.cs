/*
 * Drives the copy-trading screens. It loads publisher cards, subscriptions and the current follow
 * status through CopyTradingApiClient, then filters and sorts them into the bound Leaders and
 * Publishers collections. It also moves the user between the List, Publisher, Detail and Follow
 * stages. Reads capture the auth token, _dataVersion and _navigationVersion before they await, and
 * they drop their result if any of these has moved, so a logout, a navigation or a later action
 * makes a pending response a no-op. Actions that change anything run through
 * RefreshAfterActionAsync, which checks activation, invalidates running reads and reloads
 * afterwards. Follow state is written to CopyLocalState, CopyFollower and TradeModeGate together,
 * and the view answers confirmations and notices through public delegate fields.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.ViewModels.Profile;
using System.Windows.Input;

namespace AiTrader.ViewModels;

/// <summary>
/// Raises change notifications through Set and OnPropertyChanged at the bottom of the class; Set
/// only raises an event when the value really changes.
/// </summary>
public sealed class CopyTradingViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Settings store the deviation action and volume mode as plain ints; these constants map them
    /// onto the paired radio-button properties further down.
    /// </summary>
    private const int DeviationActionConfirm = 0;
    private const int DeviationActionSkip = 1;
    private const int VolumeModeFixed = 0;
    private const int VolumeModeMultiplier = 1;

    /// <summary>
    /// Filled only by OnStatusForFollow, and only while Stage is Follow.
    /// </summary>
    public CopyFollowViewModel Follow { get; } = new();

    /// <summary>
    /// Leaders and Publishers are what the view shows; they are rebuilt from the full lists
    /// _allLeaders and _allPublishers each time ApplyFilter or ApplyPublisherFilter runs.
    /// </summary>
    public ObservableCollection<CopyLeaderCardViewModel> Leaders { get; } = new();
    public ObservableCollection<PublisherCardViewModel> Publishers { get; } = new();
    /// <summary>
    /// Replaced as a whole by a successful publisher load; a failed load keeps the previous
    /// contents.
    /// </summary>
    private readonly List<PublisherCardViewModel> _allPublishers = new();

    /// <summary>
    /// All commands are built in the constructor. Navigation commands go through NavigateAsync, and
    /// commands that change server or local state go through RefreshAfterActionAsync.
    /// </summary>
    public ICommand RefreshCommand { get; }
    public ICommand OpenMyPublisherCommand { get; }
    public ICommand EditPublisherProfileCommand { get; }
    public ICommand SelectLeaderCommand { get; }
    public ICommand SelectPublisherCommand { get; }
    public ICommand BackFromPublisherCommand { get; }
    public ICommand SubscribePublisherCommand { get; }
    public ICommand SubscribePublisherCardCommand { get; }
    public ICommand TogglePublisherFavoriteCommand { get; }
    public ICommand FollowPublisherSignalCommand { get; }
    public ICommand DeletePublisherSignalCommand { get; }
    public ICommand OpenPublisherSignalHoldingsCommand { get; }
    public ICommand OpenPublisherSignalHistoryCommand { get; }
    public ICommand SelectPublisherSignalCommand { get; }
    public ICommand BackToListCommand { get; }
    public ICommand BackFromDetailCommand { get; }
    public ICommand BackToDetailCommand { get; }
    public ICommand ToggleSubscriptionCommand { get; }
    public ICommand ToggleFollowCommand { get; }
    public ICommand ToggleFavoriteCommand { get; }
    public ICommand OpenSettingsCommand { get; }
    public ICommand OpenHistoryCommand { get; }
    public ICommand CloseMirroredPositionCommand { get; }

    private PublisherProfileViewModel? _selectedPublisher;
    public PublisherProfileViewModel? SelectedPublisher
    {
        get => _selectedPublisher;
        private set
        {
            // HasPublisherSelection has no field of its own, so it is raised here and only when
            // the selection actually changed.
            if (Set(ref _selectedPublisher, value))
            {
                OnPropertyChanged(nameof(HasPublisherSelection));
            }
        }
    }

    public bool HasPublisherSelection => SelectedPublisher is not null;

    private CopyLeaderCardViewModel? _selectedLeader;
    public CopyLeaderCardViewModel? SelectedLeader
    {
        get => _selectedLeader;
        private set
        {
            // Set returns false on an unchanged value, so reassigning the same card raises nothing
            // and does not reset the stage.
            if (!Set(ref _selectedLeader, value)) return;
            OnPropertyChanged(nameof(HasSelection));
            NotifySubscribeButton();
            // A null leader is how the screen returns to the list: BackToListCommand, the fallback
            // branch of BackFromDetailCommand and UnsubscribeAsync all clear SelectedLeader, and
            // the stage and detail follow from here.
            if (value is null)
            {
                Stage = CopyStage.List;
                Detail = null;
            }
        }
    }

    public bool HasSelection => _selectedLeader is not null;

    private CopyStage _stage;
    public CopyStage Stage
    {
        get => _stage;
        private set
        {
            // Changing the stage stops paging of the current detail's orders and bumps
            // _navigationVersion, so any await still pending from the previous stage sees a
            // different version and stops writing.
            if (!Set(ref _stage, value)) return;
            Detail?.CancelOrderLoading();
            _navigationVersion++;
            OnPropertyChanged(nameof(IsListVisible));
            OnPropertyChanged(nameof(IsPublisherVisible));
            OnPropertyChanged(nameof(IsDetailVisible));
            OnPropertyChanged(nameof(IsFollowVisible));
            OnPropertyChanged(nameof(BackText));
            // Entering Follow renders at once from the poller's last snapshot instead of waiting
            // for its next Updated event.
            if (value == CopyStage.Follow && _poller?.LastSnapshot is { } snap)
                OnStatusForFollow(snap);
        }
    }

    public bool IsListVisible => _stage == CopyStage.List;
    public bool IsPublisherVisible => _stage == CopyStage.Publisher;
    public bool IsDetailVisible => _stage == CopyStage.Detail;
    public bool IsFollowVisible => _stage == CopyStage.Follow;

    public void ReturnToHome()
    {
        // Cancels pending loads first so none of them can write into the cleared state. The
        // explicit Detail and Stage assignments cover the case where SelectedLeader was already
        // null, when its setter does nothing.
        SuspendBrowsing();
        SelectedPublisher = null;
        SelectedLeader = null;
        Detail = null;
        DetailCameFrom = CopyStage.List;
        Stage = CopyStage.List;
    }

    /// <summary>
    /// Records the stage the detail was opened from. Together with HasSubscription it feeds
    /// CopyDetailBack.Evaluate, which decides both the back button text and where
    /// BackFromDetailCommand goes.
    /// </summary>
    public CopyStage DetailCameFrom { get; private set; }

    /// <summary>
    /// Evaluated on every read, so BackText and the back command always see the current origin and
    /// subscription state.
    /// </summary>
    private CopyDetailBack.Result BackFromDetail => CopyDetailBack.Evaluate(DetailCameFrom, HasSubscription);

    public string BackText => BackFromDetail.Text;

    private CopyLeaderDetailViewModel? _detail;
    /// <summary>
    /// LeaderEquityText depends only on Detail's equity, so it is re-raised whenever the detail
    /// object is swapped.
    /// </summary>
    public CopyLeaderDetailViewModel? Detail
    {
        get => _detail;
        private set
        {
            if (!Set(ref _detail, value)) return;
            OnPropertyChanged(nameof(LeaderEquityText));
        }
    }

    private bool _isLoadingLeaders;
    public bool IsLoadingLeaders
    {
        get => _isLoadingLeaders;
        private set
        {
            // The empty-list text depends on the loading flag, so it is rebuilt whenever the flag
            // flips.
            if (Set(ref _isLoadingLeaders, value))
                LeadersEmptyText = BuildPublisherEmptyText();
        }
    }

    public string LeadersEmptyText
    {
        get => _leadersEmptyText;
        private set => Set(ref _leadersEmptyText, value);
    }

    /// <summary>
    /// Collection counts raise no property change of their own, so both filter methods raise
    /// HasNoLeaders and HasNoPublishers by hand after refilling.
    /// </summary>
    public bool HasNoLeaders => Leaders.Count == 0;
    public bool HasNoPublishers => Publishers.Count == 0;

    // 卡片数据只到达覆盖进来时还没展示到，搜索/筛选要用的“全集”。
    private readonly List<CopyLeaderCardViewModel> _allLeaders = new();
    /// <summary>
    /// Shown until the first load finishes and an empty-text builder replaces it.
    /// </summary>
    private string _leadersEmptyText = "正在加载信号源…";

    // 我的订阅对「本机是否正在跟随ta」是最直接的答案，不能绑着某个流量来源；
    // 另两个是一条定语，靠从登录拿到的资料过滤。
    // 牌子随登录一起亮出来。收藏对未订阅的人也在生效（保留期内重新订阅直接沿用）。
    public IReadOnlyList<CopyListFilterOption> FilterOptions { get; } = new CopyListFilterOption[]
    {
        new(CopyListFilter.All, "全部"),
        new(CopyListFilter.Subscribed, "我的订阅"),
        new(CopyListFilter.Favorite, "我的收藏"),
    };

    /// <summary>
    /// Profit and Followers are also handled by ApplyFilter. Drawdown is sorted only in
    /// ApplyPublisherFilter; in ApplyFilter any sort other than Profit and Followers keeps the
    /// order Arrange returned.
    /// </summary>
    public IReadOnlyList<CopyListSortOption> SortOptions { get; } = new CopyListSortOption[]
    {
        new(CopyListSort.Default, "综合推荐"),
        new(CopyListSort.Profit, "累计收益"),
        new(CopyListSort.Drawdown, "低回撤优先"),
        new(CopyListSort.Followers, "订阅人数"),
    };

    private CopyListFilter _filter;
    public CopyListFilter Filter
    {
        get => _filter;
        // Filter, sort and search are shared by both lists, so each change reapplies both.
        // ApplyPublisherFilter runs second, so its empty text is the one left in LeadersEmptyText.
        set { if (Set(ref _filter, value)) { ApplyFilter(); ApplyPublisherFilter(); } }
    }

    private CopyListSort _sort;
    public CopyListSort Sort
    {
        get => _sort;
        set { if (Set(ref _sort, value)) { ApplyFilter(); ApplyPublisherFilter(); } }
    }

    private string _searchText = "";
    public string SearchText
    {
        get => _searchText;
        set { if (Set(ref _searchText, value)) { ApplyFilter(); ApplyPublisherFilter(); } }
    }

    /// <summary>
    /// Set only by the publisher load, but read by both empty-text builders so either list can show
    /// the load-failure message.
    /// </summary>
    private bool _loadFailed;

    /// <summary>
    /// Each card's IsFollowing flag is first recomputed against the follow code, which is empty
    /// when following is off, so no card is marked. CopyLeaderListFilter.Arrange then filters the
    /// cards that are not the user's own by filter, subscribed codes, search text and follow code.
    /// </summary>
    private void ApplyFilter()
    {
        var follow = FollowEnabled ? FollowShareCode : "";
        foreach (var card in _allLeaders)
            card.IsFollowing = follow.Length > 0
                && string.Equals(card.ShareCode, follow, StringComparison.OrdinalIgnoreCase);
        Leaders.Clear();
        var arranged = CopyLeaderListFilter.Arrange(_allLeaders.Where(c => !c.IsMine), _filter,
            _subscribedCodes, _searchText, follow);
        // Profit and Followers are re-sorted by numbers parsed back out of the display texts
        // through ParseMetric; every other sort value keeps Arrange's order.
        if (_sort != CopyListSort.Default)
        {
            arranged = _sort switch
            {
                CopyListSort.Profit => arranged.OrderByDescending(x => ParseMetric(x.TotalProfitText)).ToList(),
                CopyListSort.Followers => arranged.OrderByDescending(x => ParseMetric(x.FollowerCountText)).ToList(),
                _ => arranged
            };
        }
        // Leaders was cleared above, so it is refilled from scratch and no stale card survives a
        // filter change.
        foreach (var card in arranged) Leaders.Add(card);
        LeadersEmptyText = BuildEmptyText();
        OnPropertyChanged(nameof(HasNoLeaders));
    }

    /// <summary>
    /// The search keyword is trimmed and matched case-insensitively against nickname or style
    /// description. The user's own publishers are removed before filtering.
    /// </summary>
    private void ApplyPublisherFilter()
    {
        var keyword = SearchText.Trim();
        IEnumerable<PublisherCardViewModel> items = _allPublishers.Where(p => !p.IsMine);
        if (keyword.Length > 0)
        {
            items = items.Where(p => p.Nickname.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || p.StyleDescription.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }
        items = Filter switch
        {
            CopyListFilter.Subscribed => items.Where(p => p.IsSubscribed),
            CopyListFilter.Favorite => items.Where(p => p.IsFavorite),
            CopyListFilter.Mine => items.Where(p => p.IsMine),
            _ => items
        };
        // The default order puts online publishers first and breaks ties by follower count.
        // Drawdown sorts by absolute value ascending, so drawdowns of -12 and 3 put the 3 first.
        items = Sort switch
        {
            CopyListSort.Profit => items.OrderByDescending(p => p.TotalProfit),
            CopyListSort.Drawdown => items.OrderBy(p => Math.Abs(p.MaxDrawdown)),
            CopyListSort.Followers => items.OrderByDescending(p => p.FollowerCount),
            _ => items.OrderByDescending(p => p.Online).ThenByDescending(p => p.FollowerCount)
        };
        Publishers.Clear();
        foreach (var publisher in items) Publishers.Add(publisher);
        LeadersEmptyText = BuildPublisherEmptyText();
        OnPropertyChanged(nameof(HasNoPublishers));
    }

    /// <summary>
    /// The order of checks sets which message wins: a non-empty list gives "", then loading beats
    /// load failure, failure beats an empty server list, and a search miss beats the
    /// filter-specific messages.
    /// </summary>
    private string BuildPublisherEmptyText()
    {
        if (Publishers.Count > 0) return "";
        if (IsLoadingLeaders) return "正在加载发布者…";
        if (_loadFailed) return "读取发布者列表失败，请检查网络或账号状态";
        if (_allPublishers.Count == 0) return "暂无发布者";
        if (SearchText.Trim().Length > 0) return "没有匹配的发布者，试试换个关键词";
        if (_allPublishers.All(p => p.IsMine)) return "暂无其他发布者";
        return Filter switch
        {
            CopyListFilter.Subscribed => "尚未订阅任何发布者",
            CopyListFilter.Favorite => "尚未收藏任何发布者",
            CopyListFilter.Mine => "你还没有发布信号源，可在「发布信号」里开始",
            _ => "暂无发布者"
        };
    }

    /// <summary>
    /// Keeps only digits, signs and dots, then parses with invariant culture. For example "+1,234.5
    /// USD" becomes "+1234.5", which gives 1234.5. Text that still fails to parse, such as one with
    /// two dots, counts as 0 and sorts with the lowest.
    /// </summary>
    private static double ParseMetric(string text)
    {
        var digits = new string(text.Where(c => char.IsDigit(c) || c is '+' or '-' or '.').ToArray());
        return double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0d;
    }

    /// <summary>
    /// Follows the same precedence as the publisher version, except that there is no loading case
    /// and no check for a list that holds only the user's own entries.
    /// </summary>
    private string BuildEmptyText()
    {
        if (Leaders.Count > 0) return "";
        if (_loadFailed) return "读取信号源列表失败，请检查网络或账号状态";
        if (_allLeaders.Count == 0) return "暂无正在发布的信号源";
        if (_searchText.Trim().Length > 0) return "没有匹配的信号源，试试换个关键词";
        return _filter switch
        {
            CopyListFilter.Subscribed => "尚未订阅任何信号源",
            CopyListFilter.Favorite => "尚未收藏任何信号源",
            CopyListFilter.Mine => "你还没有发布任何信号源，可在「发布信号」里开始",
            _ => "暂无正在发布的信号源"
        };
    }

    // 带单者列表现在默认公开，而列表之外还可能订了带单者已经清掉的包。
    // 订阅按钮既要自己纠正「已订阅」的文案，也要知道该不该在列表之外补一张卡。
    private readonly HashSet<string> _subscribedCodes = new(StringComparer.OrdinalIgnoreCase);

    private readonly AppSettings _settings;
    private readonly CopyTradingApiClient _api;
    private readonly CopyLocalState _local;
    private readonly CopyFollower _follower;
    private readonly AccountConfigStore _accounts;
    private readonly TradeModeGate _gate;
    private readonly Action<string>? _onError;
    private readonly BillingService? _billing;
    private readonly Func<SymbolMapViewModel>? _symbolMapFactory;
    private readonly StatusPoller? _poller;
    private readonly CopyMirrorRepository? _mirrorRepo;
    private readonly TradeFlagWriter? _trader;
    private readonly Func<Task>? _forcePublish;
    /// <summary>
    /// Bumped by InvalidateBrowsing. Every read compares it through IsCurrentRead, so data fetched
    /// before an invalidation is never applied.
    /// </summary>
    private long _dataVersion;
    /// <summary>
    /// The auth token the loaded lists belong to. EnsureReadSession wipes all list state when the
    /// current token differs from it.
    /// </summary>
    private string? _readSession;
    /// <summary>
    /// The in-flight direct entry into a detail page. ReloadAsync returns it instead of starting a
    /// competing load, and SuspendBrowsing forgets it.
    /// </summary>
    private Task? _directEntryTask;
    /// <summary>
    /// All list, detail and status reads run through it under string keys. SuspendBrowsing cancels
    /// them together through CancelAll.
    /// </summary>
    private readonly CopyBrowsingRequests _browsing = new();
    /// <summary>
    /// Set to false by LeaveBrowsing. The detail's order paging and the refresh after an action
    /// both stop while it is false.
    /// </summary>
    private bool _isBrowsingVisible = true;
    /// <summary>
    /// Incremented by each LoadDetailAsync. A detail response whose number no longer matches a
    /// newer request is dropped.
    /// </summary>
    private long _detailRequest;
    /// <summary>
    /// Bumped by every stage change and by SuspendBrowsing. An awaiting method that captured an
    /// older value must not touch the screen.
    /// </summary>
    private long _navigationVersion;
    /// <summary>
    /// Lets one action run at a time; a second tap while one is running is ignored, not queued.
    /// </summary>
    private bool _actionBusy;

    public CopyTradingViewModel(AppSettings settings, CopyTradingApiClient api, CopyLocalState local,
        CopyFollower follower, AccountConfigStore accounts, TradeModeGate gate, Action<string>? onError = null,
        Func<SymbolMapViewModel>? symbolMapFactory = null, StatusPoller? poller = null,
        CopyMirrorRepository? mirrorRepo = null, TradeFlagWriter? trader = null,
        Func<Task>? forcePublish = null, BillingService? billing = null)
    {
        // Everything after gate is optional. The methods that use a missing poller, mirror
        // repository, trader, publish callback, billing or symbol-map factory fall back to a
        // reduced path or a status message.
        _trader = trader;
        _forcePublish = forcePublish;
        _symbolMapFactory = symbolMapFactory;
        _settings = settings;
        _api = api;
        _local = local;
        _follower = follower;
        _accounts = accounts;
        _gate = gate;
        _onError = onError;
        _poller = poller;
        _mirrorRepo = mirrorRepo;
        _billing = billing;
        // The poller feeds the Follow panel with position snapshots; OnStatusForFollow ignores
        // them unless the Follow stage is showing.
        if (_poller is not null) _poller.Updated += OnStatusForFollow;

        RefreshCommand = new AsyncRelayCommand(_ => ReloadAsync());
        OpenMyPublisherCommand = new AsyncRelayCommand(_ => OpenProfileEditorAsync());
        EditPublisherProfileCommand = new AsyncRelayCommand(_ => OpenProfileEditorAsync());
        SelectLeaderCommand = new AsyncRelayCommand(p =>
            NavigateAsync(() => SelectLeaderAsync(p as CopyLeaderCardViewModel)));
        SelectPublisherCommand = new AsyncRelayCommand(p =>
            NavigateAsync(() => OpenPublisherAsync(p as PublisherCardViewModel)));
        // Returning from a publisher page also reloads, so the list reflects what was done on that
        // page.
        BackFromPublisherCommand = new AsyncRelayCommand(_ => NavigateAndReloadAsync(() =>
        {
            SelectedPublisher = null;
            Stage = CopyStage.List;
        }));
        SubscribePublisherCommand = new AsyncRelayCommand(_ =>
            RefreshAfterActionAsync(SubscribeSelectedPublisherAsync, requiresActivation: true));
        SubscribePublisherCardCommand = new AsyncRelayCommand(p =>
            RefreshAfterActionAsync(() => SubscribePublisherCardAsync(p as PublisherCardViewModel),
            requiresActivation: true));
        TogglePublisherFavoriteCommand = new AsyncRelayCommand(p =>
            RefreshAfterActionAsync(() => TogglePublisherFavoriteAsync(p as PublisherCardViewModel),
            requiresActivation: true));
        DeletePublisherSignalCommand = new AsyncRelayCommand(p =>
            RefreshAfterActionAsync(() => DeletePublisherSignalAsync(p as SignalSourceRowViewModel),
            requiresActivation: true));
        // Stopping the current follow target does not ask for activation, because
        // requiresActivation is false for a row that is already the follow target; starting a
        // follow does ask.
        FollowPublisherSignalCommand = new AsyncRelayCommand(p =>
            RefreshAfterActionAsync(() => FollowPublisherSignalAsync(p as SignalSourceRowViewModel),
            requiresActivation: p is not SignalSourceRowViewModel { IsFollowTarget: true }));
        OpenPublisherSignalHoldingsCommand = new AsyncRelayCommand(p =>
            NavigateAsync(() => OpenPublisherSignalHoldingsAsync(p as SignalSourceRowViewModel)));
        OpenPublisherSignalHistoryCommand = new AsyncRelayCommand(p =>
            NavigateAsync(() => OpenPublisherSignalAsync(p as SignalSourceRowViewModel)));
        SelectPublisherSignalCommand = new AsyncRelayCommand(p =>
            NavigateAsync(() => OpenPublisherSignalAsync(p as SignalSourceRowViewModel)));
        BackToListCommand = new AsyncRelayCommand(_ =>
            NavigateAndReloadAsync(() => SelectedLeader = null));
        // BackFromDetail is evaluated when the command runs. Anything that is not Follow or
        // Publisher clears the leader, and the SelectedLeader setter then returns to the list.
        BackFromDetailCommand = new AsyncRelayCommand(_ =>
            NavigateAndReloadAsync(() =>
           {
               if (BackFromDetail.Target == CopyStage.Follow) Stage = CopyStage.Follow;
               else if (BackFromDetail.Target == CopyStage.Publisher) Stage = CopyStage.Publisher;
               else SelectedLeader = null;
           }));
        // The stage being left becomes the detail's origin, so going back from this detail lands
        // where the user came from.
        BackToDetailCommand = new AsyncRelayCommand(_ =>
            NavigateAndReloadAsync(() =>
        {
            if (!HasSelection) return;
            DetailCameFrom = Stage;
            Stage = CopyStage.Detail;
        }));
        ToggleSubscriptionCommand = new AsyncRelayCommand(_ =>
            RefreshAfterActionAsync(ToggleSubscriptionAsync, requiresActivation: true));
        // The lambda reads IsFollowingSelected when the command runs, so stopping a follow skips
        // the activation check and starting one requires it.
        ToggleFollowCommand = new AsyncRelayCommand(_ =>
            RefreshAfterActionAsync(ToggleFollowAsync, requiresActivation: !IsFollowingSelected));
        OpenSettingsCommand = new AsyncRelayCommand(_ =>
            RefreshAfterActionAsync(() => { OpenSettings(); }, requiresActivation: true));
        // This command has a can-execute predicate: it is disabled while no leader is selected.
        OpenHistoryCommand = new AsyncRelayCommand(_ =>
            RefreshAfterActionAsync(OpenHistory), _ => SelectedLeader is not null);
        CloseMirroredPositionCommand = new AsyncRelayCommand(p =>
            RefreshAfterActionAsync(() => CloseMirroredPositionAsync(p as CopyFollowPositionRow)));
        ToggleFavoriteCommand = new AsyncRelayCommand(p =>
            RefreshAfterActionAsync(() => ToggleFavoriteAsync(p as CopyLeaderCardViewModel), requiresActivation: true));

        // The follower pushes subscription updates, applied mirrors and first-seen skips. The
        // gate's Changed event only refreshes BlockReason.
        _follower.SubscriptionUpdated += OnSubscriptionUpdated;
        _follower.MirrorApplied += OnMirrorApplied;
        _follower.SkipFirstSeen += OnSkipFirstSeen;
        _gate.Changed += () => OnPropertyChanged(nameof(BlockReason));

        // Runs last, after the events above are attached, to restore the saved follow target, the
        // enabled flag and the input texts.
        LoadFromSettings();
    }

    public event Action<string>? SkipToast;

    private async Task ToggleFavoriteAsync(CopyLeaderCardViewModel? card)
    {
        // The card is flipped before the request and reverted on failure. There is no session
        // check, because only this card object is touched.
        if (card == null) return;
        var target = !card.IsFavorite;
        card.IsFavorite = target;                      // 乐观更新：先把星标点亮
        if (_filter == CopyListFilter.Favorite) ApplyFilter(); // 从「收藏」筛选里点取消要把卡拿走
        var ok = await _api.SetFavoriteAsync(card.ShareCode, target);
        if (!ok)
        {
            card.IsFavorite = !target;                 // 失败回滚，避免列表显示和服务器不一致
            if (_filter == CopyListFilter.Favorite) ApplyFilter();
            Status = target ? "收藏失败，请检查网络" : "取消收藏失败，请检查网络";
        }
    }

    /// <summary>
    /// Subscribed cards open straight on the Follow stage and the others on Detail. Detail is
    /// assigned before LoadDetailAsync because that load only runs when Detail's ShareCode matches
    /// the code passed in.
    /// </summary>
    private async Task SelectLeaderAsync(CopyLeaderCardViewModel? card)
    {
        if (card is null) return;
        SelectedLeader = card;
        Status = "";
        Detail = new CopyLeaderDetailViewModel(card);
        DetailCameFrom = CopyStage.List;
        Stage = card.IsSubscribed ? CopyStage.Follow : CopyStage.Detail;
        await LoadDetailAsync(card.ShareCode);
    }

    private async Task OpenPublisherAsync(PublisherCardViewModel? card)
    {
        if (card is null) return;
        // Reopening the same publisher keeps its existing profile object, so data already loaded
        // stays visible while the reload runs.
        SelectedPublisher = SelectedPublisher?.Card.PublisherCustomerId == card.PublisherCustomerId
            ? SelectedPublisher
            : new PublisherProfileViewModel(card);
        Stage = CopyStage.Publisher;
        Status = "";
        await LoadPublisherAsync(SelectedPublisher);
    }

    /// <summary>
    /// With following off, the follow code is empty, so every row gets false for both
    /// IsFollowTarget and IsFollowingOther.
    /// </summary>
    private void UpdatePublisherFollowFlags(PublisherProfileViewModel profile)
    {
        var follow = FollowEnabled ? FollowShareCode : "";
        foreach (var signal in profile.Signals)
        {
            signal.IsFollowTarget = follow.Length > 0
                && string.Equals(signal.ShareCode, follow, StringComparison.OrdinalIgnoreCase);
            signal.IsFollowingOther = follow.Length > 0 && !signal.IsFollowTarget;
        }
    }

    /// <summary>
    /// Runs under a key per publisher id. The result is dropped if the read went stale, the user
    /// navigated, another profile was selected or the stage left Publisher.
    /// </summary>
    private Task LoadPublisherAsync(PublisherProfileViewModel profile)
        => _browsing.RunAsync($"publisher:{profile.Card.PublisherCustomerId}", async cancellationToken =>
        {
            var session = _settings.Auth.Token;
            var dataVersion = _dataVersion;
            var navigation = _navigationVersion;
            profile.BeginLoad();
            var dto = await _api.GetPublisherProfileAsync(profile.Card.PublisherCustomerId, cancellationToken);
            if (!IsCurrentRead(cancellationToken, session, dataVersion) ||
                navigation != _navigationVersion || profile != SelectedPublisher ||
                Stage != CopyStage.Publisher)
            {
                return;
            }
            // FailLoad keeps what the profile already showed rather than clearing it.
            if (dto is null)
            {
                profile.FailLoad("读取发布者主页失败，请点刷新重试；已读取的资料仍保留。");
                return;
            }
            profile.Apply(dto); UpdatePublisherFollowFlags(profile);
        });

    /// <summary>
    /// Takes one of three paths. It does nothing for a profile whose subscription cannot be used or
    /// for the user's own profile. It unsubscribes when already subscribed. Otherwise it subscribes
    /// after a confirmation. Session and navigation are captured first so that results arriving
    /// after a logout or a page change are not written.
    /// </summary>
    private async Task SubscribeSelectedPublisherAsync()
    {
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        var profile = SelectedPublisher;
        if (profile is null || !profile.CanUseSubscription)
        {
            return;
        }
        if (profile.Card.IsMine)
        {
            return;
        }
        if (profile.IsSubscribed)
        {
            // Unsubscribing is refused while following is on and the follow code belongs to one of
            // this publisher's signals; the user has to stop following first.
            if (PublisherUnsubscribeGuard.IsBlocked(FollowEnabled, FollowShareCode,
                    profile.Signals.Select(signal => signal.ShareCode)))
            { Status = "该发布者旗下仍有正在跟随的信号源，请先停止跟单，再停止订阅。"; NotifyPublisherUnsubscribeBlocked?.Invoke("该发布者旗下仍有正在跟随的信号源，请先停止跟单，再停止订阅。"); return; }
            if (ConfirmUnsubscribe is not null && !ConfirmUnsubscribe(
                    $"停止订阅「{profile.Card.Nickname}」后，在有效期内仍可继续跟随该发布者旗下信号源的信号。\n确定停止订阅吗？")) return;
            var ok = await _api.UnsubscribePublisherAsync(profile.Card.PublisherCustomerId);
            // After every await the token is compared again, so a logout during the request leaves
            // the screen untouched.
            if (session != _settings.Auth.Token) return;
            if (!ok) { Status = "停止订阅失败，请检查网络"; return; }
            profile.Card.IsSubscribed = false;
            // The subscription DTO is rebuilt with every field copied and only IsSubscribed set to
            // false, so the paid-until data is still there for a later re-subscribe.
            if (profile.Subscription is not null) profile.Subscription = new CopyPublisherSubscriptionDto { PublisherCustomerId = profile.Subscription.PublisherCustomerId, PriceModel = profile.Subscription.PriceModel, PriceAmount = profile.Subscription.PriceAmount, PeriodDays = profile.Subscription.PeriodDays, PaidUntilUtc = profile.Subscription.PaidUntilUtc, IsActive = profile.Subscription.IsActive, IsSubscribed = false };
            if (navigation == _navigationVersion)
                Status = "已停止订阅该发布者";
            return;
        }
        // Matches CanUseSubscription: only an active paid row aggregates many signals (idempotent
        // re-subscribe). Idle / expired / manually stopped must repay like a first subscription.
        var hasActiveSub = profile.HasActiveSubscription;
        // A renewal applies only when the subscription is active, IsSubscribed is false and
        // PaidUntilUtc has a value. For example, an active row paid until some UTC time gives that
        // time in local time and the date-only confirmation; any other state goes through the full
        // price confirmation.
        var resubscribeUntil = hasActiveSub &&
            profile.Subscription is { IsSubscribed: false, PaidUntilUtc: { } untilUtc }
                ? untilUtc.ToLocalTime()
                : (DateTime?)null;
        if (resubscribeUntil is { } renewalDate)
        {
            if (ConfirmSubscribe is not null &&
                !ConfirmSubscribe($"订阅成功，将在 {renewalDate:yyyy年MM月dd日} 扣费。\n确定继续订阅吗？"))
                return;
        }
        else if (!ConfirmPublisherSubscription(profile.Card))
        {
            return;
        }
        var (sub, error) = await _api.SubscribePublisherWithErrorAsync(profile.Card.PublisherCustomerId);
        if (session != _settings.Auth.Token) return;
        if (sub is null)
        {
            ReportPublisherSubscriptionError(error);
            return;
        }
        profile.Card.IsSubscribed = sub.IsSubscribed;
        profile.Subscription = sub;
        // Every signal under the publisher counts as subscribed from now on, so their cards and
        // buttons show the subscribed state without another subscription load.
        foreach (var signal in profile.Signals) _subscribedCodes.Add(signal.ShareCode);
        if (navigation == _navigationVersion)
            Status = resubscribeUntil is { } subscribeUntil
                ? $"订阅成功，将在 {subscribeUntil:yyyy年MM月dd日} 扣费"
                : "已订阅该发布者，可选择一个信号源跟随";
        // Both lists are reapplied because the subscribed set and the publisher card both changed.
        ApplyFilter();
        ApplyPublisherFilter();
        ReportRenewalSuccess(profile.Card.Nickname, sub);
    }

    /// <summary>
    /// Subscribes straight from a list card, with no renewal path, for cards that are neither the
    /// user's own nor already subscribed. The publisher profile is fetched afterwards only to learn
    /// its signal codes; if that fetch fails, the subscription still stands and only the codes stay
    /// unmarked.
    /// </summary>
    private async Task SubscribePublisherCardAsync(PublisherCardViewModel? card)
    {
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        if (card is null || card.IsMine || card.IsSubscribed)
        {
            return;
        }
        if (!ConfirmPublisherSubscription(card))
        {
            return;
        }
        var (sub, error) = await _api.SubscribePublisherWithErrorAsync(card.PublisherCustomerId);
        if (session != _settings.Auth.Token) return;
        if (sub is null)
        {
            ReportPublisherSubscriptionError(error);
            return;
        }
        card.IsSubscribed = sub.IsSubscribed;
        ReportRenewalSuccess(card.Nickname, sub);
        var profile = await _api.GetPublisherProfileAsync(card.PublisherCustomerId);
        if (session != _settings.Auth.Token) return;
        if (profile is not null)
        {
            foreach (var signal in profile.Signals)
            {
                if (!string.IsNullOrWhiteSpace(signal.ShareCode)) _subscribedCodes.Add(signal.ShareCode);
            }
        }
        ApplyPublisherFilter();
        if (navigation == _navigationVersion)
            Status = "已订阅该发布者，可进入主页选择信号源跟随";
    }

    /// <summary>
    /// The same message goes to the status line, the general error callback and the subscribe error
    /// callback; the server's text is preferred over the default.
    /// </summary>
    private void ReportPublisherSubscriptionError(string? error)
    {
        Status = error ?? "发布者订阅失败，未开启跟单";
        _onError?.Invoke(Status);
        NotifySubscribeError?.Invoke(Status);
    }

    /// <summary>
    /// CopySubscriptionReminder decides whether there is anything to announce; a null message sends
    /// nothing.
    /// </summary>
    private void ReportRenewalSuccess(string nickname, CopyPublisherSubscriptionDto? result)
    {
        var message = CopySubscriptionReminder.RenewalSuccessMessage(nickname, result);
        if (message is not null)
            NotifyRenewalSuccess?.Invoke(message);
    }

    /// <summary>
    /// Refuses first when no price is configured, then when the balance is too low, and only then
    /// asks for confirmation. With no ConfirmSubscribe delegate it returns false, so no
    /// subscription request follows.
    /// </summary>
    private bool ConfirmPublisherSubscription(PublisherCardViewModel card,
        bool startFollowing = false)
    {
        if (!card.HasConfiguredPrice)
        {
            var unavailable = card.SubscriptionUnavailableText ?? "发布者订阅价格不可用";
            Status = unavailable;
            NotifySubscribeError?.Invoke(unavailable);
            return false;
        }
        if (card.PriceBullPerMonth > 0 && _billing is not null)
        {
            var balance = _billing.Balance;
            // Worked example: a price of 1000 and a balance of 40 give a threshold of 50. Since 40
            // is below 50, the shortfall is 1000 - 40 × 20 = 200.
            var dailyFee = card.PriceBullPerMonth / 20m;
            if (balance < dailyFee)
            {
                var shortfall = card.PriceBullPerMonth - balance * 20m;
                var message = $"牛气值不足，还需 {shortfall:0.##} 牛气值。请先充值后再订阅。";
                if (NotifySubscribeError is not null) NotifySubscribeError(message);
                else Status = message;
                return false;
            }
        }
        if (ConfirmSubscribe is null) return false;
        var fee = card.PriceBullPerMonth > 0
            ? $"需要支付 {card.PriceBullPerMonth:0.##} 牛气值，有效期一个月且不支持退款。"
            : "当前无需支付费用。";
        return ConfirmSubscribe($"订阅发布者「{card.Nickname}」后，可跟单其名下所有信号。\n{fee}" +
            (startFollowing ? "\n确认后将使用已保存的跟单设置自动开始跟单。" : ""));
    }

    /// <summary>
    /// Favorites are stored per signal share code. A publisher's favorite is therefore set on the
    /// first signal of a freshly fetched profile. Unlike the leader toggle, the card only flips
    /// after the server accepts.
    /// </summary>
    private async Task TogglePublisherFavoriteAsync(PublisherCardViewModel? card)
    {
        if (card is null || card.IsMine) return;
        var session = _settings.Auth.Token;
        var profile = await _api.GetPublisherProfileAsync(card.PublisherCustomerId);
        if (session != _settings.Auth.Token) return;
        if (profile?.Signals.FirstOrDefault() is not { } sig)
        {
            Status = "该发布者暂无可收藏的信号源";
            return;
        }
        var target = !card.IsFavorite;
        var ok = await _api.SetFavoriteAsync(sig.ShareCode, target);
        if (!ok)
        {
            Status = target ? "收藏失败，请检查网络" : "取消收藏失败，请检查网络";
            return;
        }
        card.IsFavorite = target;
        ApplyPublisherFilter();
    }

    /// <summary>
    /// Only the user's own signals can be deleted. If ConfirmDeleteSignal is unset, the `!= true`
    /// test fails and nothing is sent.
    /// </summary>
    private async Task DeletePublisherSignalAsync(SignalSourceRowViewModel? signal)
    {
        if (signal is null || !signal.IsOwnPublisher)
        {
            return;
        }
        var profile = SelectedPublisher;
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        if (ConfirmDeleteSignal?.Invoke(
                $"确定删除信号源「{signal.Nickname}」（MT5 {signal.Mt5Account}）吗？\n" +
                "删除后停止发布并从列表移除，已有交易历史保留；跟随者的在手仓位不会自动平仓。") != true)
            return;
        var result = await _api.DeleteLeaderAsync(signal.ShareCode);
        if (session != _settings.Auth.Token) return;
        if (!result.Ok)
        {
            Status = result.Reason ?? "删除失败，请检查网络";
            return;
        }
        // Listeners get the MT5 account before the row leaves the profile; the row is removed from
        // whatever profile was selected when the method started.
        SignalDeleted?.Invoke(signal.Mt5Account);
        profile?.Signals.Remove(signal);
        if (navigation == _navigationVersion) Status = "信号源已删除，历史记录保留";
    }

    /// <summary>
    /// Clicking the current follow target stops following. Otherwise the method goes through these
    /// steps in order: gate check, MT5 preparation, input check, confirmation of a switch, a
    /// subscription if needed, the settings dialog, saving the inputs, a server-side reset of the
    /// follow start, and finally a local start.
    /// </summary>
    private async Task FollowPublisherSignalAsync(SignalSourceRowViewModel? signal)
    {
        if (signal is null || signal.IsOwnPublisher)
        {
            return;
        }
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        var profile = SelectedPublisher;
        if (profile is null || !profile.CanUseSubscription || !profile.Signals.Contains(signal)) return;
        if (signal.IsFollowTarget)
        {
            StopFollowingLocally();
            signal.IsFollowTarget = false;
            signal.IsFollowingOther = false;
            Status = "已停止跟随，在手仓位保持不动";
            return;
        }
        if (!_gate.CanEnableFollow)
        {
            var message = _gate.FollowBlockReason ?? "当前无法开启跟单";
            Status = message;
            NotifyFollowBlocked?.Invoke(message);
            return;
        }
        if (!await PrepareFollowMt5Async()) return;
        if (navigation != _navigationVersion || session != _settings.Auth.Token) return;
        // The inputs are validated before any paid subscription, so bad numbers never lead to a
        // charge.
        if (!TryParseFollowInputs(out var volume, out var mult, out var maxPos, out var minMargin))
            return;

        var verdict = FollowTargetSwitch.Evaluate(FollowShareCode, signal.ShareCode, FollowEnabled);
        if (verdict == FollowTargetSwitch.Verdict.NeedConfirm && ConfirmSwitchFollow is not null
            && !ConfirmSwitchFollow($"本机当前正跟随其它信号源。切换到「{signal.Nickname}」后将停止跟随原信号源，原有在手的跟随仓位保持不动，需要你自己决定是否平仓。\n切换后只跟随此刻之后新开的仓位。\n确定切换吗？")) return;
        var needsSubscription = false;
        // Only a missing active subscription triggers a purchase. Its confirmation already says
        // that following starts automatically, which is why the settings dialog is skipped on that
        // path.
        if (!profile.HasActiveSubscription)
        {
            if (!ConfirmPublisherSubscription(profile.Card, startFollowing: true)) return;
            var (sub, error) = await _api.SubscribePublisherWithErrorAsync(profile.Card.PublisherCustomerId);
            if (session != _settings.Auth.Token) return;
            if (sub is null)
            {
                ReportPublisherSubscriptionError(error);
                return;
            }
            needsSubscription = true;
            profile.Subscription = sub;
            profile.Card.IsSubscribed = true;
            ReportRenewalSuccess(profile.Card.Nickname, sub);
            foreach (var item in profile.Signals) _subscribedCodes.Add(item.ShareCode);
            NotifySubscribeButton();
        }
        if (navigation != _navigationVersion) return;
        // A card is built from the row so that the settings dialog and the follow buttons work on
        // this signal.
        SelectedLeader = GetPublisherSignalCard(signal);
        if (!needsSubscription && !OpenSettings())
        {
            Status = "已取消跟随设置";
            return;
        }
        // Parsed again because the settings dialog may have changed the input texts.
        if (!TryParseFollowInputs(out volume, out mult, out maxPos, out minMargin)) return;
        PersistSyncable(volume, mult, maxPos, minMargin);
        if (!_gate.CanEnableFollow) { Status = _gate.FollowBlockReason ?? "当前无法开启跟单"; return; }
        // The server resets where copying starts for this signal before local following is
        // switched on. If the reset fails, the previous target stays in place.
        var (reset, error2) = await _api.ResetFollowFromAsync(signal.ShareCode);
        if (session != _settings.Auth.Token) return;
        if (!reset) { Status = error2 ?? "切换跟随失败，原跟随目标保持不变"; return; }
        // The gate is checked again because it may have changed during the await.
        if (!_gate.CanEnableFollow) { Status = _gate.FollowBlockReason ?? "当前无法开启跟单"; return; }
        SetFollowTarget(signal.ShareCode); StartFollowingLocally();
        // Exactly one row ends up as the follow target, and every other row is marked as following
        // another.
        foreach (var item in profile.Signals)
        {
            item.IsFollowTarget = string.Equals(item.ShareCode, signal.ShareCode, StringComparison.OrdinalIgnoreCase);
            item.IsFollowingOther = !item.IsFollowTarget;
        }
        Status = verdict == FollowTargetSwitch.Verdict.NeedConfirm ? "已切换跟随：" + signal.Nickname : "已开始跟随：" + signal.Nickname;
        if (navigation == _navigationVersion) NavigateToRealtimeRequested?.Invoke();
    }

    /// <summary>
    /// Opening a signal's detail from a publisher page records Publisher as the origin, so going
    /// back returns to that page.
    /// </summary>
    private async Task OpenPublisherSignalAsync(SignalSourceRowViewModel? signal)
    {
        if (signal is null)
        {
            return;
        }
        var card = GetPublisherSignalCard(signal);
        SelectedLeader = card;
        Detail = new CopyLeaderDetailViewModel(card);
        DetailCameFrom = CopyStage.Publisher;
        Status = "";
        Stage = CopyStage.Detail;
        await LoadDetailAsync(card.ShareCode);
    }

    /// <summary>
    /// Opens the Follow stage directly so the holdings show at once; the user's own signals are
    /// ignored.
    /// </summary>
    private Task OpenPublisherSignalHoldingsAsync(SignalSourceRowViewModel? signal)
    {
        if (signal is null || signal.IsOwnPublisher) return Task.CompletedTask;
        var card = GetPublisherSignalCard(signal);
        SelectedLeader = card;
        Detail = new CopyLeaderDetailViewModel(card);
        DetailCameFrom = CopyStage.Publisher;
        Status = "";
        Stage = CopyStage.Follow;
        return LoadDetailAsync(card.ShareCode);
    }

    /// <summary>
    /// Builds a card from the publisher row. Symbols and favorite state come from a cached leader
    /// card with the same code, and style, price and ownership from the selected publisher. The
    /// subscribed flag comes from _subscribedCodes.
    /// </summary>
    private CopyLeaderCardViewModel GetPublisherSignalCard(
        SignalSourceRowViewModel signal) =>
        new(new CopyLeaderCardDto
        {
            ShareCode = signal.ShareCode,
            Symbols = _allLeaders.FirstOrDefault(c => string.Equals(c.ShareCode, signal.ShareCode,
                    StringComparison.OrdinalIgnoreCase))?.Symbols ?? "",
            Nickname = signal.Nickname,
            StyleDescription = SelectedPublisher?.Card.StyleDescription ?? "",
            Online = signal.Online,
            ClosedTrades = signal.ClosedTrades,
            WinRate = signal.WinRate,
            TotalProfit = signal.TotalProfit,
            HasEnoughSample = signal.HasEnoughSample,
            HasStatistics = signal.HasStatistics,
            StatisticsCutoffUtc = signal.StatisticsCutoffUtc,
            PriceBullPerMonth = SelectedPublisher?.Card.PriceBullPerMonth ?? 0,
            IsMine = SelectedPublisher?.Card.IsMine ?? false,
            IsFavorite = _allLeaders.FirstOrDefault(c => string.Equals(c.ShareCode, signal.ShareCode,
                StringComparison.OrdinalIgnoreCase))?.IsFavorite ?? false,
            Mt5Account = signal.Mt5Account,
        })
        {
            // Comes from the local set rather than the row, so subscriptions made in this session
            // already count.
            IsSubscribed = _subscribedCodes.Contains(signal.ShareCode),
        };

    /// <summary>
    /// Gives up unless Detail is still showing this code. It hands the detail an order fetcher and
    /// a liveness check, so paging stops once the detail, session, data version, navigation or
    /// visibility changes.
    /// </summary>
    private Task LoadDetailAsync(string shareCode) => _browsing.RunAsync($"detail:{shareCode}", async cancellationToken =>
    {
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        var dataVersion = _dataVersion;
        var request = ++_detailRequest;
        var vm = Detail;
        if (vm is null || vm.ShareCode != shareCode) return;
        vm.ConfigureOrderLoading(
            (from, to, cursor, token) => _api.GetLeaderOrdersAsync(shareCode, from, to, cursor, token),
            () => Detail == vm && session == _settings.Auth.Token &&
                dataVersion == _dataVersion && navigation == _navigationVersion &&
                _isBrowsingVisible);
        // The order version and bounds are captured before BeginLoad and passed back to Apply, so
        // the detail can tell whether its order window moved during the request.
        var orderVersion = vm.OrderVersion;
        var orderBounds = vm.OrderBounds;
        vm.BeginLoad();
        // For the user's own signal, a publish runs first so the detail shows current holdings. A
        // publish failure is reported, and the load continues.
        if (SelectedLeader is { IsMine: true } own &&
            string.Equals(own.ShareCode, shareCode, StringComparison.OrdinalIgnoreCase) &&
            _forcePublish is not null)
        {
            try { await _forcePublish(); }
            catch (Exception ex) { _onError?.Invoke("刷新发布持仓失败: " + ex.Message); }
        }
        if (!IsCurrentRead(cancellationToken, session, dataVersion)) return;
        var dto = await _api.GetLeaderDetailAsync(shareCode, cancellationToken, orderBounds.Item1, orderBounds.Item2);
        // A response is applied only if nothing moved and it answers the newest detail request.
        if (!IsCurrentRead(cancellationToken, session, dataVersion) ||
            Detail != vm || request != _detailRequest || navigation != _navigationVersion)
            return;
        if (dto is null)
        {
            vm.FailLoad("刷新战绩失败，保留上次已读取的数据。请稍后重试。");
            return;
        }
        vm.Apply(dto, orderVersion);
        // 订阅回来的卡片关掉了带单者身份，这里有更准的一份，顺手换掉。
        SelectedLeader = new CopyLeaderCardViewModel(dto.Card)
        {
            IsSubscribed = _subscribedCodes.Contains(dto.Card.ShareCode),
        };
        OnPropertyChanged(nameof(LeaderEquityText));
    });

    /// <summary>
    /// Only refreshes spreads while a visible detail page is open. It does not take a new request
    /// number, so a full detail load started meanwhile makes this result stale.
    /// </summary>
    public Task RefreshSymbolSpreadsAsync() => _browsing.RunAsync("detail-spreads", async cancellationToken =>
    {
        var vm = Detail;
        if (vm is null || !_isBrowsingVisible || Stage != CopyStage.Detail) return;
        var navigation = _navigationVersion; var session = _settings.Auth.Token;
        var dataVersion = _dataVersion; var request = _detailRequest;
        var dto = await _api.GetLeaderDetailAsync(vm.ShareCode, cancellationToken);
        if (dto is not null && IsCurrentRead(cancellationToken, session, dataVersion) &&
            Detail == vm && navigation == _navigationVersion && request == _detailRequest)
            vm.ApplySymbolSpreads(dto);
    });

    // ---- 跟单参数 ----

    private string _volumeText = "0.01";
    /// <summary>
    /// The input texts stay raw strings until TryParseFollowInputs parses them; only
    /// PersistSyncable writes the parsed values to settings.
    /// </summary>
    private string _maxPositionsText = "3";
    private string _minFreeMarginText = "0";
    private string _multiplierText = "1";

    /// <summary>
    /// Plain setters with no validation: bad text is only caught when a follow or subscribe action
    /// parses it.
    /// </summary>
    public string VolumeText { get => _volumeText; set => Set(ref _volumeText, value); }
    public string MaxPositionsText { get => _maxPositionsText; set => Set(ref _maxPositionsText, value); }
    public string MinFreeMarginText { get => _minFreeMarginText; set => Set(ref _minFreeMarginText, value); }

    /// 超限动作两个按钮是同一个设置的两面，绑在同一个 0/1 上。
    /// 改哪个都通知另一个，否则界面会出现两个按钮同时是选中态的怪事。
    public bool DeviationActionIsSkip
    {
        get => _settings.CopyTrading.DeviationAction == DeviationActionSkip;
        set
        {
            if (!value) return;          // 只响应「选中」，单选按钮会先发 false 再发 true
            if (DeviationActionIsSkip) return;
            // This setter does not call _accounts.Save. The change waits in _settings until a
            // later save, such as the one in PersistSyncable.
            _settings.CopyTrading.DeviationAction = DeviationActionSkip;
            OnPropertyChanged(nameof(DeviationActionIsSkip));
            OnPropertyChanged(nameof(DeviationActionIsConfirm));
        }
    }

    public bool DeviationActionIsConfirm
    {
        get => _settings.CopyTrading.DeviationAction == DeviationActionConfirm;
        set
        {
            if (!value) return;
            if (DeviationActionIsConfirm) return;
            _settings.CopyTrading.DeviationAction = DeviationActionConfirm;
            OnPropertyChanged(nameof(DeviationActionIsConfirm));
            OnPropertyChanged(nameof(DeviationActionIsSkip));
        }
    }

    /// <summary>单笔最大手数，0 为不限。超出即截断。</summary>
    public double MaxVolumePerTrade
    {
        // Reads and writes settings directly, with no field of its own.
        get => _settings.CopyTrading.MaxVolumePerTrade;
        set
        {
            // The comparison uses the raw value and clamping happens afterwards. For example,
            // setting -2 while 0 is stored compares unequal, stores 0 and still raises the change.
            if (Math.Abs(_settings.CopyTrading.MaxVolumePerTrade - value) < 1e-9) return;
            _settings.CopyTrading.MaxVolumePerTrade = value < 0 ? 0 : value;
            OnPropertyChanged(nameof(MaxVolumePerTrade));
        }
    }

    public double MinEquity
    {
        get => _settings.CopyTrading.MinEquity;
        set
        {
            // Same rule as MaxVolumePerTrade: changes below 1e-9 are ignored and negative input is
            // stored as 0.
            if (Math.Abs(_settings.CopyTrading.MinEquity - value) < 1e-9) return;
            _settings.CopyTrading.MinEquity = value < 0 ? 0 : value;
            OnPropertyChanged(nameof(MinEquity));
        }
    }

    /// 这个下限和同一行里的「最低可用保证金」比，名字几乎一样，差别只有一个字，
    /// 很容易看漏。直白写出口径的不同，说明在行旁边就行。
    public string MinEquityNote => "净值是账户总体健康度（含浮动盈亏）；"
                                 + "可用保证金会随持仓占用而变。两者各判一次。";

    /// 偏离点数不再是这块的字段——它按品种配，在品种映射里。
    /// 这里只剩超限动作，在品种细节的「校正」开关里选。
    public string DeviationNote => "偏离点数在品种映射里按品种设置。这里只决定超限时是弹窗询问还是直接跳过。";
    /// <summary>
    /// These note texts are constants; nothing in this class changes them.
    /// </summary>
    public string MaxVolumeNote => "单笔跟单手数上限。超出时截断到上限照常跟，不是整笔跳过。0 表示不限。";

    public bool IsMultiplier
    {
        get => _settings.CopyTrading.VolumeMode == VolumeModeMultiplier;
        set
        {
            if (IsMultiplier == value) return;
            // Writes the int mode directly. The hint text and the other radio button are raised
            // together so both buttons never look selected.
            _settings.CopyTrading.VolumeMode = value ? VolumeModeMultiplier : VolumeModeFixed;
            OnPropertyChanged(nameof(IsMultiplier));
            OnPropertyChanged(nameof(IsFixedVolume));
            OnPropertyChanged(nameof(VolumeHintText));
        }
    }

    public bool IsFixedVolume
    {
        get => !IsMultiplier;
        // Only a true value acts; false is ignored because the multiplier button sets the mode
        // itself.
        set { if (value) IsMultiplier = false; }
    }

    public string MultiplierText { get => _multiplierText; set => Set(ref _multiplierText, value); }

    /// <summary>
    /// An equity of zero or below, or no detail at all, shows the not-public text.
    /// </summary>
    public string LeaderEquityText => Detail is { Equity: > 0 } d
        ? $"带单者净值 {d.Equity:N2}"
        : "带单者未公开净值";

    public string VolumeHintText => IsMultiplier
        ? "按「带单手数 × 倍率」折算，向下取整到品种步长；不足最小手数时按最小手数下单（实际仓位被放大）。"
        : "每笔跟单固定使用上面的手数，与信号源手数无关。";

    private bool _followEnabled;
    public bool FollowEnabled
    {
        get => _followEnabled;
        private set
        {
            // Only a real change refreshes the follow button and the card marks.
            if (!Set(ref _followEnabled, value)) return;
            NotifyFollowButton();
            // 跟单开关会进入卡片样式，状态变了就要重算，否则界面停在旧值上。
            if (_allLeaders.Count > 0) ApplyFilter();
        }
    }

    private bool _hasSubscription;

    /// <summary>
    /// Always holds the trimmed, upper-case form written by SetFollowTarget.
    /// </summary>
    private string _followShareCode = "";
    public string FollowShareCode
    {
        get => _followShareCode;
        private set
        {
            if (!Set(ref _followShareCode, value)) return;
            NotifyFollowButton();
            // 标记「正在跟随」只认当前这个编码，换了跟单对象就得跟着改。
            if (_allLeaders.Count > 0) ApplyFilter();
        }
    }

    /// 按钮文案绑它而不绑 HasSelection：文案是「开始」还是「停止」、该踢哪条通知，
    /// 答案取决于正在看的是不是就是本机标着的那个对象，不能只看「选中了没有」。
    public bool IsFollowingSelected =>
        FollowEnabled && SelectedLeader is { } l
        && string.Equals(l.ShareCode, FollowShareCode, StringComparison.OrdinalIgnoreCase);

    /// 正跟着这个带单者时，仓位多半出自他名下的另一条信号源而不是当前这条。
    /// 查匹配按的就是信号源编码，跟着哪条改哪条算出来的数会是 0。
    public CopyFollowStats.Result GetFollowingStats(IReadOnlyList<PositionInfo> positions)
    {
        if (!FollowEnabled || FollowShareCode.Length == 0 || _mirrorRepo == null) return default;
        // A scope id of 0 is treated as no scope, and empty stats are returned.
        var scope = CopyFollower.StableScopeId(FollowShareCode);
        if (scope == 0) return default;
        // The mirror rows are looked up under the current account key, so stats never mix
        // accounts.
        var rows = _mirrorRepo.List(_accounts.AccountKeyForDb, scope);
        return CopyFollowStats.From(positions, rows);
    }

    public string FollowButtonText => IsFollowingSelected ? "停止跟单" : "开始跟单";
    /// <summary>
    /// Hidden with no selection and for the user's own signal.
    /// </summary>
    public bool IsFollowButtonVisible => SelectedLeader is { IsMine: false };

    /// 有的尽早亮：下单流程会打开本页，要在「已经订阅」还有效时收这个消息。
    public bool HasSubscription
    {
        get => _hasSubscription;
        private set
        {
            // BackText depends on HasSubscription through CopyDetailBack, so it is raised here as
            // well.
            if (!Set(ref _hasSubscription, value)) return;
            NotifySubscribeButton();
            OnPropertyChanged(nameof(BackText));
        }
    }

    /// <summary>
    /// Raises every property that depends on selection or subscription, then chains into
    /// NotifyFollowButton, because the follow texts depend on the same selection.
    /// </summary>
    private void NotifySubscribeButton()
    {
        OnPropertyChanged(nameof(SubscribeButtonText));
        OnPropertyChanged(nameof(SubscribeButtonHint));
        OnPropertyChanged(nameof(IsSubscribeVisible));
        OnPropertyChanged(nameof(IsUnsubscribeVisible));
        OnPropertyChanged(nameof(IsOwnLeader));
        OnPropertyChanged(nameof(IsSubscribedToSelected));
        NotifyFollowButton();   // 自己的信号源只该出现「停止发布」，启停点的状态跟着会变
    }

    /// <summary>
    /// FollowInfoChanged also tells outside listeners that the follow summary may have changed.
    /// </summary>
    private void NotifyFollowButton()
    {
        OnPropertyChanged(nameof(FollowButtonText));
        OnPropertyChanged(nameof(IsFollowingSelected));
        OnPropertyChanged(nameof(IsFollowButtonVisible));
        OnPropertyChanged(nameof(FollowingNickname));
        FollowInfoChanged?.Invoke();
    }

    /// 只看「是不是在订阅名单里」，不看启停位。名单本身就是服务端返回的，
    /// 取消与续费只更新这条状态；把启停位混进来会得到「已取消仍显示停止订阅」。
    public bool IsSubscribedToSelected => SelectedLeader is { } l && _subscribedCodes.Contains(l.ShareCode);

    /// 文案、提示和两个按钮的显隐藏一起定，免得三处各自判断出现不一致。
    private SubscribeButtonState.Result SubscribeState =>
        SubscribeButtonState.Evaluate(SelectedLeader?.IsMine == true, IsSubscribedToSelected);

    public string SubscribeButtonText => SubscribeState.Text;
    public string SubscribeButtonHint => SubscribeState.Hint;

    /// 首次订阅仍放在信号源列表上原位；订阅后的操作只留在已选信号源详情。
    public bool IsSubscribeVisible => SubscribeState.IsVisible;
    /// <summary>
    /// Hidden for the user's own signal even if its code is in the subscribed set.
    /// </summary>
    public bool IsUnsubscribeVisible => !IsOwnLeader && IsSubscribedToSelected;

    /// <summary>
    /// Written by OnSubscriptionUpdated as "name — state", or as one of the fixed texts when there
    /// is no subscription.
    /// </summary>
    private string _leaderStatus = "未订阅";

    public bool IsOwnLeader => SelectedLeader?.IsMine == true;
    public string LeaderStatus { get => _leaderStatus; private set => Set(ref _leaderStatus, value); }
    public string FollowingNickname
    {
        get
        {
            // The fixed placeholder statuses map to a generic label.
            if (string.IsNullOrWhiteSpace(LeaderStatus) || LeaderStatus is "未订阅"
                or "未选择跟单对象" or "跟单对象不可用") return "跟单信号源";
            // Keeps the part before the first separator. For example "Nick — 在线" gives "Nick"; a
            // status without the separator is returned whole.
            return LeaderStatus.Split(" — ", 2, StringSplitOptions.None)[0];
        }
    }
    public event Action? FollowInfoChanged;

    private string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>
    /// Null while following; otherwise whatever reason the gate currently gives.
    /// </summary>
    public string? BlockReason => FollowEnabled ? null : _gate.FollowBlockReason;

    /// <summary>
    /// A constant text for the view.
    /// </summary>
    public string Hint => "跟单只镜像订阅生效之后信号源新开的仓位，订阅前的持仓不会补跟。\n"
                        + "跟单仓位不受本地风控（保本/移动止损）管理，止损由信号源决定。\n"
                        + "跟单期间仍可开启 AI 自动下单与鹰眼策略，但三者会共用同一个账户的保证金、"
                        + "且各自只认自己的仓位，请自行控制总仓位。\n"
                        + "发布信号与跟单互斥：正在发布时无法开启跟单，跟单时也无法开启发布。\n"
                        + "仅支持与本地图表相同的品种。";

    // ---- 加载 ----

    public void LoadFromSettings()
    {
        var o = _settings.CopyTrading;
        // Invariant culture keeps the decimal point, for example 0.5 becomes "0.5", so
        // TryParseFollowInputs, which also parses invariant, can read the text back.
        VolumeText = o.Volume.ToString(CultureInfo.InvariantCulture);
        MultiplierText = o.VolumeMultiplier.ToString(CultureInfo.InvariantCulture);
        MaxPositionsText = o.MaxOpenPositions.ToString(CultureInfo.InvariantCulture);
        MinFreeMarginText = o.MinFreeMargin.ToString(CultureInfo.InvariantCulture);
        // The target is set before FollowEnabled, so the ApplyFilter run by the FollowEnabled
        // setter already marks the right card.
        SetFollowTarget(_local.FollowShareCode);
        // The follower, the gate and this view model all get the saved enabled flag so they start
        // out in agreement.
        _follower.Enabled = _local.FollowEnabled;
        _gate.FollowActive = _local.FollowEnabled;
        FollowEnabled = _local.FollowEnabled;
        OnPropertyChanged(nameof(DeviationActionIsSkip));
        OnPropertyChanged(nameof(DeviationActionIsConfirm));
        OnPropertyChanged(nameof(MaxVolumePerTrade));
        OnPropertyChanged(nameof(MinEquity));
        OnPropertyChanged(nameof(IsMultiplier));
        OnPropertyChanged(nameof(IsFixedVolume));
        OnPropertyChanged(nameof(VolumeHintText));
    }

    /// <summary>
    /// Only the field for the active volume mode is parsed; the other output keeps the saved
    /// setting. Any failure writes its message to Status and returns false.
    /// </summary>
    private bool TryParseFollowInputs(out double volume, out double multiplier,
        out int maxPos, out double minMargin)
    {
        volume = _settings.CopyTrading.Volume;
        multiplier = _settings.CopyTrading.VolumeMultiplier;
        maxPos = 0; minMargin = 0;
        if (IsFixedVolume)
        {
            if (!double.TryParse(VolumeText, NumberStyles.Float, CultureInfo.InvariantCulture, out volume)
                || volume <= 0) { Status = "跟单手数必须是大于 0 的数字"; return false; }
        }
        else
        {
            if (!double.TryParse(MultiplierText, NumberStyles.Float, CultureInfo.InvariantCulture, out multiplier)
                || multiplier <= 0) { Status = "倍率必须是大于 0 的数字"; return false; }
            // The multiplier is normalized by VolumeScaler and the text is rewritten, so the user
            // sees the value that will actually be saved.
            multiplier = VolumeScaler.NormalizeMultiplier(multiplier);
            MultiplierText = multiplier.ToString(CultureInfo.InvariantCulture);
        }
        // A max-position count of 0 passes this check; only negative numbers and non-numbers are
        // rejected.
        if (!int.TryParse(MaxPositionsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxPos)
            || maxPos < 0) { Status = "最大同时跟单仓位数不能为负"; return false; }
        if (!double.TryParse(MinFreeMarginText, NumberStyles.Float, CultureInfo.InvariantCulture, out minMargin)
            || minMargin < 0) { Status = "最低可用保证金不能为负"; return false; }
        return true;
    }

    /// <summary>
    /// Writes the four parsed values into settings and saves them. A failed save is reported, and
    /// the values stay in memory.
    /// </summary>
    private void PersistSyncable(double volume, double multiplier, int maxPos, double minMargin)
    {
        var o = _settings.CopyTrading;
        o.Volume = volume; o.VolumeMultiplier = multiplier;
        o.MaxOpenPositions = maxPos; o.MinFreeMargin = minMargin;
        try { _accounts.Save(_settings); }
        catch (Exception e) { _onError?.Invoke("保存跟单配置失败: " + e.Message); }
    }

    public bool CommitFollowInputs(out string? error)
    {
        if (!TryParseFollowInputs(out var volume, out var multiplier, out var maxPos, out var minMargin))
        {
            // A parse failure normally leaves its message in Status; the fallback covers an empty
            // Status.
            error = string.IsNullOrEmpty(Status) ? "跟单参数填写有误" : Status;
            return false;
        }
        PersistSyncable(volume, multiplier, maxPos, minMargin);
        error = null;
        return true;
    }

    /// <summary>
    /// Checks the session first so that a changed login clears old lists before anything reloads. A
    /// running direct entry is returned as is, because a reload by stage would race it.
    /// </summary>
    public Task ReloadAsync()
    {
        EnsureReadSession();
        var direct = _directEntryTask;
        if (direct is { IsCompleted: false }) return direct;
        // Detail and Follow reload the selected leader's detail, Publisher reloads its profile,
        // and everything else, including a stage whose selection is missing, reloads the list
        // page.
        return Stage switch
        {
            CopyStage.Detail or CopyStage.Follow when SelectedLeader is { } leader
                => LoadDetailAsync(leader.ShareCode),
            CopyStage.Publisher when SelectedPublisher is { } publisher
                => LoadPublisherAsync(publisher),
            _ => LoadSquareAsync()
        };
    }

    private Task LoadSquareAsync() => _browsing.RunAsync("square", _ => LoadSquareCoreAsync());

    /// <summary>
    /// The publisher list, the subscriptions and the follow status are fetched in parallel under
    /// their own keys; the returned task completes when all three have finished.
    /// </summary>
    private Task LoadSquareCoreAsync()
    {
        var publishers = _browsing.RunAsync("publishers", async cancellationToken =>
        {
            var session = _settings.Auth.Token;
            var dataVersion = _dataVersion;
            // The follow code goes with the card request only while following is on.
            var follow = FollowEnabled ? FollowShareCode : null;
            IsLoadingLeaders = true;
            try
            {
                var cards = await _api.GetPublisherCardsAsync(null, null, null, 500, follow, cancellationToken);
                if (!IsCurrentRead(cancellationToken, session, dataVersion)) return;
                // A failed request keeps the previous publishers and reports the refresh failure
                // in Status, instead of emptying the list.
                _loadFailed = cards is null;
                if (cards is not null)
                {
                    _allPublishers.Clear();
                    foreach (var dto in cards) _allPublishers.Add(new PublisherCardViewModel(dto));
                }
                ApplyPublisherFilter();
                if (cards is null) Status = "刷新列表失败，保留上次结果";
            }
            finally
            {
                // The loading flag is cleared only by a read that is still current; a stale one
                // leaves it to the newer load or to SuspendBrowsing.
                if (IsCurrentRead(cancellationToken, session, dataVersion)) IsLoadingLeaders = false;
            }
        });
        var subscriptions = LoadSubscriptionsAsync();
        var follow = LoadFollowStatusAsync();
        return Task.WhenAll(publishers, subscriptions, follow);
    }

    /// <summary>
    /// A successful response replaces the whole subscribed set. A null response or a stale read
    /// leaves the old set in place.
    /// </summary>
    private Task LoadSubscriptionsAsync() => _browsing.RunAsync("subscriptions", async cancellationToken =>
    {
        var session = _settings.Auth.Token;
        var dataVersion = _dataVersion;
        var subs = await _api.GetSubscriptionsAsync(cancellationToken);
        if (!IsCurrentRead(cancellationToken, session, dataVersion) || subs is null) return;
        _subscribedCodes.Clear();
        foreach (var s in subs)
            if (!string.IsNullOrWhiteSpace(s.LeaderShareCode)) _subscribedCodes.Add(s.LeaderShareCode);
        // The cached cards and the selected card are updated in place so their subscribed flags
        // match the new set before both lists are reapplied.
        foreach (var card in _allLeaders) card.IsSubscribed = _subscribedCodes.Contains(card.ShareCode);
        if (SelectedLeader is { } current) current.IsSubscribed = _subscribedCodes.Contains(current.ShareCode);
        NotifySubscribeButton();
        ApplyFilter();
        ApplyPublisherFilter();
    });

    /// 只读取当前跟单目标对应的这一条状态，不能混入「我的订阅」列表。
    private Task LoadFollowStatusAsync()
    {
        var code = FollowShareCode;
        // With no follow target, the status is cleared synchronously and no request is made.
        if (code.Length == 0)
        {
            OnSubscriptionUpdated(null);
            return Task.CompletedTask;
        }
        return _browsing.RunAsync($"mirror:{code}", async cancellationToken =>
        {
            var session = _settings.Auth.Token;
            var dataVersion = _dataVersion;
            var status = await _api.GetMirrorAsync(code, cancellationToken);
            // The result is also dropped if the follow target changed while the request was
            // running.
            if (IsCurrentRead(cancellationToken, session, dataVersion) && FollowShareCode == code && status is not null)
                OnSubscriptionUpdated(status.Subscription);
        });
    }

    /// <summary>
    /// Within this class it is called only from the two direct-entry paths, when the card they want
    /// is not cached yet.
    /// </summary>
    private Task LoadLeaderCardsAsync() => _browsing.RunAsync("leaders", async cancellationToken =>
    {
        var session = _settings.Auth.Token;
        var dataVersion = _dataVersion;
        var cards = await _api.GetLeaderCardsAsync(cancellationToken);
        if (!IsCurrentRead(cancellationToken, session, dataVersion) || cards is null) return;
        _allLeaders.Clear();
        foreach (var d in cards)
            _allLeaders.Add(new CopyLeaderCardViewModel(d) { IsSubscribed = _subscribedCodes.Contains(d.ShareCode) });
        ApplyFilter();
        ApplyPublisherFilter();
    });

    /// <summary>
    /// A read counts as current only when it was not cancelled, the login token is the same and no
    /// invalidation happened since it started.
    /// </summary>
    private bool IsCurrentRead(CancellationToken cancellationToken, string? session, long dataVersion)
        => !cancellationToken.IsCancellationRequested &&
           session == _settings.Auth.Token && dataVersion == _dataVersion;

    private void EnsureReadSession()
    {
        // With an unchanged token nothing happens. On the first call _readSession is null, so
        // lists are cleared but the selection and stage are left alone.
        if (_readSession == _settings.Auth.Token) return;
        var changed = _readSession is not null;
        InvalidateBrowsing();
        _readSession = _settings.Auth.Token;
        _allLeaders.Clear();
        _allPublishers.Clear();
        _subscribedCodes.Clear();
        Leaders.Clear();
        Publishers.Clear();
        // Only a real account switch resets the selection and stage, so nothing of the previous
        // account stays on screen.
        if (changed)
        {
            SelectedPublisher = null;
            SelectedLeader = null;
            Detail = null;
            Stage = CopyStage.List;
        }
    }

    public Task EnterBrowsingAsync()
    {
        _isBrowsingVisible = true;
        return ReloadAsync();
    }

    public void LeaveBrowsing()
    {
        _isBrowsingVisible = false;
        SuspendBrowsing();
    }

    /// <summary>
    /// Stops detail paging, bumps the navigation version, forgets the direct entry and cancels
    /// every browsing read. Unlike InvalidateBrowsing it leaves _dataVersion alone, so it
    /// interrupts loads without declaring the data stale.
    /// </summary>
    public void SuspendBrowsing()
    {
        Detail?.CancelOrderLoading();
        _navigationVersion++;
        _directEntryTask = null;
        _browsing.CancelAll();
        // A cancelled load skips clearing its own loading flag, so it is cleared here.
        IsLoadingLeaders = false;
    }

    private void InvalidateBrowsing()
    {
        // Bumping the data version makes every read already started fail IsCurrentRead, even one
        // that was not cancelled.
        _dataVersion++;
        SuspendBrowsing();
    }

    public void InvalidateProfileData() => InvalidateBrowsing();

    /// <summary>
    /// Every navigation marks the page visible, checks the session and cancels old loads before the
    /// new page starts its own.
    /// </summary>
    private async Task NavigateAsync(Func<Task> navigate)
    {
        _isBrowsingVisible = true;
        EnsureReadSession();
        SuspendBrowsing();
        await navigate();
    }

    /// <summary>
    /// Runs the synchronous state change first, then reloads for whatever stage it left.
    /// </summary>
    private Task NavigateAndReloadAsync(Action navigate) => NavigateAsync(async () =>
    {
        navigate();
        await ReloadAsync();
    });

    /// <summary>
    /// Stops a double click from opening the editor twice while the activation check is still
    /// awaiting.
    /// </summary>
    private bool _editorNavigationBusy;

    private async Task OpenProfileEditorAsync()
    {
        if (_editorNavigationBusy) return;
        _editorNavigationBusy = true;
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        try
        {
            // The editor opens only if activation is confirmed and the user neither navigated nor
            // logged out during the check.
            if (!await CanPerformActivatedActionAsync()) return;
            if (navigation != _navigationVersion || session != _settings.Auth.Token) return;
            SuspendBrowsing();
            EditPublisherProfileRequested?.Invoke();
        }
        finally { _editorNavigationBusy = false; }
    }

    // ---------- 订阅 / 跟单操作（仅本机生效） ----------

    private void OnSubscriptionUpdated(CopySubscriptionDto? sub)
    {
        // HasSubscription follows the last subscription passed in, whether it came from the
        // follower, a follow-status load or a fresh subscribe.
        HasSubscription = sub is not null;

        // 登记订阅名单。顺序要先于下面的「还在不在发布」那段，
        // 否则刚订一个已经停发的带单者时，按钮会回到「未订阅」。
        var code = sub?.LeaderShareCode ?? "";
        // HashSet.Add returns false for a code already present, so the card updates and
        // notifications only run for a newly seen subscription.
        if (code.Length > 0 && _subscribedCodes.Add(code))
        {
            foreach (var card in _allLeaders)
                if (string.Equals(card.ShareCode, code, StringComparison.OrdinalIgnoreCase))
                    card.IsSubscribed = true;
            if (_filter == CopyListFilter.Subscribed) ApplyFilter();
            NotifySubscribeButton();
        }

        if (sub is null)
        {
            // Without a subscription, the status tells apart an unavailable target from having no
            // target at all.
            LeaderStatus = FollowShareCode.Length > 0 ? "跟单对象不可用" : "未选择跟单对象";
            OnPropertyChanged(nameof(FollowingNickname));
            FollowInfoChanged?.Invoke();
            return;
        }

        var who = string.IsNullOrWhiteSpace(sub.LeaderNickname)
            ? "信号源"
            : sub.LeaderNickname;
        // A leader that has stopped publishing outranks the online and offline states.
        var state = !sub.LeaderEnabled
            ? "已停止发布"
            : sub.LeaderOnline ? "在线" : "离线（在手仓位保持不动）";
        LeaderStatus = $"{who} — {state}";
        OnPropertyChanged(nameof(FollowingNickname));
        FollowInfoChanged?.Invoke();

        // While the leader is publishing, the stop notice is re-armed so that a later stop warns
        // again.
        if (sub.LeaderEnabled)
        {
            _leaderStopNotifiedCode = null;   // 发布恢复，下次再停才弹
            return;
        }

        // 刷新页面时别每次都弹，同一个带单者只提醒一次。
        if (FollowEnabled && !string.Equals(_leaderStopNotifiedCode, sub.LeaderShareCode,
                StringComparison.OrdinalIgnoreCase))
        {
            _leaderStopNotifiedCode = sub.LeaderShareCode;
            NotifyLeaderStopped?.Invoke("信号源「" + who + "」已停止发布。\n"
                + "当前不会新增跟单仓位，已有跟单仓位保持不动。\n"
                + "信号源恢复发布并上线后，跟单将自动继续。");
        }
    }
    /// <summary>
    /// The view handles both requests. A settings request with no handler counts as not opened.
    /// </summary>
    public event Func<SymbolMapViewModel, bool>? OpenSettingsRequested;
    public event Action<string, string>? OpenHistoryRequested;

    /// <summary>
    /// Delegate fields the view assigns. Each one that is left null makes its notice or
    /// confirmation step quiet, or makes the action stop, as each call site decides.
    /// </summary>
    public Action<string>? NotifyRenewalSuccess;
    /// <summary>
    /// The leader code last warned about a publishing stop; it is cleared when publishing resumes.
    /// </summary>
    private string? _leaderStopNotifiedCode;
    public Action<string>? NotifyLeaderStopped;
    public Action<string>? NotifyPublisherUnsubscribeBlocked;
    public Action? NavigateToRealtimeRequested;
    public Action? EditPublisherProfileRequested;
    public Func<string, bool>? ConfirmDeleteSignal;
    public Action<long>? SignalDeleted;

    /// 选跟随要先选师傅：信号源大多带自己的品种映射（带单者叫 "WTI"，你这边只有 "XTIUSD"），
    /// 没有映射等于全部跳过，而「已开启」看不出任何异样。返回 false 表示没做任何改动——
    /// MT5 在打字时断开、或对话框被关掉，都走这条，跟单照常从已存的值开。
    private bool OpenSettings()
    {
        // Without a factory there is no dialog, and false means nothing changed.
        if (_symbolMapFactory is null) { Status = "跟单设置暂不可用"; return false; }
        var vm = _symbolMapFactory();
        // 两个来源叠起来：服务端登记的快照 + 带单者卡片上自填的品种，各用各的所长。
        vm.SeedLeaderSymbols(_follower.LastLeaderSymbols.Concat(DeclaredSymbolsOfSelected()));
        var opened = OpenSettingsRequested?.Invoke(vm) ?? false;
        // The dialog may have changed state the buttons depend on, so they are raised again
        // whatever the result.
        NotifySubscribeButton();
        return opened;
    }
    private void OpenHistory()
    {
        // Without a selected leader nothing is requested.
        if (SelectedLeader is not { } l) return;
        OpenHistoryRequested?.Invoke(l.ShareCode, l.Nickname);
    }

    private async Task CloseMirroredPositionAsync(CopyFollowPositionRow? row)
    {
        if (row is null) return;
        // Only rows marked CanClose can be closed; the status says why the others are refused.
        if (!row.CanClose) { Status = "该仓位在信号源那边仍未平仓，未执行平仓"; return; }
        if (_trader is null) { Status = "平仓功能暂不可用（未接入下单通道）"; return; }
        // With no confirmation delegate, the close goes ahead without asking.
        if (ConfirmClosePosition is not null)
        {
            var ok = ConfirmClosePosition(
                $"将按市价平掉这一笔跟单仓位：{row.Symbol} {row.Side} {row.VolumeText} 手" +
                $"（单号 {row.Ticket}）。\n" +
                "该仓位在信号源离线期间已经平仓，重新上线后不会自动平掉本机仓位。\n" +
                "确定平仓吗？");
            if (!ok) return;
        }
        // Source=COPY + Ticket 把平仓命中范围钉死在这一条镜像上。
        // 只靠 Comment 或 MagicNumber（跟单仓位的 magic 为 0）的话，同品种的其他仓位会被一起平掉。
        var cmd = new TradeCommand { Action = "CLOSE", Symbol = row.Symbol, Source = "COPY", MagicNumber = row.Magic, Ticket = row.Ticket, Comment = "手动补平跟单仓位" };
        // Written to "trade.flag" through TradeFlagWriter without a cancellation token.
        // ConfigureAwait(true) resumes on the captured context for the Status update that follows.
        var ok2 = await _trader.WriteAsync(cmd, CancellationToken.None, "trade.flag").ConfigureAwait(true);
        Status = ok2
            ? "平仓指令已下发，稍后在持仓列表确认结果。"
            : "平仓指令写入失败，请确认 MT5 与 EA 正在运行后重试。";
    }
    /// <summary>
    /// Without a mirror repository, positions show with no mirror rows and are judged by
    /// FollowEnabled alone. With one, the rows come from the selected leader's scope and are judged
    /// by IsFollowingSelected, so browsing another leader's holdings does not count as following.
    /// </summary>
    private void OnStatusForFollow(StatusSnapshot snap)
    {
        if (_stage != CopyStage.Follow) return;
        if (_mirrorRepo == null)
        {
            Follow.Apply(snap.Positions ?? new List<PositionInfo>(), Array.Empty<CopyMirrorRow>(), FollowEnabled);
            return;
        }
        var leaderId = CopyFollower.StableScopeId(SelectedLeader?.ShareCode ?? "");
        // A scope id of 0 means no rows.
        var rows = leaderId == 0
            ? new List<CopyMirrorRow>()
            : _mirrorRepo.List(_accounts.AccountKeyForDb, leaderId);
        Follow.Apply(snap.Positions ?? new List<PositionInfo>(), rows, IsFollowingSelected);
    }

    private void OnMirrorApplied()
    {
        // A mirror that has just been applied changes the follow table, so it is re-rendered from
        // the last snapshot if that stage is showing.
        if (_stage == CopyStage.Follow && _poller?.LastSnapshot is { } snap)
            OnStatusForFollow(snap);
    }

    /// <summary>
    /// Turns a first-seen skip into toast text for the view.
    /// </summary>
    private void OnSkipFirstSeen(MirrorSkip skip)
        => SkipToast?.Invoke(MirrorSkipText.Describe(skip));

    /// 卡片上自填的品种。和跟随器记的那份是两回事——拿不到 tick 时靠这个撑住下拉框。
    private IEnumerable<string> DeclaredSymbolsOfSelected()
        => SymbolMapViewModel.ParseDeclaredSymbols(SelectedLeader?.Symbols);

    // ---------- 下单流程复用 ----------

    public Func<Task>? RequestActivationAsync { get; set; }

    /// <summary>
    /// With no billing service every action is allowed. Otherwise the billing state is refreshed
    /// first, and the result is dropped if the user navigated or logged out during the refresh.
    /// </summary>
    private async Task<bool> CanPerformActivatedActionAsync()
    {
        if (_billing is null) return true;
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        var refreshed = await _billing.RefreshAsync();
        if (navigation != _navigationVersion || session != _settings.Auth.Token) return false;
        if (!refreshed)
        {
            Status = "无法确认账户激活状态，请稍后重试";
            return false;
        }
        if (_billing.IsActivated) return true;

        // An account that is not activated never runs the action, even if activation succeeds in
        // the dialog; the user then repeats the action.
        Status = "当前账户尚未激活或已过期，请先激活";
        if (RequestActivationAsync is not null) await RequestActivationAsync();
        if (_billing.IsActivated) Status = "激活成功";
        return false;
    }

    /// <summary>
    /// Runs one action at a time. It checks activation when asked, invalidates all browsing data
    /// before and after the action so no read started earlier can overwrite what the action wrote,
    /// and then reloads.
    /// </summary>
    private async Task RefreshAfterActionAsync(Func<Task> action, bool requiresActivation = false)
    {
        if (_actionBusy) return;
        _actionBusy = true;
        var session = _settings.Auth.Token;
        var navigation = _navigationVersion;
        var executed = false;
        try
        {
            if (requiresActivation && !await CanPerformActivatedActionAsync()) return;
            // A logout or navigation during the activation check cancels the action before it
            // runs.
            if (session != _settings.Auth.Token || navigation != _navigationVersion) return;
            executed = true;
            InvalidateBrowsing();
            await action();
        }
        finally
        {
            // Reads started during the action are invalidated as well; this is skipped when the
            // action never ran, so a refused action does not wipe the page state.
            if (executed) InvalidateBrowsing();
            _actionBusy = false;
        }
        // No reload after a logout or after the browsing page was left.
        if (session != _settings.Auth.Token) return;
        // 动作可能离开了带单页；离开后的静默刷新会覆盖新页面的加载状态并触发滚动。
        if (!_isBrowsingVisible) return;
        // The list reload already includes subscriptions and follow status; the other stages
        // reload their page and fetch those two separately.
        if (Stage == CopyStage.List) await ReloadAsync();
        else await Task.WhenAll(ReloadAsync(), LoadSubscriptionsAsync(), LoadFollowStatusAsync());
    }

    /// <summary>
    /// Wraps a synchronous action so it goes through the same busy, activation and reload handling.
    /// </summary>
    private Task RefreshAfterActionAsync(Action action, bool requiresActivation = false)
        => RefreshAfterActionAsync(() => { action(); return Task.CompletedTask; }, requiresActivation);

    // ---------- 独立订阅与跟单 ----------

    private async Task ToggleSubscriptionAsync()
    {
        // Subscribing goes through SubscribeAsync with all its checks; unsubscribing only asks,
        // and only if a confirm delegate is set.
        if (!IsSubscribedToSelected)
        {
            await SubscribeAsync();
            return;
        }

        if (ConfirmUnsubscribe is not null && !ConfirmUnsubscribe(
            "停止订阅后，在有效期内仍可继续跟随该信号源。在手的跟单仓位保持不动，需要你自己决定是否平仓。\n确定停止订阅吗？"))
        {
            return;
        }
        await UnsubscribeAsync();
    }

    /// <summary>
    /// The view assigns these. A null ConfirmSubscribe stops SubscribeAsync before it sends
    /// anything; a null ConfirmUnsubscribe lets an unsubscribe go ahead without asking.
    /// </summary>
    public Func<string, bool>? ConfirmClosePosition;
    public Func<string, bool>? ConfirmUnsubscribe;
    public Func<string, bool>? ConfirmSubscribe;
    public Action<string>? NotifySubscribeError;
    public Func<string, bool>? ConfirmSwitchFollow;
    public Action<string>? NotifyFollowBlocked;

    /// 返回是否真的拿到了有效的订阅。跟单复选框靠这个判断要不要继续把开关拨到「开」。
    private async Task<bool> SubscribeAsync(bool startFollowing = false)
    {
        // The checks run in this order: a selection, a configured price, valid inputs, a confirm
        // delegate, the balance, a VIP warning, a low-price warning and a final fee confirmation.
        // The request is only sent once all of them pass.
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        var card = SelectedLeader;
        if (card is null) { Status = "请先选择一个信号源"; return false; }
        if (!card.HasConfiguredPrice)
        {
            var unavailable = card.SubscriptionUnavailableText ?? "发布者订阅价格不可用";
            Status = unavailable;
            NotifySubscribeError?.Invoke(unavailable);
            return false;
        }
        if (!TryParseFollowInputs(out var volume, out var mult, out var maxPos, out var minMargin)) return false;

        if (ConfirmSubscribe is null)
        {
            Status = "订阅确认暂不可用";
            return false;
        }
        if (card.PriceBullPerMonth > 0 && _billing is not null
            && _billing.Balance < card.PriceBullPerMonth / 20m)
        {
            var shortfall = card.PriceBullPerMonth - _billing.Balance * 20m;
            Status = $"牛气值不足，还需 {shortfall:0.##} 牛气值。请先充值后再订阅。";
            NotifySubscribeError?.Invoke(Status);
            return false;
        }
        if (Detail?.LeaderVipDays is { } vipDays
            && CopyLeaderVipWarning.NeedsWarning(vipDays)
            && ConfirmSubscribe is not null
            && !ConfirmSubscribe(CopyLeaderVipWarning.Message(card.Nickname, vipDays)))
        {
            return false;
        }
        // A paid price below 1000 asks one extra question. For example 500 triggers it, while 0
        // and 1000 do not.
        if (card.PriceBullPerMonth > 0 && card.PriceBullPerMonth < 1000m && ConfirmSubscribe is not null)
        {
            var low = $"提示：该发布者的订阅价格为 {card.PriceBullPerMonth:0.##} 牛气值/月，"
                + "低于建议价格 1000 牛气值/月。\n低价可能意味着服务质量存在风险，请谨慎评估后再订阅。\n\n确定继续订阅吗？";
            if (!ConfirmSubscribe(low)) return false;
        }
        if (ConfirmSubscribe is not null)
        {
            var fee = card.PriceBullPerMonth > 0
                ? $"需要支付 {card.PriceBullPerMonth:0.##} 牛气值，有效期一个月，将从余额中一次性扣除且不支持退款。"
                : "当前无需支付费用。";
            var second = startFollowing
                ? $"订阅「{card.Nickname}」后才能开始跟随该信号源。\n{fee}\n"
                  + "确认后将使用已保存的跟单设置自动开始跟单。"
                : $"订阅「{card.Nickname}」后才能开始跟随该信号源。\n{fee}\n确定订阅吗？";
            if (!ConfirmSubscribe(second)) return false;
        }
        // The inputs are saved before the request, so they are stored even if the subscription
        // then fails.
        PersistSyncable(volume, mult, maxPos, minMargin);
        // 服务端仍只建立订阅、不执行跟单动作；复制开关与跟单起点由客户端在约定后提交。
        var (resp, subscribeError) = await _api.SubscribeWithErrorAsync(
            new CopySubscribeRequest { ShareCode = card.ShareCode });
        if (session != _settings.Auth.Token) return false;
        // An error text or a missing subscription in the response both count as failure.
        if (subscribeError is not null || resp?.Subscription is null)
        {
            if (NotifySubscribeError is not null) NotifySubscribeError(subscribeError ?? "订阅失败，未开启跟单");
            else Status = subscribeError ?? "订阅失败，未开启跟单";
            return false;
        }

        OnSubscriptionUpdated(resp?.Subscription);

        // The code is added to the set only if it was not there yet; the card, the buttons and the
        // subscribed filter update only then.
        if (_subscribedCodes.Add(card.ShareCode))
        {
            card.IsSubscribed = true;
            NotifySubscribeButton();
            if (_filter == CopyListFilter.Subscribed) ApplyFilter();
        }

        // If the user navigated away, the subscription still counts, but this page is left alone.
        if (navigation != _navigationVersion) return true;
        Status = FollowEnabled && !IsFollowingSelected
            ? "订阅成功。本机仍在跟随原信号源，要改跟这个请点「开始跟随」。"
            : "订阅成功。订阅前该信号源已持有的仓位不会补跟。";
        // After subscribing, the page moves to Follow. When called with startFollowing the caller
        // goes on to follow; otherwise the settings dialog opens.
        Stage = CopyStage.Follow;
        if (startFollowing) return true;
        if (_symbolMapFactory is not null) OpenSettings();
        return true;
    }

    private async Task UnsubscribeAsync()
    {
        var card = SelectedLeader;
        if (card is null) { Status = "请先选择一个信号源"; return; }
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;

        // The local state is only changed once the server accepts the unsubscribe.
        var (ok, error) = await _api.UnsubscribeAsync(card.ShareCode);
        if (session != _settings.Auth.Token) return;
        if (!ok)
        {
            Status = error ?? "停止订阅失败，请检查网络";
            return;
        }

        // 只有正在跟随的这一条才收起开关。订阅列表里的其它条目没动过，
        // 误停会把用户正开着的跟单硬关掉。
        var stoppedFollowing = string.Equals(card.ShareCode, FollowShareCode, StringComparison.OrdinalIgnoreCase);
        if (stoppedFollowing)
        {
            StopFollowingLocally();
            SetFollowTarget("");
            OnSubscriptionUpdated(null);
        }
        _subscribedCodes.Remove(card.ShareCode);
        card.IsSubscribed = false;
        NotifySubscribeButton();
        if (_filter == CopyListFilter.Subscribed) ApplyFilter();

        if (navigation != _navigationVersion) return;
        // Leaving the followed leader's page sends the user back to the list.
        if (stoppedFollowing) SelectedLeader = null;
        Status = stoppedFollowing
            ? "已停止订阅并停止跟单。在手的跟单仓位保持不动，请自行决定是否平仓。"
            : "已停止订阅。本机跟单对象未受影响。";
    }

    public void StopFollowingLocally()
    {
        // All three holders of the enabled flag are written. FollowEnabled goes last, so the
        // ApplyFilter its setter triggers already sees following as off. The follow target itself
        // is kept.
        _local.FollowEnabled = false;
        _follower.Enabled = false;
        _gate.FollowActive = false;
        FollowEnabled = false;
    }

    /// 三处都要写到，少一处重启后就对不上号：本地文件（用户级）、
    /// 给轮询器看的开关、进程级的跟随目标。
    private void StartFollowingLocally()
    {
        _local.FollowEnabled = true;
        _follower.Enabled = true;
        _gate.FollowActive = true;
        FollowEnabled = true;
        // BlockReason depends on FollowEnabled, so it is raised once following is on.
        OnPropertyChanged(nameof(BlockReason));
    }

    private void SetFollowTarget(string shareCode)
    {
        // Codes are trimmed and upper-cased. For example " abc12 " is stored as "ABC12" in this
        // model, in the local state and in the follower.
        var normalized = (shareCode ?? "").Trim().ToUpperInvariant();
        FollowShareCode = normalized;
        _local.FollowShareCode = normalized;
        _follower.FollowShareCode = normalized;
    }

    /// 发布信号与跟单互斥：本机同一时刻只有一个带单者。轮询器每个周期
    /// 会把 Publish.Enabled 写进本地状态，只关跟单不关发布的话，下一个
    /// 周期又会被发布端带回「跟单已开启」。
    public void StopFollowingForPublish() => StopFollowingLocally();

    // ---------- 发布端入口 ----------

    // 两种入口要走同一条路。
    /// 按编码打开一个带单者自己的详情页。
    public Task OpenOwnLeaderDetailAsync(string? shareCode = null)
        => _directEntryTask = OpenOwnLeaderDetailCoreAsync(shareCode);

    /// 从「我的信号源」进来：那张牌比公开名册更新（刚改过牌子、刚建出来还没被汇总），
    /// 直接用它，省掉一轮请求，也避开「新建成了却看不到」的窗口。
    public Task OpenOwnLeaderDetailAsync(CopyMyLeaderDto signal)
    {
        // A DTO without a share code opens nothing; otherwise its card is used as is instead of
        // waiting for the public list.
        if (!string.IsNullOrWhiteSpace(signal.Card?.ShareCode))
            return _directEntryTask = OpenOwnLeaderDetailCoreAsync(signal.Card.ShareCode, signal.Card);
        return Task.CompletedTask;
    }

    private async Task OpenOwnLeaderDetailCoreAsync(string? shareCode, CopyLeaderCardDto? ownCard = null)
    {
        // Mirrors NavigateAsync, then captures navigation and session after the suspend, so only
        // later moves cancel this entry.
        _isBrowsingVisible = true;
        EnsureReadSession();
        SuspendBrowsing();
        var navigation = _navigationVersion;
        var session = _settings.Auth.Token;
        var code = (shareCode ?? "").Trim();
        // A card passed in wins, then the cached list. An empty code picks the first card of the
        // user's own.
        var card = ownCard is null ? null : new CopyLeaderCardViewModel(ownCard);
        card ??= FindOwnCard(code);
        if (card is null)
        {
            // 名单还没拉到本页时补一枪。同样要检查陈旧性。
            await LoadLeaderCardsAsync();
            if (navigation != _navigationVersion || session != _settings.Auth.Token)
                return;
            card = FindOwnCard(code);
        }
        if (card is null)
        {
            Status = "未在信号源列表中找到你发布的信号源，请稍后点「刷新」重试";
            return;
        }
        SelectedLeader = card;
        Status = "";
        Detail = new CopyLeaderDetailViewModel(card);
        DetailCameFrom = CopyStage.List;
        Stage = CopyStage.Detail;
        await LoadDetailAsync(card.ShareCode);
    }

    /// 跟随中仍可从「我的」直接进到当前信号源，不能先进入首页再依赖异步定位。
    public Task OpenFollowingDetailAsync()
        => _directEntryTask = OpenFollowingDetailCoreAsync();

    /// <summary>
    /// Looks for the follow target in the cached list first, then in a freshly loaded list. Failing
    /// both, it builds a minimal card from the mirror status, which still works after the leader
    /// stopped publishing.
    /// </summary>
    private async Task OpenFollowingDetailCoreAsync()
    {
        _isBrowsingVisible = true;
        EnsureReadSession();
        SuspendBrowsing();
        var navigation = _navigationVersion; var session = _settings.Auth.Token;
        var code = FollowShareCode.Trim();
        if (code.Length == 0) { Status = "未选择跟单对象"; return; }
        var card = _allLeaders.FirstOrDefault(c => string.Equals(c.ShareCode, code, StringComparison.OrdinalIgnoreCase));
        if (card is null)
        {
            await LoadLeaderCardsAsync();
            if (navigation != _navigationVersion || session != _settings.Auth.Token) return;
            card = _allLeaders.FirstOrDefault(c => string.Equals(c.ShareCode, code, StringComparison.OrdinalIgnoreCase));
        }
        // 带单者停止发布或您停止订阅后，跟随状态仍可能保留；按当前对象直接定位，并打开「跟单/编辑」页。
        if (card is null)
        {
            await _browsing.RunAsync("following-card:" + code, async ct =>
            {
                var status = await _api.GetMirrorAsync(code, ct);
                // 连同登录状态一起看：定位的是上一个账号的带单者就该丢掉。
                if (ct.IsCancellationRequested || navigation != _navigationVersion || session != _settings.Auth.Token) return;
                var sub = status?.Subscription;
                // Only a subscription whose code matches the target is used; it is also added to
                // the subscribed set so the card shows as subscribed.
                if (sub is not null && string.Equals(sub.LeaderShareCode, code, StringComparison.OrdinalIgnoreCase))
                {
                    _subscribedCodes.Add(sub.LeaderShareCode);
                    card = CreateFollowingCard(sub);
                }
            });
            if (navigation != _navigationVersion || session != _settings.Auth.Token) return;
        }
        if (card is null) { Status = "未找到当前跟单信号源，请稍后点「刷新」重试"; return; }
        SelectedLeader = card;
        Detail = new CopyLeaderDetailViewModel(card);
        DetailCameFrom = CopyStage.Follow;
        Status = "";
        // If the stage is already Follow, its setter will not fire, so the snapshot is pushed here
        // instead.
        var alreadyFollowing = Stage == CopyStage.Follow;
        Stage = CopyStage.Follow;
        if (alreadyFollowing && _poller?.LastSnapshot is { } snap) OnStatusForFollow(snap);
        await LoadDetailAsync(card.ShareCode);
    }

    /// <summary>
    /// A minimal card with code, nickname, online flag and subscribed state; the fields it leaves
    /// unset keep their DTO defaults.
    /// </summary>
    private CopyLeaderCardViewModel CreateFollowingCard(CopySubscriptionDto sub)
    {
        var card = new CopyLeaderCardViewModel(new CopyLeaderCardDto
        {
            ShareCode = sub.LeaderShareCode,
            Nickname = string.IsNullOrWhiteSpace(sub.LeaderNickname) ? "信号源" : sub.LeaderNickname,
            Online = sub.LeaderOnline,
            IsMine = false
        }) { IsSubscribed = true };
        return card;
    }

    /// <summary>
    /// An empty code returns the first own card. A non-empty code matches any card with that code,
    /// own or not.
    /// </summary>
    private CopyLeaderCardViewModel? FindOwnCard(string shareCode)
    {
        if (shareCode.Length == 0)
            return _allLeaders.FirstOrDefault(c => c.IsMine);
        return _allLeaders.FirstOrDefault(c =>
            string.Equals(c.ShareCode, shareCode, StringComparison.OrdinalIgnoreCase));
    }

    /// 跟单是「订阅」的延伸：订阅成功后可直接从这里开启跟单，无需再点一次「订阅」。
    /// 停止跟单和停止订阅是两回事，互不影响。
    private async Task ToggleFollowAsync()
    {
        var session = _settings.Auth.Token;

        // Stopping only clears the local follow state; the subscription and the in-hand positions
        // are left alone.
        if (IsFollowingSelected)
        {
            StopFollowingLocally();
            OnPropertyChanged(nameof(BlockReason));
            Status = "已停止跟单。在手的跟单仓位保持不动。";
            return;
        }

        if (!_gate.CanEnableFollow)
        {
            var blocker = _gate.FollowBlockReason ?? "当前无法开启跟单";
            Status = blocker;
            NotifyFollowBlocked?.Invoke(blocker);
            return;
        }
        var card = SelectedLeader;
        if (card is null) { Status = "请先选择一个信号源"; return; }
        if (card.IsMine) { Status = "不能跟单自己的信号源"; return; }
        if (!await PrepareFollowMt5Async()) return;
        // The result is dropped if the user logged out or selected another leader during the MT5
        // preparation.
        if (session != _settings.Auth.Token || SelectedLeader?.ShareCode != card.ShareCode) return;

        if (!TryParseFollowInputs(out var volume, out var mult, out var maxPos, out var minMargin)) return;

        // 目标已经是本机了就不问：点这个按钮本身就是「确认」，再弹一个自问自答的窗是多余的。
        var verdict = FollowTargetSwitch.Evaluate(FollowShareCode,
            card.ShareCode, FollowEnabled);
        // Following this leader already means there is nothing to do.
        if (verdict == FollowTargetSwitch.Verdict.AlreadyFollowing) return;
        if (verdict == FollowTargetSwitch.Verdict.NeedConfirm
            && ConfirmSwitchFollow is not null
            && !ConfirmSwitchFollow($"本机当前正跟随其它信号源。切换到「{card.Nickname}」后将停止跟随原信号源，原有在手的跟单仓位保持不动，需要你自己决定是否平仓。\n切换后只跟随此刻之后新开的仓位。\n确定切换吗？"))
            return;

        // 没订阅就先订阅，再开跟单。
        var needsSubscription = !IsSubscribedToSelected;
        // Subscribing first uses the startFollowing path, which skips the settings dialog; if the
        // subscription fails or is cancelled, following does not start.
        if (needsSubscription && !await SubscribeAsync(startFollowing: true)) return;
        if (!_gate.CanEnableFollow || SelectedLeader?.ShareCode != card.ShareCode) return;

        // The server resets where copying starts before the target changes locally, so only
        // positions opened after this point are copied.
        var (reset, error) = await _api.ResetFollowFromAsync(card.ShareCode);
        if (session != _settings.Auth.Token) return;
        if (!reset) { Status = error ?? "设置跟单起点失败，未开启跟单"; return; }
        if (!_gate.CanEnableFollow) { Status = _gate.FollowBlockReason ?? "当前无法开启跟单"; return; }

        // Here the inputs are saved only after the reset succeeded.
        PersistSyncable(volume, mult, maxPos, minMargin);
        SetFollowTarget(card.ShareCode);
        StartFollowingLocally();
        Status = verdict == FollowTargetSwitch.Verdict.NeedConfirm
            ? "已切换到「" + card.Nickname + "」，只跟随此刻之后新开的仓位。原信号源的在手仓位保持不动。"
            : "已开始跟单（仅本机生效）。";
    }

    /// <summary>
    /// Set by the host to connect MT5. If it is null, PrepareFollowMt5Async reports that MT5 is not
    /// connected.
    /// </summary>
    public Func<Task<bool>>? PrepareMt5Async { get; set; }

    /// <summary>
    /// Returns true only when MT5 connects, the fresh snapshot's account is not known to be
    /// netting, and the gate still allows following. Every other outcome leaves a reason in Status
    /// and sends it to NotifyFollowBlocked once.
    /// </summary>
    private async Task<bool> PrepareFollowMt5Async()
    {
        Status = "正在连接 MT5";
        try
        {
            if (PrepareMt5Async is not null && await PrepareMt5Async())
            {
                // Use the snapshot that the user just refreshed from the MT5 connection.
                if (CopyAccountModeGate.IsKnownNetting(_poller?.LastSnapshot?.Account))
                {
                    Status = CopyAccountModeGate.Reason(_poller?.LastSnapshot?.Account);
                    NotifyFollowBlocked?.Invoke(Status);
                    return false;
                }
                // When the gate refuses, the code falls through to the shared notification below.
                if (_gate.CanEnableFollow) return true;
                Status = _gate.FollowBlockReason ?? "当前无法开启跟单";
            }
            else
            {
                Status = "MT5 未连接，未开始跟随";
            }
        }
        catch (Exception ex)
        {
            Status = "MT5 连接失败: " + ex.Message;
        }

        NotifyFollowBlocked?.Invoke(Status);
        return false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? n = null)
    {
        // Uses the default equality comparer, so an equal value raises nothing and returns false;
        // setters use that result to skip their dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; OnPropertyChanged(n); return true;
    }
}
