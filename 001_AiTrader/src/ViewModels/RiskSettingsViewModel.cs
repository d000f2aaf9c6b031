/*
 * Holds the risk-control form as raw strings and flags, loaded from the shared
 * AppSettings.RiskControl object. Every property setter runs through Set, which raises
 * PropertyChanged and marks the form dirty, except during LoadFromSettings or for StatusText.
 * SaveCore checks fields in a fixed order and stops at the first failure. Only when all checks
 * pass does it copy the values into RiskControl, persist the settings and refresh the scheduler.
 * RiskControl is assigned before Save is attempted. Status messages go through SetStatus, and the
 * timer clears informational text after three seconds while errors remain.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>
/// MT5 "风控设置" tab. Edits AppSettings.RiskControl, validates input,
/// persists to appsettings.json and refreshes the AnalysisScheduler.
/// Edits stay in the inputs until saved.
/// </summary>
public sealed class RiskSettingsViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    private readonly AnalysisScheduler _scheduler;
    /// <summary>
    /// Optional callback that receives the save-failure message in addition to the status line.
    /// </summary>
    private readonly Action<string>? _onError;
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Set by Set for user edits and cleared by LoadFromSettings or a successful save.
    /// AutoSaveIfDirtyAsync saves only while it is true.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// True only while LoadFromSettings assigns properties, so loaded values are not counted as
    /// edits.
    /// </summary>
    private bool _suppressDirty;
    /// <summary>
    /// Read by the timer tick to decide whether the current status text may be cleared.
    /// </summary>
    private bool _statusIsError;

    public RiskSettingsViewModel(
        AppSettings settings,
        AnalysisScheduler scheduler,
        Action<string>? onError = null)
    {
        _settings = settings;
        _scheduler = scheduler;
        _onError = onError;

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // The tick stops the timer first, so it fires once per message rather than repeatedly.
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            if (!_statusIsError)
            {
                StatusText = "";    // info messages clear; errors stay
            }
        };

        // Reset reloads from RiskControl, discarding unsaved text and clearing the dirty flag and
        // status line.
        ResetCommand = new RelayCommand(_ => LoadFromSettings());
        SaveCommand = new RelayCommand(_ => SaveCore());

        // Loading here replaces the field initializers below and leaves the form clean.
        LoadFromSettings();
    }

    /// <summary>
    /// Called by the parent shell when leaving the tab; saves pending
    /// edits if there are any.
    /// </summary>
    public async Task AutoSaveIfDirtyAsync()
    {
        if (!_isDirty)
        {
            return;
        }
        // 确保当前 Dispatcher 帧处理完毕（如果有未完成的 await）
        await Task.Run(() => { }).ConfigureAwait(true);
        SaveCore();
    }

    public ICommand ResetCommand { get; }
    public ICommand SaveCommand { get; }

    #region Fixed items

    /// <summary>
    /// Numeric inputs stay as text, so invalid typing can sit in the form until SaveCore parses it.
    /// </summary>
    private string _dailyMaxTrades = "20";
    public string DailyMaxTrades
    {
        get => _dailyMaxTrades;
        set => Set(ref _dailyMaxTrades, value);
    }

    private string _maxOpenPositions = "3";
    public string MaxOpenPositions
    {
        get => _maxOpenPositions;
        set => Set(ref _maxOpenPositions, value);
    }

    private bool _dailyProfitTargetEnabled;
    public bool DailyProfitTargetEnabled
    {
        get => _dailyProfitTargetEnabled;
        set => Set(ref _dailyProfitTargetEnabled, value);
    }

    private string _dailyProfitTargetUsd = "50";
    public string DailyProfitTargetUsd
    {
        get => _dailyProfitTargetUsd;
        set => Set(ref _dailyProfitTargetUsd, value);
    }

    private bool _dailyMaxLossEnabled;
    public bool DailyMaxLossEnabled
    {
        get => _dailyMaxLossEnabled;
        set => Set(ref _dailyMaxLossEnabled, value);
    }

    private string _dailyMaxLossUsd = "100";
    public string DailyMaxLossUsd
    {
        get => _dailyMaxLossUsd;
        set => Set(ref _dailyMaxLossUsd, value);
    }

    private bool _breakevenEnabled = true;
    public bool BreakevenEnabled
    {
        get => _breakevenEnabled;
        set => Set(ref _breakevenEnabled, value);
    }

    private bool _trailingEnabled = true;
    public bool TrailingEnabled
    {
        get => _trailingEnabled;
        set => Set(ref _trailingEnabled, value);
    }

    private string _breakevenTriggerPercent = "65";
    public string BreakevenTriggerPercent
    {
        get => _breakevenTriggerPercent;
        set => Set(ref _breakevenTriggerPercent, value);
    }

    private string _trailingStartPercent = "50";
    public string TrailingStartPercent
    {
        get => _trailingStartPercent;
        set => Set(ref _trailingStartPercent, value);
    }

    private string _trailingDistancePercent = "50";
    public string TrailingDistancePercent
    {
        get => _trailingDistancePercent;
        set => Set(ref _trailingDistancePercent, value);
    }

    private bool _fridayCloseEnabled;
    public bool FridayCloseEnabled
    {
        get => _fridayCloseEnabled;
        set => Set(ref _fridayCloseEnabled, value);
    }

    private string _fridayCloseHour = "22";
    public string FridayCloseHour
    {
        get => _fridayCloseHour;
        set => Set(ref _fridayCloseHour, value);
    }

    private string _fridayCloseMinute = "0";
    public string FridayCloseMinute
    {
        get => _fridayCloseMinute;
        set => Set(ref _fridayCloseMinute, value);
    }

    private bool _freezeAfterFridayClose = true;
    public bool FreezeAfterFridayClose
    {
        get => _freezeAfterFridayClose;
        set => Set(ref _freezeAfterFridayClose, value);
    }

    #endregion

    /// <summary>
    /// Short-lived status line shown after Save; info messages clear
    /// after a few seconds, errors stay.
    /// </summary>
    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    /// <summary>
    /// Loads RiskControl from _settings. Used at construction and by
    /// ResetCommand so the user can abandon unsaved changes.
    /// </summary>
    private void LoadFromSettings()
    {
        // Suppression is set before any assignment; PropertyChanged still fires so bindings
        // refresh.
        _suppressDirty = true;
        var r = _settings.RiskControl;

        // Formatting with the invariant culture matches the invariant parsing in SaveCore; for
        // example, 0.5 becomes "0.5", never "0,5".
        DailyMaxTrades = r.DailyMaxTrades.ToString(CultureInfo.InvariantCulture);
        MaxOpenPositions = r.MaxOpenPositions.ToString(CultureInfo.InvariantCulture);
        DailyProfitTargetEnabled = r.DailyProfitTargetEnabled;
        DailyProfitTargetUsd = r.DailyProfitTargetUsd.ToString(CultureInfo.InvariantCulture);
        DailyMaxLossEnabled = r.DailyMaxLossEnabled;
        DailyMaxLossUsd = r.DailyMaxLossUsd.ToString(CultureInfo.InvariantCulture);
        BreakevenEnabled = r.BreakevenEnabled;
        TrailingEnabled = r.TrailingEnabled;
        BreakevenTriggerPercent = r.BreakevenTriggerPercent.ToString(CultureInfo.InvariantCulture);
        TrailingStartPercent = r.TrailingStartPercent.ToString(CultureInfo.InvariantCulture);
        TrailingDistancePercent = r.TrailingDistancePercent.ToString(CultureInfo.InvariantCulture);
        FridayCloseEnabled = r.FridayCloseEnabled;
        FridayCloseHour = r.FridayCloseHour.ToString(CultureInfo.InvariantCulture);
        FridayCloseMinute = r.FridayCloseMinute.ToString(CultureInfo.InvariantCulture);
        FreezeAfterFridayClose = r.FreezeAfterFridayClose;

        StatusText = "";
        _suppressDirty = false;
        // Clears any flag left by earlier edits, since suppression only prevents new ones.
        _isDirty = false;
    }

    private void SaveCore()
    {
        // Integer style rejects "1.5" and "1,000". A value such as "0" fails the minimum, sets an
        // error and writes nothing.
        if (!int.TryParse(DailyMaxTrades, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dmt) ||
            dmt < 1)
        {
            SetStatus("每日最大交易次数最小 1（未保存）", isError: true);
            return;
        }
        if (!int.TryParse(MaxOpenPositions, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mop) ||
            mop < 1)
        {
            SetStatus("最大持仓笔数最小 1（未保存）", isError: true);
            return;
        }

        // Double helper: explicit NumberStyles.Float to allow ".5" / "0.5"
        if (!double.TryParse(DailyProfitTargetUsd, NumberStyles.Float, CultureInfo.InvariantCulture, out var pt) ||
            pt <= 0)
        {
            SetStatus("日盈利目标必须为正数（未保存）", isError: true);
            return;
        }
        if (!double.TryParse(DailyMaxLossUsd, NumberStyles.Float, CultureInfo.InvariantCulture, out var ml) ||
            ml <= 0)
        {
            SetStatus("日最大亏损必须为正数（未保存）", isError: true);
            return;
        }

        // Percentages are accepted inclusive of both ends, so "0" and "100" pass and "101" fails.
        if (!int.TryParse(BreakevenTriggerPercent, NumberStyles.Integer, CultureInfo.InvariantCulture, out var btp) ||
            btp is < 0 or > 100)
        {
            SetStatus("保本比例需在 0-100（未保存）", isError: true);
            return;
        }
        if (!int.TryParse(TrailingStartPercent, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tsp) ||
            tsp is < 0 or > 100)
        {
            SetStatus("追踪启动需在 0-100（未保存）", isError: true);
            return;
        }
        if (!int.TryParse(TrailingDistancePercent, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tdp) ||
            tdp is < 0 or > 100)
        {
            SetStatus("追踪距离需在 0-100（未保存）", isError: true);
            return;
        }

        // Hour must be 0-23 and minute 0-59; for example, "24" or "60" is refused.
        if (!int.TryParse(FridayCloseHour, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fch) ||
            fch is < 0 or > 23)
        {
            SetStatus("平仓小时需在 0-23（未保存）", isError: true);
            return;
        }
        if (!int.TryParse(FridayCloseMinute, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fcm) ||
            fcm is < 0 or > 59)
        {
            SetStatus("平仓分钟需在 0-59（未保存）", isError: true);
            return;
        }

        // Reached only after every field has parsed, so RiskControl never receives a partial set
        // of values.
        var rc = _settings.RiskControl;
        rc.DailyMaxTrades = dmt;
        rc.MaxOpenPositions = mop;
        rc.DailyProfitTargetEnabled = DailyProfitTargetEnabled;
        rc.DailyProfitTargetUsd = pt;
        rc.DailyMaxLossEnabled = DailyMaxLossEnabled;
        rc.DailyMaxLossUsd = ml;
        rc.BreakevenEnabled = BreakevenEnabled;
        rc.TrailingEnabled = TrailingEnabled;
        rc.BreakevenTriggerPercent = btp;
        rc.TrailingStartPercent = tsp;
        rc.TrailingDistancePercent = tdp;
        rc.FridayCloseEnabled = FridayCloseEnabled;
        rc.FridayCloseHour = fch;
        rc.FridayCloseMinute = fcm;
        rc.FreezeAfterFridayClose = FreezeAfterFridayClose;

        try
        {
            // On an exception the status shows the error, _onError is notified and _isDirty stays
            // true, so a later auto-save tries again.
            _settings.Save();
        }
        catch (Exception ex)
        {
            SetStatus($"保存失败: {ex.Message}", isError: true);
            _onError?.Invoke($"保存 appsettings.json 失败: {ex.Message}");
            return;
        }

        // The scheduler is refreshed only after the settings were written without an exception.
        _scheduler.UpdateFromSettings();

        _isDirty = false;
        SetStatus($"已保存 {DateTime.Now:HH:mm:ss}", isError: false);
    }

    private void SetStatus(string text, bool isError)
    {
        StatusText = text;
        _statusIsError = isError;
        // Stopping first gives each new informational message a full three seconds. Errors do not
        // start the timer, so they stay until another status or a reset.
        _statusTimer.Stop();
        if (!isError)
        {
            _statusTimer.Start();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Unchanged values return early, raising no notification and leaving the dirty flag alone.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // StatusText is excluded so that showing a message never counts as an unsaved edit.
        if (!_suppressDirty && name != nameof(StatusText))
        {
            _isDirty = true;
        }

        return true;
    }
}
