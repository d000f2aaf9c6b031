/*
 * Loads the accounts tied to the current MT5 account, picks one, fetches that account's
 * performance snapshot and turns it into bindable collections and formatted text. Data comes
 * through three injected delegates, so the view model never talks to the network itself. Setting
 * SelectedAccount starts a load unless _suppressSelection is set; the loaders raise that flag
 * while they assign the selection themselves, so their own assignments never start a second load.
 * _lastSuccessfulAccount records whose data is on screen, and a failed load puts the selection
 * back to it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using AiTrader.Services;
using AiTrader.Views.Controls;

namespace AiTrader.ViewModels;

/// <summary>
/// Apply only passes "Neutral", "Positive" or "Negative" as Tone.
/// </summary>
public sealed record PersonalPerformanceMetric(string Label, string Value, string Tone);

public sealed class PersonalPerformanceViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<long> _currentAccount;
    private readonly Func<long, CancellationToken, Task<List<PersonalPerformanceAccountDto>?>> _getAccounts;
    private readonly Func<long, CancellationToken, Task<PersonalPerformanceResponseDto?>> _getPerformance;
    private readonly ObservableCollection<PersonalPerformanceAccountDto> _accounts = [];
    private PersonalPerformanceAccountDto? _selectedAccount;
    /// <summary>
    /// Set only after a snapshot has been applied; RefreshAsync prefers it over the current
    /// selection.
    /// </summary>
    private PersonalPerformanceAccountDto? _lastSuccessfulAccount;
    private bool _suppressSelection;
    private bool _isLoading;
    private string _errorText = "";
    private PersonalPerformanceResponseDto? _data;

    public ReadOnlyObservableCollection<PersonalPerformanceAccountDto> Accounts { get; }
    public ObservableCollection<PersonalPerformanceMetric> Metrics { get; } = [];
    public ObservableCollection<PersonalPerformanceFundingRow> FundingRows { get; } = [];
    public ObservableCollection<PersonalPerformanceAccountInfoRow> AccountInfoRows { get; } = [];
    public ObservableCollection<PersonalPerformanceOrderRow> Orders { get; } = [];
    public IReadOnlyList<GrowthPoint> Growth { get; private set; } = Array.Empty<GrowthPoint>();
    public PersonalPerformanceAccountDto? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            // Reference comparison, so selecting a different instance with the same account number
            // still triggers a load.
            if (ReferenceEquals(_selectedAccount, value)) return;
            _selectedAccount = value;
            OnPropertyChanged();
            // The discarded task cannot fault unobserved, because LoadAccountAsync catches every
            // exception after its account check.
            if (!_suppressSelection && value is not null) _ = LoadAccountAsync(value.Mt5Account);
        }
    }
    public bool IsLoading { get => _isLoading; private set => Set(ref _isLoading, value); }
    /// <summary>
    /// HasError is derived from ErrorText, so its change is raised only when the text actually
    /// changes.
    /// </summary>
    public string ErrorText { get => _errorText; private set { if (Set(ref _errorText, value)) OnPropertyChanged(nameof(HasError)); } }
    public bool HasError => ErrorText.Length > 0;
    public bool HasData => _data?.HasSnapshot == true;
    public bool HasOrders => Orders.Count > 0;
    public bool HasFunding => FundingRows.Count > 0;
    public bool OrdersTruncated => _data?.OrdersTruncated == true;
    public string OrdersTruncatedText => OrdersTruncated ? "仅显示最近 500 笔订单" : "";
    public string AccountTitle => SelectedAccount is null ? "个人战绩" : $"个人战绩 · {SelectedAccount.Mt5Account}";
    public string ScopeNote => _data?.ScopeNote ?? "选择 MT5 账户后加载已定时生成的统计。";
    public string GeneratedText => _data?.GeneratedAtUtc is { } generated
        ? $"统计更新于 {generated.ToLocalTime():yyyy-MM-dd HH:mm}"
        : "暂无统计快照";
    public string TotalProfitText => Money(_data?.TotalProfit);
    /// <summary>
    /// Trade profit falls back to the total when the server omits it.
    /// </summary>
    public string ProfitBreakdown => _data is null ? ""
        : $"交易盈亏 {Money(_data.TradeProfit ?? _data.TotalProfit)} · 手续费 {Money(_data.Fees)} · 库存费 {Money(_data.Swap)}";
    /// <summary>
    /// A missing total counts as 0 and so shows as "Positive".
    /// </summary>
    public string TotalProfitTone => (_data?.TotalProfit ?? 0) >= 0 ? "Positive" : "Negative";
    public ICommand RefreshCommand { get; }

    public PersonalPerformanceViewModel(
        Func<long> currentAccount,
        Func<long, CancellationToken, Task<List<PersonalPerformanceAccountDto>?>> getAccounts,
        Func<long, CancellationToken, Task<PersonalPerformanceResponseDto?>> getPerformance)
    {
        _currentAccount = currentAccount;
        _getAccounts = getAccounts;
        _getPerformance = getPerformance;
        Accounts = new ReadOnlyObservableCollection<PersonalPerformanceAccountDto>(_accounts);
        RefreshCommand = new AsyncRelayCommand(_ => RefreshAsync());
    }

    public PersonalPerformanceViewModel(CopyTradingApiClient api, Func<long> currentAccount)
        : this(currentAccount, api.GetPersonalPerformanceAccountsAsync, api.GetPersonalPerformanceAsync)
    {
    }

    public Task EnterAsync() => LoadAccountsAsync();

    public async Task RefreshAsync(bool silent = false)
    {
        // Fallback order is last loaded, then selected, then current account; with nothing loaded,
        // no selection and a current account of 0, the user gets an error instead of a request.
        var account = _lastSuccessfulAccount?.Mt5Account ?? SelectedAccount?.Mt5Account ?? _currentAccount();
        if (account <= 0)
        {
            if (!silent) ErrorText = "当前没有可用的 MT5 账户";
            return;
        }
        await LoadAccountAsync(account, silent);
    }

    public async Task ScheduledRefreshAsync()
    {
        // A background refresh runs only with a selection and is silent, so a failure keeps the
        // shown numbers.
        if (SelectedAccount is not null) await LoadAccountAsync(SelectedAccount.Mt5Account, true);
    }

    private async Task LoadAccountsAsync()
    {
        IsLoading = true;
        try
        {
            var current = _currentAccount();
            var accounts = await _getAccounts(current, CancellationToken.None);
            // A null list means the request failed; the existing account list is left untouched.
            if (accounts is null) { ErrorText = "个人战绩加载失败，请稍后重试"; return; }
            _accounts.Clear();
            // Ordering by a bool descending puts the current account first, then the rest by
            // ascending account number.
            foreach (var account in accounts.OrderByDescending(x => x.IsCurrent).ThenBy(x => x.Mt5Account))
                _accounts.Add(account);
            // The current account is added as a placeholder when the server did not list it, so it
            // can still be selected and loaded.
            if (current > 0 && _accounts.All(x => x.Mt5Account != current))
                _accounts.Insert(0, new PersonalPerformanceAccountDto { Mt5Account = current, IsCurrent = true });
            var preferred = _accounts.FirstOrDefault(x => x.Mt5Account == current) ?? _accounts.FirstOrDefault();
            if (preferred is null) { ClearData(); ErrorText = "暂无已同步的 MT5 账户"; return; }
            // Suppression stops the setter from starting its own load, because the explicit await
            // below does it.
            _suppressSelection = true;
            SelectedAccount = preferred;
            _suppressSelection = false;
            // The inner load clears IsLoading in its own finally, so the flag drops before this
            // method's finally runs too.
            await LoadAccountAsync(preferred.Mt5Account);
        }
        catch (Exception ex) { ErrorText = "个人战绩加载失败：" + ex.Message; }
        finally { IsLoading = false; }
    }

    private async Task LoadAccountAsync(long account, bool silent = false)
    {
        // Non-positive account numbers are ignored without touching state or ErrorText.
        if (account <= 0) return;
        // Captured before the await so a failure can restore the selection that matched the
        // displayed data.
        var previous = _lastSuccessfulAccount;
        IsLoading = true;
        try
        {
            // A null snapshot is turned into an exception so it takes the same error path as a
            // failed request.
            var data = await _getPerformance(account, CancellationToken.None)
                ?? throw new InvalidOperationException("服务端统计快照不可用");
            Apply(data);
            // Prefers the instance from the account list so the selection matches an item the view
            // can show; otherwise a bare record is made.
            _lastSuccessfulAccount = _accounts.FirstOrDefault(x => x.Mt5Account == account)
                ?? new PersonalPerformanceAccountDto { Mt5Account = account };
            _suppressSelection = true;
            SelectedAccount = _lastSuccessfulAccount;
            _suppressSelection = false;
            ErrorText = "";
        }
        catch (Exception ex)
        {
            // The silent message omits the exception text; Apply never ran, so the previous
            // snapshot stays displayed.
            ErrorText = silent ? "统计更新失败，保留上次显示的数据" : "个人战绩加载失败：" + ex.Message;
            // With no earlier success the selection stays on the failed account.
            if (previous is not null)
            {
                _suppressSelection = true;
                SelectedAccount = previous;
                _suppressSelection = false;
            }
        }
        finally { IsLoading = false; }
    }

    private void Apply(PersonalPerformanceResponseDto data)
    {
        _data = data;
        // Sorted oldest first and converted to local time for the chart.
        Growth = data.Growth.OrderBy(x => x.ClosedAtUtc)
            .Select(x => new GrowthPoint(x.ClosedAtUtc.ToLocalTime(), x.CumulativeProfit))
            .ToArray();

        Metrics.Clear();
        Metrics.Add(new("统计交易", $"{data.ClosedTrades} 笔", "Neutral"));
        Metrics.Add(new("盈利交易", $"{data.WinningTrades} 笔", "Positive"));
        Metrics.Add(new("亏损交易", $"{data.LosingTrades} 笔", "Negative"));
        // Zero closed trades would divide by zero, hence the placeholder; 7 wins out of 20 gives
        // "35.0%".
        Metrics.Add(new("胜率", data.ClosedTrades == 0
            ? "暂无数据"
            : $"{data.WinningTrades * 100d / data.ClosedTrades:0.0}%", "Positive"));
        Metrics.Add(new("平均持仓", Hold(data.AvgHoldMinutes), "Neutral"));
        // Drawdown is negated for display, so 120.5 shows as "-120.50".
        Metrics.Add(new("金额最大回撤", Money(-data.Risk.MaxDrawdown), data.Risk.MaxDrawdown > 0 ? "Negative" : "Neutral"));

        var accountStats = data.AccountStatistics;
        // Balance is always a row, even when null, where it shows "暂无数据".
        var rows = new List<(string Label, double? Value)> { ("结余", accountStats?.Balance) };
        // A true conflict flag hides deposits and withdrawals; a null flag is treated as no
        // conflict.
        if (data.FundingCurrencyConflict != true)
        {
            if (data.Funding.TotalDeposits is { } deposits) rows.Add(("入金", deposits));
            if (data.Funding.Withdrawals is { } withdrawals) rows.Add(("出金", withdrawals));
        }
        // The rows list always holds the balance, so Max never sees an empty sequence.
        var fundingMagnitude = rows.Max(row => Magnitude(row.Value));
        FundingRows.Clear();
        foreach (var (label, value) in rows)
        {
            var magnitude = Magnitude(value);
            // Bars are scaled to the largest magnitude: balance 5000, deposits 8000, withdrawals
            // -2000 give ratios 0.625, 1 and 0.25; all-missing values give 0 instead of dividing
            // by zero.
            var ratio = fundingMagnitude > 0 ? magnitude / fundingMagnitude : 0;
            FundingRows.Add(new(label, Money(value), magnitude, ratio));
        }

        AccountInfoRows.Clear();
        AccountInfoRows.Add(new("交易商", FirstValue(data.Broker, accountStats?.Broker)));
        // Leverage from the snapshot wins over the account statistics.
        AccountInfoRows.Add(new("杠杆", FormatLeverage(data.Leverage ?? accountStats?.Leverage)));
        AccountInfoRows.Add(new("交易模式", FirstValue(data.AccountType, accountStats?.AccountType)));
        Orders.Clear();
        var suffix = string.IsNullOrWhiteSpace(data.Currency) ? "" : " " + data.Currency;
        // Newest closed orders first; each row gets the currency suffix, which is empty when no
        // currency is set.
        foreach (var order in data.Orders.OrderByDescending(x => x.ClosedAtUtc))
            Orders.Add(new PersonalPerformanceOrderRow(order, suffix));
        // The collections raise their own changes; NotifyAll covers the computed properties.
        NotifyAll();
    }

    /// <summary>
    /// Null, NaN and infinities count as 0 so they cannot distort the bar scaling.
    /// </summary>
    private static double Magnitude(double? amount) =>
        amount is { } value && double.IsFinite(value) ? Math.Abs(value) : 0;

    /// <summary>
    /// Returns the first non-blank value, trimmed, or a dash when every value is blank or null.
    /// </summary>
    private static string FirstValue(params string?[] values)
    {
        var value = values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        return value?.Trim() ?? "—";
    }

    /// <summary>
    /// 500 gives "1:500" and 33.333 gives "1:33.33"; zero, negative, non-finite or missing values
    /// give a dash.
    /// </summary>
    private static string FormatLeverage(double? leverage) =>
        leverage is { } value && value > 0 && double.IsFinite(value)
            ? "1:" + value.ToString("0.##", CultureInfo.InvariantCulture)
            : "—";

    /// <summary>
    /// Resets every displayed value when no account is available.
    /// </summary>
    private void ClearData() { _data = null; Growth = Array.Empty<GrowthPoint>(); Metrics.Clear(); FundingRows.Clear(); AccountInfoRows.Clear(); Orders.Clear(); NotifyAll(); }
    private static string Hold(double minutes)
    {
        if (minutes <= 0) return "暂无数据";
        var span = TimeSpan.FromMinutes(minutes);
        // 1530 minutes gives "1 天 1 小时", dropping the minutes; 95 minutes gives "1 小时 35 分".
        return span.TotalDays >= 1 ? $"{(int)span.TotalDays} 天 {span.Hours} 小时" : $"{span.Hours} 小时 {span.Minutes} 分";
    }
    /// <summary>
    /// Three format sections force a sign: 1234.5 gives "+1,234.50" and zero gives "0.00", using
    /// the current culture's separators.
    /// </summary>
    private static string Money(double? value) => value.HasValue
        ? value.Value.ToString("+#,##0.00;-#,##0.00;0.00", CultureInfo.CurrentCulture)
        : "暂无数据";
    /// <summary>
    /// Raised after each Apply or ClearData, because these properties read _data or the collections
    /// and have no setters.
    /// </summary>
    private void NotifyAll()
    {
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(HasOrders));
        OnPropertyChanged(nameof(HasFunding));
        OnPropertyChanged(nameof(AccountTitle));
        OnPropertyChanged(nameof(OrdersTruncated));
        OnPropertyChanged(nameof(OrdersTruncatedText));
        OnPropertyChanged(nameof(ScopeNote));
        OnPropertyChanged(nameof(GeneratedText));
        OnPropertyChanged(nameof(TotalProfitText));
        OnPropertyChanged(nameof(ProfitBreakdown));
        OnPropertyChanged(nameof(TotalProfitTone));
        OnPropertyChanged(nameof(Growth));
    }
    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent properties only on a real
    /// change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; OnPropertyChanged(name); return true;
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public void Dispose()
    {
    }
}
