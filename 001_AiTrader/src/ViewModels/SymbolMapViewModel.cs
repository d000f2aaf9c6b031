/*
 * Keeps a per-account table that maps leader symbols to local broker symbols, backed by a
 * repository and by a supplier of the local symbol table. Add, remove and seed operations write
 * through the repository and then reload Items from it. Edits to a single row are saved at once
 * through that row's Edited callback. AvailableSymbols is derived from the local table plus the
 * symbols the map already uses, and it is patched in place rather than rebuilt. Outcomes and
 * validation failures are reported through StatusText.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Data;

namespace AiTrader.ViewModels;

/// <summary>「品种映射」分区 — 带单品种到本地经纪商品种的映射。
/// 本地品种表来自 SymbolTablePoller；库内记录为 (account_key, leader_symbol)，
/// 查找按 CopySymbolMatch.Normalize 一致口径。</summary>
public sealed class SymbolMapViewModel : INotifyPropertyChanged
{
    private readonly CopySymbolMapRepository _repo;
    private readonly string _accountKey;
    private readonly Func<List<BrokerSymbol>> _symbolsProvider;
    private readonly Func<CancellationToken, Task>? _refresh;
    /// <summary>
    /// While this is true, Persist returns without writing; bulk edits use it and then save each
    /// row themselves afterwards.
    /// </summary>
    private bool _suppressPersist;

    /// <summary>
    /// Adapts a SymbolTablePoller: its Cached list serves as the symbol table, and RequestAsync
    /// serves as the refresh action.
    /// </summary>
    public SymbolMapViewModel(CopySymbolMapRepository repo, string accountKey, SymbolTablePoller symbols)
        : this(repo, accountKey, () => symbols.Cached, ct => symbols.RequestAsync(ct))
    {
    }

    public SymbolMapViewModel(CopySymbolMapRepository repo, string accountKey,
        Func<List<BrokerSymbol>> symbolsProvider, Func<CancellationToken, Task>? refresh = null)
    {
        _repo = repo;
        _accountKey = accountKey ?? "";
        _symbolsProvider = symbolsProvider;
        _refresh = refresh;
        // Items must load before the candidate list, because ReloadAvailableSymbols also keeps the
        // local symbols that rows already use.
        ReloadItems();
        ReloadAvailableSymbols();
    }

    public ObservableCollection<SymbolMapItem> Items { get; } = new();

    /// <summary>本地经纪商品种下拉候选：首项空白清除映射，其余取品种表 name（按 Ordinal 去重）。
    /// AddOrUpdate 保存前仍校验必须来自本机品种表。</summary>
    public ObservableCollection<string> AvailableSymbols { get; } = new();

    private string _statusText = "";
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public bool IsRefreshing { get => _isRefreshing; private set => Set(ref _isRefreshing, value); }

    /// <summary>「下载信号源」成功后把服务器带单品种补进映射表：已有行若尚未记录原样写法则补记；
    /// 新品种逐个调 SuggestFor，名称一致或去后缀后一致的预填建议，否则本地品种留空。
    /// 既有行的映射一律保留，绝不覆盖。</summary>
    public int SeedLeaderSymbols(IEnumerable<string>? leaderSymbols)
    {
        // Makes two passes over the input: the first only records the exact spelling on existing
        // rows, and the second adds rows for new symbols. The key set is captured before both
        // passes and grows during the second, so inputs whose normalized keys match, ignoring
        // case, produce one row.
        if (leaderSymbols is null) return 0;
        var existing = new HashSet<string>(
            Items.Select(i => CopySymbolMatch.Normalize(i.LeaderSymbol)),
            StringComparer.OrdinalIgnoreCase);
        var enrichedDisplays = false;
        foreach (var raw in leaderSymbols)
        {
            var symbol = (raw ?? "").Trim();
            if (symbol.Length == 0) continue;
            var key = CopySymbolMatch.Normalize(symbol);
            var existingItem = Items.FirstOrDefault(i =>
                string.Equals(CopySymbolMatch.Normalize(i.LeaderSymbol), key, StringComparison.OrdinalIgnoreCase));
            // Only touches rows with no recorded spelling, and only when the incoming text differs
            // from the stored leader symbol. The row's local symbol, follow flag and deviation are
            // written back unchanged.
            if (existingItem is { RawDisplay.Length: 0 } && symbol != existingItem.LeaderSymbol)
            {
                _repo.Upsert(_accountKey, existingItem.LeaderSymbol, existingItem.LocalSymbol,
                    existingItem.Followed, existingItem.MaxDeviationPoints, symbol);
                enrichedDisplays = true;
            }
        }

        var added = 0;
        foreach (var raw in leaderSymbols)
        {
            var symbol = (raw ?? "").Trim();
            if (symbol.Length == 0) continue;
            var key = CopySymbolMatch.Normalize(symbol);
            // Skips empty normalized keys and keys already present; Add returning false marks a
            // duplicate, including one repeated within this same input.
            if (key.Length == 0 || !existing.Add(key)) continue;
            SymbolCandidate? suggestion = SuggestFor(symbol).FirstOrDefault();
            // Only the top candidate is considered, and only an Exact or Normalized match is
            // prefilled. A weaker match leaves the local symbol blank for the user to choose.
            var local = suggestion is { Confidence: SymbolMatchConfidence.Exact or SymbolMatchConfidence.Normalized }
                ? suggestion.Name
                : "";
            // New rows start followed with the repository default deviation, and no display
            // spelling is passed here.
            _repo.Upsert(_accountKey, symbol, local, true, CopySymbolMapRepository.DefaultDeviationPoints);
            added++;
        }
        // Reloads once at the end so the rows reflect both passes. The return value counts only
        // new rows, not enriched ones.
        if (added > 0 || enrichedDisplays)
            ReloadItems();
        if (added > 0)
            StatusText = $"已为 {added} 个信号源品种补齐映射行，请核对本地品种后使用";
        return added;
    }

    // 一键全选：全勾 true / 全不勾 false / 混合 null；空表为 false。
    public bool? SelectAllState
    {
        // For example, three rows with two followed gives null, the mixed state. Assigning null is
        // ignored because it names no target value.
        get => Items.Count == 0 ? false : (Items.All(i => i.Followed) ? true : Items.All(i => !i.Followed) ? false : null);
        set
        {
            if (value is null) return;
            SetAllFollowed(value.Value);
        }
    }

    /// <summary>一键全勾/全不勾：先静默批量改 Followed，再逐行落库。</summary>
    public void SetAllFollowed(bool followed)
    {
        // SetQuiet changes fields without calling Edited, and this flag also keeps Persist idle
        // during the loop. The finally block restores the flag even if a row throws, so the next
        // loop saves each row once.
        _suppressPersist = true;
        try
        {
            foreach (var item in Items)
                item.SetQuiet(followed, item.LocalSymbol, item.MaxDeviationPoints);
        }
        finally
        {
            _suppressPersist = false;
        }
        foreach (var item in Items)
            Persist(item);
        StatusText = followed ? "已勾选全部品种" : "已取消全部勾选";
        NotifySelection();
    }

    /// <summary>已勾选且本地品种非空的数量。</summary>
    public int FollowedCount => Items.Count(i => i.Followed && i.LocalSymbol.Length > 0);

    /// <summary>「刷新品种表」按钮：按需请求重推品种表，收齐后重建候选并提示已刷新
    /// （品种数除去候选首项空白）。</summary>
    public async Task RefreshSymbolsAsync(CancellationToken ct = default)
    {
        // Without a refresh action, it only rebuilds candidates from the current table and leaves
        // IsRefreshing and StatusText untouched.
        if (_refresh is null)
        {
            ReloadAvailableSymbols();
            return;
        }
        IsRefreshing = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the collection and status
            // updates below run where the caller started.
            await _refresh(ct).ConfigureAwait(true);
            ReloadAvailableSymbols();
            // A count of one means only the leading blank entry exists; four entries, for example,
            // report three symbols.
            StatusText = AvailableSymbols.Count <= 1
                ? "未获取到品种表，请确认 MT5 已加载 EA"
                : $"品种表已刷新，共 {AvailableSymbols.Count - 1} 个可交易品种";
        }
        catch (Exception ex)
        {
            // Failures, including cancellation through ct, become status text instead of
            // propagating. The finally block clears IsRefreshing either way.
            StatusText = "刷新品种表失败: " + ex.Message;
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    /// <summary>解析已声明品种文本：逗号/全角逗号分隔，去空白、去空项，并剔除「不限」。</summary>
    public static IEnumerable<string> ParseDeclaredSymbols(string? text)
    {
        // For example, "EURUSD， XAUUSD,," yields EURUSD and XAUUSD, and an entry exactly equal to
        // the Unlimited token is dropped. The query is lazy and runs when enumerated.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        var parts = text.Split(new[] { ',', '，' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return from p in parts where p != Unlimited select p;
    }

    private const string TableNotReady = "品种表未就绪，已按输入保存，请连接 MT5 后复核";

    // 表示不限品种的字面 token。
    private const string Unlimited = "不限";

    /// <summary>某带单品种的候选映射。</summary>
    public List<SymbolCandidate> SuggestFor(string leaderSymbol)
        => SymbolMatcher.Suggest(leaderSymbol ?? "", _symbolsProvider());

    /// <summary>匹配置信度的界面提示（Exact/Normalized/Prefix 才返回提示）。</summary>
    public string HintFor(SymbolMatchConfidence confidence) => confidence switch
    {
        SymbolMatchConfidence.Exact => "名称一致",
        SymbolMatchConfidence.Normalized => "去后缀后一致",
        SymbolMatchConfidence.Prefix => "名称相近，请人工确认",
        _ => "",
    };

    /// <summary>
    /// Validates first, and every rejection returns false before any write. On success it upserts
    /// and reloads the rows.
    /// </summary>
    public bool AddOrUpdate(string leaderSymbol, string localSymbol)
    {
        var leader = (leaderSymbol ?? "").Trim();
        var local = (localSymbol ?? "").Trim();
        if (leader.Length == 0)
        {
            StatusText = "带单品种不能为空";
            return false;
        }
        var leaderKey = CopySymbolMatch.Normalize(leader);
        if (leaderKey.Length == 0)
        {
            StatusText = "带单品种 " + leader + " 不是有效的品种名";
            return false;
        }
        // 本地品种填写了就校验必须来自本机的品种表；品种表未就绪时无法校验，按原样保存。
        // 本地品种留空则品种暂不跟单，始终允许保存。
        if (local.Length > 0)
        {
            var symbols = _symbolsProvider();
            if (symbols.Count > 0)
            {
                // Matching ignores case, and the saved value takes the table's spelling: input
                // eurusd against the table entry EURUSD saves EURUSD.
                var hit = symbols.FirstOrDefault(s => string.Equals(s.Name, local, StringComparison.OrdinalIgnoreCase));
                if (hit is null)
                {
                    StatusText = "本地经纪商没有品种 " + local + "，请从下拉列表中选择";
                    return false;
                }
                if (!hit.Tradable)
                {
                    StatusText = "品种 " + hit.Name + " 当前禁止交易，不能作为跟单目标";
                    return false;
                }
                local = hit.Name;
                StatusText = "已保存映射：" + leader + " → " + local;
            }
            else
            {
                StatusText = TableNotReady;
            }
        }
        else
        {
            StatusText = leader + " 的本地品种已清空，该品种暂不跟单";
        }
        // The row is found by normalized key, so a differently written leader updates the same
        // row. That row's follow flag and deviation carry over. A new row starts followed with the
        // default deviation.
        var existing = Items.FirstOrDefault(i =>
            string.Equals(CopySymbolMatch.Normalize(i.LeaderSymbol), leaderKey, StringComparison.OrdinalIgnoreCase));
        _repo.Upsert(_accountKey, leader, local,
            existing?.Followed ?? true, existing?.MaxDeviationPoints ?? CopySymbolMapRepository.DefaultDeviationPoints);
        ReloadItems();
        return true;
    }

    public void Remove(SymbolMapItem? item)
    {
        if (item is null) return;
        // Deletes by the stored leader symbol. The item object still holds its values after the
        // reload, so the message reads LeaderDisplay from it.
        _repo.Delete(_accountKey, item.LeaderSymbol);
        ReloadItems();
        StatusText = "已删除映射：" + item.LeaderDisplay;
    }

    /// <summary>勾选/偏差/本地品种编辑后即时落库；批量静默修改期间跳过。</summary>
    private void Persist(SymbolMapItem item)
    {
        // Write failures are caught and shown in StatusText. The in-memory row keeps the edited
        // value, so the screen may differ from storage until the next reload.
        if (_suppressPersist)
            return;
        try
        {
            _repo.Upsert(_accountKey, item.LeaderSymbol, item.LocalSymbol,
                item.Followed, item.MaxDeviationPoints, item.RawDisplay);
        }
        catch (Exception ex)
        {
            StatusText = "保存映射失败: " + ex.Message;
        }
    }

    /// <summary>
    /// This is the Edited callback for every row: it saves the row and refreshes the select-all
    /// state and count, since a changed flag or local symbol can change both.
    /// </summary>
    private void OnItemEdited(SymbolMapItem item)
    {
        Persist(item);
        NotifySelection();
    }

    private void NotifySelection()
    {
        OnPropertyChanged(nameof(SelectAllState));
        OnPropertyChanged(nameof(FollowedCount));
    }

    private void ReloadItems()
    {
        // Old rows are detached from Edited before clearing, so later changes to them are not
        // saved. New rows receive values through SetQuiet before Edited is attached, so loading
        // writes nothing back.
        foreach (var item in Items) item.Edited = null;
        Items.Clear();
        foreach (var r in _repo.List(_accountKey))
        {
            var item = new SymbolMapItem
            {
                LeaderSymbol = r.LeaderSymbol,
                LeaderDisplay = r.LeaderDisplay,
            };
            item.SetQuiet(r.Followed, r.LocalSymbol, r.MaxDeviationPoints);
            item.Edited = OnItemEdited;
            Items.Add(item);
        }
        NotifySelection();
    }

    /// <summary>下拉显示品种表中可交易的 name；映射里已有但表上没有的品种照样保留，避免丢映射。</summary>
    private void ReloadAvailableSymbols()
    {
        // Takes only tradable, non-blank names from the table, plus local symbols already used in
        // rows. Deduplication is case-sensitive while sorting ignores case, so EURUSD and eurusd
        // would both appear.
        var fromTable = _symbolsProvider()
            .Where(s => s.Tradable && !string.IsNullOrWhiteSpace(s.Name))
            .Select(s => s.Name);
        var fromMap = Items.Select(i => i.LocalSymbol).Where(s => s.Length > 0);
        var valid = fromTable.Concat(fromMap).Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

        // 增量更新 AvailableSymbols（整体重建会让编辑中的下拉闪烁）：移除已不存在的项，
        // 按目标顺序补齐；首项始终为空白。
        var wanted = new List<string> { "" };
        wanted.AddRange(valid);
        var wantedSet = new HashSet<string>(wanted, StringComparer.Ordinal);
        // Removal runs backwards so RemoveAt does not shift indexes still to be visited; then each
        // target position missing its name gets an insert. For example, with current blank, A, C
        // and target blank, B, C, A is removed, B is inserted at index 1, and C already matches.
        for (var i = AvailableSymbols.Count - 1; i >= 0; i--)
            if (!wantedSet.Contains(AvailableSymbols[i]))
                AvailableSymbols.RemoveAt(i);
        for (var i = 0; i < wanted.Count; i++)
            if (i >= AvailableSymbols.Count || !string.Equals(AvailableSymbols[i], wanted[i], StringComparison.Ordinal))
                AvailableSymbols.Insert(i, wanted[i]);
        // Raises LocalSymbol on every row so bound selectors re-match their value against the
        // changed candidates.
        foreach (var item in Items)
            item.RaiseLocalSymbolChanged();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool _isRefreshing;

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, which lets callers skip their
    /// own follow-up work.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

/// <summary>单条映射：带单品种 → {本地经纪商品种, 勾选, 偏差}。
/// 字段经属性修改时回调 Edited 落库。</summary>
public sealed class SymbolMapItem : INotifyPropertyChanged
{
    /// <summary>
    /// Holds the stored exact spelling, where empty means none was recorded. SeedLeaderSymbols
    /// checks this through RawDisplay before filling it.
    /// </summary>
    private readonly string _leaderDisplay = "";

    public string LeaderSymbol { get; init; } = "";

    /// <summary>展示值：带单品种的原样写法；未记录时回退源品种。</summary>
    public string LeaderDisplay
    {
        get => _leaderDisplay.Length > 0 ? _leaderDisplay : LeaderSymbol;
        init => _leaderDisplay = value ?? "";
    }

    /// <summary>库内原样写法；为空表示未记录。</summary>
    internal string RawDisplay => _leaderDisplay;

    private bool _followed = true;
    public bool Followed
    {
        get => _followed;
        // Edited fires only when Set reports a real change, so assigning the same value saves
        // nothing.
        set { if (Set(ref _followed, value)) Edited?.Invoke(this); }
    }

    private string _localSymbol = "";
    public string LocalSymbol
    {
        get => _localSymbol;
        set
        {
            // Null is ignored rather than stored, which keeps LocalSymbol non-null for the Length
            // checks made elsewhere.
            if (value is null) return;
            if (Set(ref _localSymbol, value)) Edited?.Invoke(this);
        }
    }

    private int _maxDeviationPoints = CopySymbolMapRepository.DefaultDeviationPoints;
    public int MaxDeviationPoints
    {
        get => _maxDeviationPoints;
        // Negative input is clamped before the comparison: -5 stores 0, and if the field already
        // holds 0, nothing fires.
        set { if (Set(ref _maxDeviationPoints, value < 0 ? 0 : value)) Edited?.Invoke(this); }
    }

    /// <summary>静默字段写入：不触发 Edited，由外层负责落库。</summary>
    internal void SetQuiet(bool followed, string localSymbol, int deviation)
    {
        // Raises change events for all three properties so bindings refresh. It clamps a negative
        // deviation to 0 like the setter and turns a null local symbol into empty.
        _followed = followed;
        _localSymbol = localSymbol ?? "";
        _maxDeviationPoints = deviation < 0 ? 0 : deviation;
        OnPropertyChanged(nameof(Followed));
        OnPropertyChanged(nameof(LocalSymbol));
        OnPropertyChanged(nameof(MaxDeviationPoints));
    }

    internal void RaiseLocalSymbolChanged() => OnPropertyChanged(nameof(LocalSymbol));

    /// <summary>
    /// Set by ReloadItems and cleared before rows are discarded; while it is null, edits to the row
    /// are not saved.
    /// </summary>
    internal Action<SymbolMapItem>? Edited { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
