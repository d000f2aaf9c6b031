/*
 * Code-behind for the account page, which shows the user's balance, prices and VIP state, a paged
 * and filterable ledger, and three lists fetched from the copy-trading API: leaders the user
 * publishes, subscriptions and favorites. It also opens dialogs for phone binding, password
 * change, recharge, activation and renewal, and handles logout. Only one of the four list sections
 * is open at a time, tracked in _openSection and applied to the panels by ApplyOpenSection. Each
 * list has a loading flag that stops overlapping loads, and a list is fetched when its section is
 * opened. Ledger filters are copied from the controls into fields, and every page request reads
 * those fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AiTrader.Services;
using AiTrader.Views.Auth;

namespace AiTrader.Views
{
    public partial class AccountPage : UserControl
    {
        private readonly AppSettings _settings;
        private readonly AuthApiClient _client;
        private readonly BillingService _billing;
        private readonly CopyTradingApiClient _copyApi;
        private readonly CopyLocalState _copyLocal;
        private readonly CopyPublisher _copyPublisher;
        private readonly TradeModeGate _modeGate;
        /// <summary>
        /// Called at stop time to read the currently connected MT5 account, so it can be compared
        /// with the account of the leader being stopped.
        /// </summary>
        private readonly Func<long> _mt5Account;
        /// <summary>
        /// Re-entrancy guards: while a load is in flight, another call to the same loader returns
        /// at once instead of starting a second request.
        /// </summary>
        private bool _subsLoading;
        private bool _favLoading;
        private bool _myLeadersLoading;
        /// <summary>
        /// Incremented on every phone-status query and after a successful binding dialog; a query
        /// whose captured number no longer matches drops its result.
        /// </summary>
        private int _phoneBindingRefreshVersion;
        /// <summary>
        /// Null means the status is unknown, which keeps the phone button disabled and makes its
        /// click do nothing.
        /// </summary>
        private bool? _hasVerifiedPhone;
        /// <summary>
        /// Every amount is multiplied by this before display, so an amount of 1.5 shows as 30.00.
        /// </summary>
        private const decimal BullValueMultiplier = 20m;
        private const int LedgerPageSize = 10;
        /// <summary>
        /// Starts on the ledger so that section is open on first display; the other three start
        /// collapsed.
        /// </summary>
        private AccountSection _openSection = AccountSection.Ledger;
        /// <summary>
        /// One-based page number sent to the ledger request; only the previous, next, filter and
        /// reset handlers change it.
        /// </summary>
        private int _ledgerPage = 1;
        /// <summary>
        /// Copied from the server's HasMore on each successful load and cleared on a null response;
        /// it enables the next-page button.
        /// </summary>
        private bool _ledgerHasMore;
        private bool _ledgerLoading;
        /// <summary>
        /// An empty string is the "all types" choice, matching the first combo option.
        /// </summary>
        private string _ledgerType = "";
        /// <summary>
        /// Null when no start date is picked.
        /// </summary>
        private DateTime? _ledgerStartDate;
        /// <summary>
        /// When set, holds the last tick of the chosen end day, not its midnight.
        /// </summary>
        private DateTime? _ledgerEndDate;

        /// <summary>点某一行的「详情」后执行</summary>
        public Action<string>? OpenOwnLeaderDetail { get; set; }

        /// <summary>
        /// Label is the text shown in the type combo, and Value is the ledger type string sent with
        /// the request.
        /// </summary>
        private sealed record LedgerTypeOption(string Label, string Value);

        public AccountPage(
            AppSettings settings,
            AuthApiClient client,
            BillingService billing,
            CopyTradingApiClient copyApi,
            CopyLocalState copyLocal,
            CopyPublisher copyPublisher,
            TradeModeGate modeGate,
            Func<long> mt5Account)
        {
            InitializeComponent();
            _settings = settings;
            _client = client;
            _billing = billing;
            _copyApi = copyApi;
            _copyLocal = copyLocal;
            _copyPublisher = copyPublisher;
            _modeGate = modeGate;
            _mt5Account = mt5Account;
            // The first option has an empty Value, so choosing it sends no type filter.
            LedgerTypeCombo.ItemsSource = new[]
            {
                new LedgerTypeOption("全部", ""),
                new LedgerTypeOption("充值", "Recharge"),
                new LedgerTypeOption("手动分析扣费", "AnalyzeDeduct"),
                new LedgerTypeOption("自动分析扣费", "AutoAnalyzeDeduct"),
                new LedgerTypeOption("免费分析", "FreeAnalyze"),
                new LedgerTypeOption("订阅", "CopySubscribeDeduct"),
                new LedgerTypeOption("提示词生成扣费", "PromptGenerateDeduct"),
                new LedgerTypeOption("提示词修改扣费", "PromptRevisionDeduct"),
            };
            // Selecting index 0 keeps the combo in line with the initial empty _ledgerType.
            LedgerTypeCombo.SelectedIndex = 0;
            // Applied before any data arrives so that only the ledger panel is visible on first
            // render.
            ApplyOpenSection();
            // Runs on every Loaded event, so the header and ledger page 1 reload each time the
            // control is placed in the visual tree; the ledger waits for the header refresh to
            // finish.
            Loaded += async (_, _) =>
            {
                await RefreshAsync();
                await LoadLedgerAsync();
            };
        }

        private static decimal ToBullValue(decimal amount) => amount * BullValueMultiplier;
        private static string FormatBullValue(decimal amount) => $"{ToBullValue(amount):0.00} 牛气值";
        /// <summary>
        /// Sign-aware form used for ledger amounts: 2 shows as +40.00, -0.5 as -10.00, and zero as
        /// 0.00 with no plus.
        /// </summary>
        private static string FormatSignedBullValue(decimal amount)
        {
            var value = ToBullValue(amount);
            return value > 0 ? $"+{value:0.00}" : $"{value:0.00}";
        }

        /// <summary>
        /// Sets all four panels and toggle labels from _openSection; call it after every change to
        /// that field.
        /// </summary>
        private void ApplyOpenSection()
        {
            SetSection(LedgerDetailsPanel, LedgerToggleBtn, AccountSection.Ledger);
            SetSection(MyLeadersPanel, MyLeadersToggleBtn, AccountSection.MyLeaders);
            SetSection(SubsPanel, SubsToggleBtn, AccountSection.Subscriptions);
            SetSection(FavPanel, FavToggleBtn, AccountSection.Favorites);
        }

        /// <summary>
        /// An open panel is visible and its button offers to collapse it; a closed one is collapsed
        /// and its button offers to expand it.
        /// </summary>
        private void SetSection(UIElement panel, ContentControl toggle, AccountSection section)
        {
            var open = _openSection == section;
            panel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            toggle.Content = open ? "收起" : "展开";
        }

        /// <summary>
        /// Returns true only when the clicked section ends up open, and callers use that to decide
        /// whether to fetch its list.
        /// </summary>
        private bool ToggleSection(AccountSection clicked)
        {
            _openSection = AccountSectionAccordion.Toggle(_openSection, clicked);
            ApplyOpenSection();
            return _openSection == clicked;
        }

        /// <summary>
        /// Fetches the phone-binding status and a forced billing refresh in parallel, then fills
        /// the balance, price lines and VIP area from the billing service's updated values.
        /// </summary>
        private async Task RefreshAsync()
        {
            UsernameText.Text = string.IsNullOrEmpty(_settings.Auth.Username) ? "-" : _settings.Auth.Username;
            await Task.WhenAll(RefreshPhoneBindingAsync(), _billing.RefreshAsync(force: true));
            // A negative balance is drawn in the danger brush.
            BalanceText.Text = FormatBullValue(_billing.Balance);
            BalanceText.Foreground = _billing.Balance < 0
                ? (Brush)FindResource("BrushDanger")
                : (Brush)FindResource("BrushText");

            // Clamped at zero, so 3 free per day with 5 already used shows 0 remaining, not -2.
            var freeRemain = Math.Max(0, _billing.FreeManualPerDay - _billing.FreeManualUsedToday);
            AutoPriceText.Text = "普通分析：" + FormatBullValue(_billing.AutoAnalyzePrice) + "/次";
            ManualPriceText.Text = $"手动分析：{FormatBullValue(_billing.ManualAnalyzePrice)}/次 \n（今日免费剩余 {freeRemain} 次）";
            PromptPriceText.Text = "提示词生成：" + FormatBullValue(_billing.PromptGeneratePrice) + "/套（三个提示词）";
            PromptRevisionPriceText.Text = "提示词修改：" + FormatBullValue(_billing.PromptRevisionPrice) + "/轮";
            UpdateVipDisplay();
        }

        /// <summary>
        /// Uses UTC on both sides of the comparison, and treats a missing Info or missing expiry
        /// the same as an expired VIP.
        /// </summary>
        private void UpdateVipDisplay()
        {
            var exp = _billing.Info?.VipExpiresAt;
            if (exp.HasValue && exp.Value > DateTime.UtcNow)
            {
                // Rounded up, so 2.1 days left shows as 3 and half a day shows as 1.
                var days = (int)Math.Ceiling((exp.Value - DateTime.UtcNow).TotalDays);
                VipStatusText.Text = days >= 1 ? $"VIP 剩余 {days} 天" : "VIP 今日到期";
                VipStatusText.Visibility = Visibility.Visible;
                ActivateBtn.Content = "激活";
                // During an active VIP the activate button shows only when the account may switch
                // distributor; renew is always offered.
                ActivateBtn.Visibility = _billing.Info?.CanSwitchDistributor == true
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                RenewBtn.Visibility = Visibility.Visible;
            }
            else
            {
                VipStatusText.Visibility = Visibility.Collapsed;
                ActivateBtn.Visibility = Visibility.Visible;
                RenewBtn.Visibility = Visibility.Collapsed;
            }
        }

        private async void RefreshBtn_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

        /// <summary>加载并展示账户明细分页列表（尽量只读，失败仅提示，不影响其他区块与页面）</summary>
        private async Task LoadLedgerAsync()
        {
            // A second call made while a page is loading is dropped, not queued, so the page it
            // asked for is not fetched.
            if (_ledgerLoading) return;
            _ledgerLoading = true;
            // The paging and filter buttons stay disabled during the request so the page number
            // and filters cannot change mid-load.
            PrevPageBtn.IsEnabled = false;
            NextPageBtn.IsEnabled = false;
            LedgerFilterBtn.IsEnabled = false;
            LedgerResetFilterBtn.IsEnabled = false;
            try
            {
                // Sends the stored filter fields, not the pickers' current values, so unapplied
                // picker edits do not affect paging.
                var page = await _client.GetLedgerAsync(_ledgerPage, LedgerPageSize, _ledgerStartDate, _ledgerEndDate, _ledgerType);
                // A null page is treated as a failed fetch: the list is cleared and the empty
                // message shown, and the finally block still re-enables the buttons.
                if (page == null)
                {
                    LedgerList.ItemsSource = null;
                    LedgerEmptyText.Visibility = Visibility.Visible;
                    PageText.Text = "";
                    _ledgerHasMore = false;
                    return;
                }
                var creditBrush = (Brush)FindResource("BrushSuccess");
                var debitBrush = (Brush)FindResource("BrushDanger");
                // Each row gets the local time, display text for type and note, a signed amount,
                // the balance after the entry, and a green or red brush chosen by IsCredit.
                var rows = page.Items.Select(i => new LedgerRowVm
                {
                    TypeText = LedgerDisplayText.Type(i.Type),
                    TimeText = i.CreatedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    Note = LedgerDisplayText.Note(i.Note),
                    AmountText = FormatSignedBullValue(i.Amount),
                    BalanceText = FormatBullValue(i.BalanceAfter),
                    AmountBrush = i.IsCredit ? creditBrush : debitBrush,
                }).ToList();
                LedgerList.ItemsSource = rows;
                LedgerEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                _ledgerHasMore = page.HasMore;
                // The shown total is at least the current page when it has rows, so page 3 with
                // rows and a server TotalPages of 0 displays "3"; an empty result with a
                // TotalPages of 0 displays 0.
                var displayedPages = Math.Max(page.TotalPages, rows.Count == 0 ? 0 : _ledgerPage);
                PageText.Text = $"第 {_ledgerPage} 页 / 共 {displayedPages} 页";
            }
            finally
            {
                // Runs on every path, including the null return and exceptions, so the buttons are
                // always re-enabled and reflect the latest paging state.
                _ledgerLoading = false;
                UpdatePageButtons();
            }
        }

        /// <summary>
        /// The previous button is enabled only past page 1 and the next button only when the server
        /// reported more pages.
        /// </summary>
        private void UpdatePageButtons()
        {
            PrevPageBtn.IsEnabled = _ledgerPage > 1;
            NextPageBtn.IsEnabled = _ledgerHasMore;
            LedgerFilterBtn.IsEnabled = true;
            LedgerResetFilterBtn.IsEnabled = true;
        }

        /// <summary>
        /// Copies the picker and combo values into the filter fields, or leaves the fields
        /// untouched and shows an error when the start is after the end.
        /// </summary>
        private bool TryApplyLedgerFilters()
        {
            // Taking .Date drops any time part, so comparison and storage work on whole days.
            var start = LedgerStartDatePicker.SelectedDate?.Date;
            var end = LedgerEndDatePicker.SelectedDate?.Date;
            if (start.HasValue && end.HasValue && start.Value > end.Value)
            {
                LedgerFilterStatusText.Text = "开始日期不能晚于结束日期";
                return false;
            }

            _ledgerStartDate = start;
            // Moves the chosen end day to its last tick, so entries anywhere on that day are
            // included.
            _ledgerEndDate = end?.AddDays(1).AddTicks(-1);
            // Falls back to "" (all types) when the combo has no string value selected.
            _ledgerType = (LedgerTypeCombo.SelectedValue as string) ?? "";
            LedgerFilterStatusText.Text = "";
            return true;
        }

        // ---------- 账户明细 分页/展开收起 ----------

        private async void PrevPageBtn_Click(object sender, RoutedEventArgs e)
        {
            // Guards against going below page 1 even if the button state is stale.
            if (_ledgerPage <= 1) return;
            _ledgerPage--;
            await LoadLedgerAsync();
        }

        private async void NextPageBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!_ledgerHasMore) return;
            _ledgerPage++;
            await LoadLedgerAsync();
        }

        private async void LedgerFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!TryApplyLedgerFilters()) return;
            // Filtering changes the result set, so paging restarts at page 1.
            _ledgerPage = 1;
            await LoadLedgerAsync();
        }

        private async void LedgerResetFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clears both the controls and the stored fields, because requests read only the
            // fields.
            LedgerStartDatePicker.SelectedDate = null;
            LedgerEndDatePicker.SelectedDate = null;
            LedgerTypeCombo.SelectedIndex = 0;
            _ledgerStartDate = null;
            _ledgerEndDate = null;
            _ledgerType = "";
            _ledgerPage = 1;
            LedgerFilterStatusText.Text = "";
            await LoadLedgerAsync();
        }

        /// <summary>
        /// Only toggles visibility; the ledger list is not reloaded here.
        /// </summary>
        private void LedgerToggleBtn_Click(object sender, RoutedEventArgs e) => ToggleSection(AccountSection.Ledger);

        private void LedgerBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
            ExpandSectionIfCollapsed(AccountSection.Ledger);

        /// <summary>
        /// Clicking a section header can only expand it, and the list is fetched only when it
        /// actually opened.
        /// </summary>
        private async void MyLeadersBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ExpandSectionIfCollapsed(AccountSection.MyLeaders))
                await LoadMyLeadersAsync();
        }

        private async void SubsBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ExpandSectionIfCollapsed(AccountSection.Subscriptions))
                await LoadSubscriptionsAsync();
        }

        private async void FavBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (ExpandSectionIfCollapsed(AccountSection.Favorites))
                await LoadFavoritesAsync();
        }

        /// <summary>点击标题区域只负责展开，收起只能点右侧「收起」按钮。</summary>
        private bool ExpandSectionIfCollapsed(AccountSection section)
        {
            // Returns false when the section is already open, so a header click never collapses it
            // and never triggers a reload.
            if (_openSection == section) return false;

            _openSection = section;
            ApplyOpenSection();
            return true;
        }

        private async void MyLeadersToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ToggleSection(AccountSection.MyLeaders))
                await LoadMyLeadersAsync();
        }

        /// <summary>加载我发布的信号源（只读，失败仅提示，不影响页面其他区块）。行内提供「详情」与「停止发布」。</summary>
        private async Task LoadMyLeadersAsync()
        {
            // The toggle button is disabled during the fetch, which also stops a
            // collapse-and-reopen from starting a parallel load.
            if (_myLeadersLoading) return;
            _myLeadersLoading = true;
            MyLeadersToggleBtn.IsEnabled = false;
            try
            {
                var mine = await _copyApi.GetMyLeadersAsync();
                // Null from the API means the request failed; that is told apart from an empty
                // list, which gets its own message below.
                if (mine == null)
                {
                    MyLeadersList.ItemsSource = null;
                    MyLeadersEmptyText.Text = "读取发布列表失败，请检查网络或账号状态";
                    MyLeadersEmptyText.Visibility = Visibility.Visible;
                    MyLeadersNoteText.Text = "";
                    return;
                }

                var rows = mine.Select(my => BuildMyLeaderRow(my)).ToList();

                MyLeadersList.ItemsSource = rows;
                // The empty-state text is reset on every successful load because a failed load
                // replaced it with the error text.
                MyLeadersEmptyText.Text = "暂无发布的信号源，可在左侧「发布信号」页创建";
                MyLeadersEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Gives the longer note only when at least one row has no bound MT5 account.
                MyLeadersNoteText.Text = BuildMyLeadersNote(rows);
            }
            finally
            {
                _myLeadersLoading = false;
                MyLeadersToggleBtn.IsEnabled = true;
            }
        }

        private static string BuildMyLeadersNote(List<MyLeaderRowVm> rows)
        {
            if (!rows.Any(r => !r.HasAccount))
                return "停止发布可在本页各行直接操作；重新发布、改档案与改价在左侧「发布信号」页。";
            return "停止发布可在本页各行直接操作；重新发布、改档案与改价在左侧「发布信号」页。\n标为「未绑定」的信号源尚未关联 MT5 账号，无法发出信号：连上 MT5 后在「发布信号」页保存一次即可自动绑定到当前登录账号。";
        }

        /// <summary>
        /// Maps a published leader to a row; the state check runs in order, so a disabled leader
        /// reads as stopped whatever its online flag.
        /// </summary>
        private MyLeaderRowVm BuildMyLeaderRow(CopyMyLeaderDto my)
        {
            var card = my.Card;
            string state;
            string stateBrushKey;
            if (!my.Enabled)
            {
                state = "已停止发布";
                stateBrushKey = "BrushMuted";
            }
            else if (!card.Online)
            {
                state = "发布中·离线";
                stateBrushKey = "BrushDanger";
            }
            else
            {
                state = "发布中·在线";
                stateBrushKey = "BrushSuccess";
            }

            // Any account number of zero or less counts as unbound and is shown in the danger
            // brush.
            var hasAccount = my.Mt5Account > 0;
            return new MyLeaderRowVm
            {
                ShareCode = card.ShareCode,
                Nickname = string.IsNullOrWhiteSpace(card.Nickname) ? "未命名信号源" : card.Nickname,
                Mt5Account = my.Mt5Account,
                CanStop = CopyLeaderStopPolicy.CanStop(my.Enabled, my.Mt5Account),
                HasAccount = hasAccount,
                Mt5AccountText = hasAccount ? my.Mt5Account.ToString() : "未绑定",
                Mt5AccountBrush = (Brush)FindResource(hasAccount ? "BrushText" : "BrushDanger"),
                StateText = state,
                StateBrush = (Brush)FindResource(stateBrushKey),
                FollowerCountText = $"{card.FollowerCount} 人",
                WinRateText = card.HasEnoughSample ? $"{card.WinRate * 100:0.0}%" : "样本不足",
                ClosedTradesText = $"{card.ClosedTrades} 笔",
                // 转本地时间显示
                CreatedText = my.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            };
        }

        /// <summary>停止发布：关闭上架（订阅关系保留，随时可「重新开始发布」）。</summary>
        private async void StopPublishBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the leader's MT5 account; a missing, non-long or
            // non-positive tag ends the click before any prompt.
            if ((sender as FrameworkElement)?.Tag is not long mt5 || mt5 <= 0) return;

            if (!DarkDialog.Confirm(
                    "停止发布后，您新开的仓位不再推送给跟随者，且这段时间的信号无法补发。\n" +
                    "已有的订阅关系会保留，随时可在「发布信号」页重新开始发布。",
                    "停止发布", Window.GetWindow(this), "停止发布", "取消", danger: true))
                return;

            // The sender must also be a Button so it can be disabled while the request runs.
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            try
            {
                // Disables publishing for that account on the server; a null result is treated as
                // failure and leaves local state alone.
                var result = await _copyApi.SetEnabledAsync(false, mt5);
                if (result == null)
                {
                    DarkToast.Info("停止发布失败，请检查网络或账号状态");
                    return;
                }

                // Local publisher, lead flag and mode gate are switched off only when the policy
                // says the stopped account affects local publishing, checked against the currently
                // connected account.
                if (CopyLeaderStopPolicy.AffectsLocalPublishing(mt5, _mt5Account()))
                {
                    _copyPublisher.Enabled = false;
                    _copyLocal.LeadEnabled = false;
                    _modeGate.LeadActive = false;
                }
                // The list is reloaded so the row shows its new stopped state.
                await LoadMyLeadersAsync();
                DarkToast.Success("已停止发布（订阅关系保留）");
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        // ---------- 我发布的信号源：详情 ----------
        /// <summary>点「详情」→ 用该 Leader 的 share_code 打开详情视图。</summary>
        private void ViewDetailBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only a non-empty share code is passed on, and nothing happens when no handler is
            // set.
            if ((sender as FrameworkElement)?.Tag is not string code || code.Length == 0) return;
            OpenOwnLeaderDetail?.Invoke(code);
        }

        private async void SubsToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ToggleSection(AccountSection.Subscriptions))
                await LoadSubscriptionsAsync();
        }

        private async void FavToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (ToggleSection(AccountSection.Favorites))
                await LoadFavoritesAsync();
        }

        /// <summary>加载我的订阅（只读）。失败时仅在列表区提示，
        /// 不影响页面其他区块、也不自动退出登录。</summary>
        private async Task LoadSubscriptionsAsync()
        {
            // Same pattern as the other loaders: a guard flag, the toggle disabled during the
            // fetch, null treated as failure, and an empty list shown with its own message.
            if (_subsLoading) return;
            _subsLoading = true;
            SubsToggleBtn.IsEnabled = false;
            try
            {
                var subs = await _copyApi.GetSubscriptionsAsync();
                if (subs == null)
                {
                    SubsList.ItemsSource = null;
                    SubsEmptyText.Text = "读取订阅失败，请检查网络或账号状态";
                    SubsEmptyText.Visibility = Visibility.Visible;
                    return;
                }

                var rows = subs.Select(sub => BuildSubscriptionRow(sub)).ToList();

                SubsList.ItemsSource = rows;
                SubsEmptyText.Text = "暂无订阅";
                SubsEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                _subsLoading = false;
                SubsToggleBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// For subscriptions a stopped leader uses the danger brush and an offline one the muted
        /// brush, the reverse of the published-leader rows.
        /// </summary>
        private SubscriptionRowVm BuildSubscriptionRow(CopySubscriptionDto sub)
        {
            string state;
            string stateBrushKey;
            if (!sub.LeaderEnabled)
            {
                state = "已停止发布";
                stateBrushKey = "BrushDanger";
            }
            else if (!sub.LeaderOnline)
            {
                state = "离线";
                stateBrushKey = "BrushMuted";
            }
            else
            {
                state = "在线";
                stateBrushKey = "BrushSuccess";
            }

            return new SubscriptionRowVm
            {
                Nickname = string.IsNullOrWhiteSpace(sub.LeaderNickname) ? "未命名信号源" : sub.LeaderNickname,
                StateText = state,
                StateBrush = (Brush)FindResource(stateBrushKey),
                VolumeText = sub.VolumeMode == 1 ? "按净值等比" : $"{sub.Volume:0.00} 手",
                // 转本地时间显示
                EffectiveText = sub.EffectiveFromUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            };
        }

        /// <summary>加载我的收藏（只读）。
        /// 失败时仅在列表区提示，不影响页面其他区块、也不自动退出登录。</summary>
        private async Task LoadFavoritesAsync()
        {
            // Reentrant calls are dropped while a favorites fetch is in flight.
            if (_favLoading) return;
            _favLoading = true;
            FavToggleBtn.IsEnabled = false;
            try
            {
                var favs = await _copyApi.GetFavoritesAsync();
                if (favs == null)
                {
                    FavList.ItemsSource = null;
                    FavEmptyText.Text = "读取收藏失败，请检查网络或账号状态";
                    FavEmptyText.Visibility = Visibility.Visible;
                    return;
                }

                var rows = favs.Select(f => BuildFavoriteRow(f)).ToList();

                FavList.ItemsSource = rows;
                FavEmptyText.Text = "暂无收藏";
                FavEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                _favLoading = false;
                FavToggleBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// State and brush are chosen in the same order and colors as subscription rows: stopped,
        /// then offline, then online.
        /// </summary>
        private FavoriteRowVm BuildFavoriteRow(CopyFavoriteDto f)
        {
            string state;
            string stateBrushKey;
            if (!f.Enabled)
            {
                state = "已停止发布";
                stateBrushKey = "BrushDanger";
            }
            else if (!f.Online)
            {
                state = "离线";
                stateBrushKey = "BrushMuted";
            }
            else
            {
                state = "在线";
                stateBrushKey = "BrushSuccess";
            }
            return new FavoriteRowVm
            {
                ShareCode = f.ShareCode,
                Nickname = string.IsNullOrWhiteSpace(f.Nickname) ? "未命名信号源" : f.Nickname,
                StateText = state,
                StateBrush = (Brush)FindResource(stateBrushKey),
                WinRateText = f.HasEnoughSample ? $"{f.WinRate * 100:0.0}%" : "样本不足",
                ClosedTradesText = $"{f.ClosedTrades} 笔",
            };
        }

        /// <summary>取消收藏，成功后重新加载收藏列表。</summary>
        private async void UnfavoriteBtn_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the leader's share code, and an empty or missing code ignores the
            // click.
            if ((sender as FrameworkElement)?.Tag is not string code || code.Length == 0) return;
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            try
            {
                // A false result leaves the list unchanged and shows a toast; on success the list
                // is reloaded.
                var ok = await _copyApi.SetFavoriteAsync(code, favorite: false);
                if (!ok)
                {
                    DarkToast.Info("取消收藏失败，请检查网络");
                    return;
                }
                await LoadFavoritesAsync();
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        private async Task RefreshPhoneBindingAsync()
        {
            // Captures this query's number before awaiting so a slower, older response cannot
            // overwrite a newer status.
            var version = ++_phoneBindingRefreshVersion;
            PhoneBindingBtn.IsEnabled = false;
            PhoneBindingBtn.ToolTip = "正在查询手机号绑定状态";

            var hasVerifiedPhone = await _client.GetPhoneBindingStatusAsync();
            // Another query or a successful binding dialog ran meanwhile, so this result is stale
            // and discarded.
            if (version != _phoneBindingRefreshVersion)
            {
                return;
            }

            SetPhoneBindingStatus(hasVerifiedPhone);
        }

        /// <summary>
        /// True offers a reset, false offers binding, and null leaves the button disabled with a
        /// hint to refresh.
        /// </summary>
        private void SetPhoneBindingStatus(bool? hasVerifiedPhone)
        {
            _hasVerifiedPhone = hasVerifiedPhone;
            PhoneBindingBtn.Content = hasVerifiedPhone switch
            {
                true => "重置手机号",
                false => "绑定手机号",
                _ => "手机号管理",
            };
            PhoneBindingBtn.IsEnabled = hasVerifiedPhone.HasValue;
            PhoneBindingBtn.ToolTip = hasVerifiedPhone.HasValue
                ? null
                : "无法获取手机号绑定状态，请点击刷新";
        }

        private async void PhoneBindingBtn_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing while the status is unknown, since the dialog needs to know whether it
            // is binding or resetting.
            if (_hasVerifiedPhone is not { } hasVerifiedPhone)
            {
                return;
            }

            var win = new PhoneBindingWindow(_client, hasVerifiedPhone)
            {
                Owner = Window.GetWindow(this),
            };
            // A true dialog result is taken as proof of a verified phone, so the status is set
            // directly without a server query.
            if (win.ShowDialog() == true)
            {
                // Invalidates any query still in flight so it cannot replace the status set on the
                // next line.
                _phoneBindingRefreshVersion++;
                SetPhoneBindingStatus(true);
                DarkToast.Info(hasVerifiedPhone ? "手机号已重置" : "手机号已绑定");
            }
            else
            {
                // On cancel or failure the status is queried again, since the dialog may have
                // changed it.
                await RefreshPhoneBindingAsync();
            }
        }

        private void ChangePasswordBtn_Click(object sender, RoutedEventArgs e)
        {
            var win = new ChangePasswordWindow(_client, false)
            {
                Owner = Window.GetWindow(this),
            };
            win.ShowDialog();
        }

        private async void RechargeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Billing is refreshed first so the activation check uses current server data.
            await _billing.RefreshAsync(force: true);
            if (!_billing.IsActivated)
            {
                DarkDialog.Warn("请先使用激活码激活后再充值。", "未激活", Window.GetWindow(this));
                return;
            }
            var win = new RechargeWindow(_client) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
            // The header is refreshed only when the recharge window reports that a recharge
            // happened.
            if (win.Recharged) await RefreshAsync();
        }

        private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
        {
            // Opened in activation mode; a true dialog result triggers a header refresh so the VIP
            // display updates.
            var win = new ActivateWindow(_client, false) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true)
            {
                DarkToast.Success("激活成功，VIP 已生效。");
                await RefreshAsync();
            }
        }

        /// <summary>VIP 续期：复用激活码弹窗（续期模式），到期时间在剩余天数上累加</summary>
        private async void RenewBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same dialog in renewal mode; the header is refreshed only on success.
            var win = new ActivateWindow(_client, renewal: true) { Owner = Window.GetWindow(this) };
            if (win.ShowDialog() == true)
            {
                DarkToast.Success("续费成功，VIP 有效期已累加。");
                await RefreshAsync();
            }
        }

        private async void LogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            // 退出登录会整体退出重开，是破坏性动作，二次确认
            if (!DarkDialog.Confirm(
                    "确认退出登录？\n应用将关闭，下次启动需要重新登录。",
                    "退出登录", Window.GetWindow(this), "退出登录", "取消",
                    danger: true))
                return;

            // Disabled after confirmation so the logout cannot be started twice.
            LogoutBtn.IsEnabled = false;
            try
            {
                // The server call is awaited, but any exception is swallowed so the local sign-out
                // still runs.
                await _client.LogoutAsync();
            }
            catch { /* 即使吊销失败也强制本地退出 */ }

            // Stored credentials are cleared whatever the server call did.
            _settings.Auth.Token = "";
            _settings.Auth.Username = "";
            _settings.Auth.ExpiresAt = null;
            // A save failure is ignored; the app shuts down either way.
            try { _settings.Save(); } catch { }

            Application.Current.Shutdown();
        }
    }
}
