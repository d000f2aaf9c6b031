/*
 * Loads a list of trading accounts and, for the selected account, period and date range, fetches
 * grouped profit-and-loss statistics and publishes them as bindable properties and read-only
 * collections. Every load runs through LoadAsync. It cancels the previous load and stamps the new
 * one with a generation number and the session key. After each await it asks IsCurrentRequest, so
 * results from a superseded load, a changed session or a disposed instance are dropped. Setters
 * start reloads only after a load has passed the session check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AiTrader.Services;

namespace AiTrader.ViewModels;

public sealed class ProfitLossViewModel :
    System.ComponentModel.INotifyPropertyChanged,
    System.IDisposable
{
    /// <summary>
    /// Read at each account-list refresh; the returned account is added as a placeholder entry when
    /// the server list lacks it.
    /// </summary>
    private readonly Func<long> _currentAccount;
    private readonly Func<string> _sessionKey;
    /// <summary>
    /// Snapshot of _sessionKey taken at construction and on reset; any later mismatch with the live
    /// key clears all state.
    /// </summary>
    private string _session;
    private readonly ObservableCollection<ProfitLossAccountDto> _accounts = [];
    private readonly ObservableCollection<ProfitLossGroupRow> _groups = [];
    private bool _disposed;
    private readonly Func<long, CancellationToken, Task<List<ProfitLossAccountDto>>> _getAccounts;
    private readonly Func<long?, string, DateOnly, DateOnly, CancellationToken,
        Task<ProfitLossResponseDto>> _getStats;
    /// <summary>
    /// Optional step run on each response before it is applied; its failure only produces a
    /// warning, not a failed load.
    /// </summary>
    private readonly Func<ProfitLossResponseDto,
        IReadOnlyList<ProfitLossAccountDto>, CancellationToken, Task>? _fillLocalPercentages;
    private ProfitLossAccountDto? _selectedAccount;
    private ProfitLossResponseDto? _lastData;
    private CancellationTokenSource? _loadCancellation;
    /// <summary>
    /// Bumped by every load, reset and dispose; a load whose captured value no longer matches
    /// treats its results as stale.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set while the account list is rebuilt, so assigning SelectedAccount there does not start a
    /// nested reload.
    /// </summary>
    private bool _suppressSelection;
    /// <summary>
    /// False until a load passes the session check, and again after ResetSession; gates the
    /// automatic reloads in the setters.
    /// </summary>
    private bool _entered;
    /// <summary>
    /// While false, ReloadAsync also refetches the account list.
    /// </summary>
    private bool _hasAccounts;
    private string _period = "day";
    /// <summary>
    /// Default range runs from the Unix epoch date to today, covering all history.
    /// </summary>
    private DateTime? _from = DateTime.UnixEpoch.Date;
    private DateTime? _to = DateTime.Today;
    /// <summary>
    /// Becomes true once either date is set; a Period change keeps the range only while this holds
    /// and the range is valid.
    /// </summary>
    private bool _customDates;
    private bool _isLoading;
    private string _errorText = "";
    private string _lastSuccessText = "暂无成功读取记录";

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public ReadOnlyObservableCollection<ProfitLossAccountDto> Accounts { get; }
    public ReadOnlyObservableCollection<ProfitLossGroupRow> Groups { get; }
    public ICommand RefreshCommand { get; }
    public ICommand RetryCommand { get; }

    public ProfitLossAccountDto? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // Reference comparison, so a new instance with the same account number still counts as
            // a change and reloads.
            if (ReferenceEquals(_selectedAccount, value)) return;
            _selectedAccount = value;
            OnPropertyChanged();
            // During the list rebuild or before the first load, only the notification is raised.
            if (_suppressSelection || !_entered) return;
            _ = ReloadAsync();
        }
    }

    public string Period
    {
        get => _period;
        set
        {
            // Anything other than "month", null included, becomes "day"; for example "week" yields
            // "day".
            var next = value == "month" ? "month" : "day";
            if (!Set(ref _period, next)) return;
            var today = DateTime.Today;
            // Falls back to the default range unless both dates were set by the user and from is
            // not after to.
            if (!_customDates || !_from.HasValue || !_to.HasValue ||
                _from.Value > _to.Value)
            {
                _customDates = false;
                _from = DateTime.UnixEpoch.Date;
                _to = today;
            }

            NotifyDates();
            OnPropertyChanged(nameof(IsDay));
            OnPropertyChanged(nameof(IsMonth));
            if (_entered) _ = ReloadAsync();
        }
    }

    public bool IsDay
    {
        get => Period == "day";
        // Setting false does nothing; only the radio option being switched on changes Period.
        set { if (value) Period = "day"; }
    }

    public bool IsMonth
    {
        get => Period == "month";
        set { if (value) Period = "month"; }
    }

    public DateTime? FromDate
    {
        get => _from;
        set
        {
            // The time part is dropped before comparing, so the same day with another time does
            // not reload. Null is stored and counts as custom; the next load then reports an
            // invalid range.
            if (!Set(ref _from, value?.Date))
                return;
            _customDates = true;
            if (_entered) _ = ReloadAsync();
        }
    }

    public DateTime? ToDate
    {
        get => _to;
        set
        {
            if (!Set(ref _to, value?.Date))
                return;
            _customDates = true;
            if (_entered) _ = ReloadAsync();
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (!Set(ref _isLoading, value)) return;
            OnPropertyChanged(nameof(EmptyText));
        }
    }

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (!Set(ref _errorText, value)) return;
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(EmptyText));
        }
    }

    public bool HasError => ErrorText.Length > 0;
    public bool HasGroups => Groups.Count > 0;

    public string LastSuccessText
    {
        get => _lastSuccessText;
        private set => Set(ref _lastSuccessText, value);
    }

    /// <summary>
    /// Describes the last successful response rather than the current selections, so it matches the
    /// rows on screen until the next success.
    /// </summary>
    public string ResultScopeText => _lastData == null
        ? ""
        : $"MT5 {_lastData.Mt5Account} · {(_lastData.Period == "day" ? "按日" : "按月")} · "
          + $"{_lastData.From:yyyy-MM-dd} 至 {_lastData.To:yyyy-MM-dd}";

    /// <summary>
    /// Blank while loading or while error text is set; otherwise tells "no account" apart from "no
    /// data".
    /// </summary>
    public string EmptyText => HasError || IsLoading
        ? ""
        : SelectedAccount == null
            ? "暂无可统计账户"
            : "暂无统计数据";

    public ProfitLossViewModel(
        Func<long> currentAccount,
        Func<long, CancellationToken, Task<List<ProfitLossAccountDto>>> getAccounts,
        Func<long?, string, DateOnly, DateOnly, CancellationToken,
            Task<ProfitLossResponseDto>> getStats,
        Func<string>? sessionKey = null,
        Func<ProfitLossResponseDto, IReadOnlyList<ProfitLossAccountDto>,
            CancellationToken, Task>? fillLocalPercentages = null)
    {
        _currentAccount = currentAccount;
        _getAccounts = getAccounts;
        _getStats = getStats;
        _fillLocalPercentages = fillLocalPercentages;
        // Without a provider the key is a fixed non-empty string, so the session never changes and
        // the login check always passes.
        _sessionKey = sessionKey ?? (() => "local-session");
        _session = _sessionKey();
        Accounts = new(_accounts);
        Groups = new(_groups);
        RefreshCommand = new AsyncRelayCommand(_ => ReloadAsync(), null);
        RetryCommand = new AsyncRelayCommand(_ => ReloadAsync(), null);
    }

    /// <summary>
    /// Binds the delegates to the API client; the session key is read from the client on each
    /// check, so a login change there resets this view model.
    /// </summary>
    public ProfitLossViewModel(
        CopyTradingApiClient api,
        Func<long> currentAccount,
        Func<ProfitLossResponseDto, IReadOnlyList<ProfitLossAccountDto>,
            CancellationToken, Task>? fillLocalPercentages = null)
        : this(
            currentAccount,
            (account, ct) => api.GetProfitLossAccountsAsync(account, ct),
            (account, period, from, to, ct) => api.GetProfitLossAsync(account, period, from, to, ct),
            () => api.SessionKey,
            fillLocalPercentages)
    {
    }

    /// <summary>
    /// Entering always refetches the account list.
    /// </summary>
    public Task EnterAsync() => LoadAsync(refreshAccounts: true);

    public Task ReloadAsync() => LoadAsync(refreshAccounts: !_hasAccounts);

    private async Task LoadAsync(bool refreshAccounts)
    {
        if (_disposed) return;
        // A changed session clears everything and forces the account list to be fetched again.
        if (_session != _sessionKey())
        {
            ResetSession();
            refreshAccounts = true;
        }
        // Returns before _entered is set, so setters stay inert until a session exists.
        if (string.IsNullOrEmpty(_session)) { ErrorText = "请先登录"; return; }

        _entered = true;
        // The earlier load sees its source cancelled and discards its results in IsCurrentRequest.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        var cts = _loadCancellation = new CancellationTokenSource();
        var generation = ++_generation;
        var session = _session;
        // Checked after the generation bump, so an invalid range still cancels any load in flight
        // and sends no request.
        if (!_from.HasValue || !_to.HasValue || _from > _to) { IsLoading = false; ErrorText = "起止日期无效"; return; }
        IsLoading = true;
        try
        {
            if (refreshAccounts)
            {
                var current = _currentAccount();
                // The first refresh prefers the current account; later refreshes keep the user's
                // choice by number. Zero matches nothing because zero is filtered out.
                var preferred = _hasAccounts ? (SelectedAccount?.Mt5Account ?? 0) : current;
                var accounts = await _getAccounts(current, cts.Token).ConfigureAwait(true);
                if (!IsCurrentRequest(cts, generation, session))
                    return;
                if (accounts == null)
                    throw new InvalidOperationException("账号列表读取失败");
                _suppressSelection = true;
                try
                {
                    _accounts.Clear();
                    // Drops non-positive numbers, keeps the first of each duplicate, and sorts
                    // current entries first, then by number. Example: [7, 3 current, 7, 0] becomes
                    // [3, 7].
                    foreach (var account in accounts
                                 .Where(x => x.Mt5Account > 0)
                                 .DistinctBy(x => x.Mt5Account)
                                 .OrderByDescending(x => x.IsCurrent)
                                 .ThenBy(x => x.Mt5Account))
                        _accounts.Add(account);
                    // Keeps the current account selectable even when the server omits it; it is
                    // appended after the sorted entries.
                    if (current > 0 && !_accounts.Any(x => x.Mt5Account == current))
                        _accounts.Add(new ProfitLossAccountDto
                        {
                            Mt5Account = current,
                            IsCurrent = true
                        });
                    SelectedAccount = _accounts.FirstOrDefault(x => x.Mt5Account == preferred)
                        ?? _accounts.FirstOrDefault(x => x.Mt5Account == current)
                        ?? _accounts.FirstOrDefault();
                    _hasAccounts = _accounts.Count > 0;
                }
                finally
                {
                    _suppressSelection = false;
                }
            }

            var mt5 = SelectedAccount?.Mt5Account;
            // Covers both null and non-positive numbers; clears the shown result instead of
            // calling the server.
            if (mt5 is not > 0)
            {
                _lastData = null;
                _groups.Clear();
                ErrorText = "";
                LastSuccessText = "暂无成功读取记录";
                NotifyAll();
                return;
            }

            var selectedMt5Account = SelectedAccount!.Mt5Account;
            var data = await _getStats(selectedMt5Account, Period,
                DateOnly.FromDateTime(_from!.Value),
                DateOnly.FromDateTime(_to!.Value), cts.Token)
                .ConfigureAwait(true);
            if (!IsCurrentRequest(cts, generation, session))
                return;
            if (data == null)
                throw new InvalidOperationException("服务端未返回统计结果");
            // Rejects a response for another account, which would otherwise be shown under the
            // wrong selection.
            if (data.Mt5Account != selectedMt5Account)
                throw new InvalidOperationException("统计结果与所选账号不一致");
            var percentageWarning = "";
            if (_fillLocalPercentages != null)
            {
                try
                {
                    // Passes a copy of the accounts, so the callback sees a fixed snapshot.
                    await _fillLocalPercentages(data, _accounts.ToArray(), cts.Token)
                        .ConfigureAwait(true);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception)
                {
                    percentageWarning = "日初余额读取失败，暂无法计算百分比";
                }

                if (!IsCurrentRequest(cts, generation, session))
                    return;
            }

            Apply(data);
            // Clears any earlier error, or shows the percentage warning alongside the new rows.
            ErrorText = percentageWarning;
            LastSuccessText = $"最近读取：{data.ReadAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures of stale loads are ignored. A first failure shows the exception message;
            // later failures keep the previous groups on screen.
            if (!IsCurrentRequest(cts, generation, session))
                return;
            ErrorText = _lastData == null
                ? $"盈亏统计读取失败：{ex.Message}"
                : "刷新失败，已保留上次成功结果";
        }
        finally
        {
            // Only the current load clears the flag, so a superseded load cannot hide the
            // indicator of the newer one.
            if (IsCurrentRequest(cts, generation, session))
                IsLoading = false;
        }
    }

    private void Apply(ProfitLossResponseDto data)
    {
        _lastData = data;
        _groups.Clear();
        // Rows are rebuilt from scratch with the response's own period.
        foreach (var group in data.Groups) _groups.Add(new ProfitLossGroupRow(group, data.Period));
        NotifyAll();
    }

    private void NotifyAll()
    {
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(ResultScopeText));
        OnPropertyChanged(nameof(IsDay));
        OnPropertyChanged(nameof(IsMonth));
    }

    private void NotifyDates()
    {
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));
    }

    private bool Set<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Default equality; for strings this compares values, so equal text raises no
        // notification.
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(
        [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    /// <summary>
    /// Bumping the generation and cancelling makes any load in flight discard its results. Period
    /// and dates are reset through their fields, and SelectedAccount is cleared while _entered is
    /// false, so nothing reloads.
    /// </summary>
    public void ResetSession()
    {
        _generation++;
        _loadCancellation?.Cancel();
        _session = _sessionKey();
        _entered = false;
        _hasAccounts = false;
        _lastData = null;
        _groups.Clear();
        _accounts.Clear();
        SelectedAccount = null;
        _period = "day";
        _from = DateTime.UnixEpoch.Date;
        _to = DateTime.Today;
        _customDates = false;
        ErrorText = "";
        LastSuccessText = "暂无成功读取记录";
        IsLoading = false;
        OnPropertyChanged(nameof(Period));
        NotifyDates();
        NotifyAll();
    }

    /// <summary>
    /// Afterwards every LoadAsync returns at once, and the generation bump makes loads in flight
    /// drop their results.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _generation++;
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
    }

    private bool IsCurrentRequest(CancellationTokenSource cts, int generation, string session)
    {
        // A session change found here resets state, which bumps the generation, so the check below
        // then fails.
        if (_session != _sessionKey())
            ResetSession();
        return !_disposed && session == _session && generation == _generation
               && !cts.IsCancellationRequested;
    }
}
