/*
 * Edits the news filter and the trading-session filter through bindable properties.
 * LoadFromSettings copies AppSettings.NewsFilter and SessionFilter into those properties, and
 * SaveCore checks the edited text, writes it back, saves the settings and tells AnalysisScheduler
 * to reload. Every property goes through Set, which raises PropertyChanged and marks the form
 * dirty, except during a load or for StatusText. The Reset and Save commands and
 * AutoSaveIfDirtyAsync all lead into these two methods. After a successful save the status message
 * is cleared by a three-second timer, while error messages stay until replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.ViewModels;

public sealed class FilterSettingsViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    private readonly AnalysisScheduler _scheduler;
    private readonly Action<string>? _onError;
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Set by any edit that goes through Set, and cleared after a load or a successful save;
    /// AutoSaveIfDirtyAsync saves only while it is true.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// True only inside LoadFromSettings, so copying stored values into the properties does not
    /// count as an edit.
    /// </summary>
    private bool _suppressDirty;
    /// <summary>
    /// Remembers whether the current status is an error, so the timer tick leaves error text on
    /// screen.
    /// </summary>
    private bool _statusIsError;
    private bool _newsEnabled;
    private bool _useEur, _useGbp, _useJpy, _useCny;
    private bool _sessionEnabled;
    private PresetItem _selectedPresetItem;
    private bool _isCustomPreset;
    private TimezoneItem _selectedTimezoneItem;

    public ICommand ResetCommand { get; }
    public ICommand SaveCommand { get; }

    /// <summary>
    /// On load the Code values are matched against SessionFilter.Preset, and on save the selected
    /// Code is written back; only the "Custom" entry turns on IsCustomPreset. The labels describe
    /// hour windows in Beijing time.
    /// </summary>
    public IReadOnlyList<PresetItem> PresetOptions { get; } = new[]
    {
        new PresetItem("AllDay",      "全天交易 (不限时段)"),
        new PresetItem("ExcludeAsia", "排除亚盘 (北京 8-16 时不交易)"),
        new PresetItem("ExcludeEurope","排除欧盘 (北京 16-21 时不交易)"),
        new PresetItem("ExcludeUs",   "排除美盘 (北京 21-次日 5 时不交易)"),
        new PresetItem("ExcludeTail", "排除尾盘 (北京 5-8 时不交易)"),
        new PresetItem("OnlyAsia",    "仅亚盘 (北京 8-16 时)"),
        new PresetItem("OnlyEurope",  "仅欧盘 (北京 16-21 时)"),
        new PresetItem("OnlyUs",      "仅美盘 (北京 21-次日 5 时)"),
        new PresetItem("AsiaEurope",  "亚盘 + 欧盘 (北京 8-21 时)"),
        new PresetItem("EuropeUs",    "欧盘 + 美盘 (北京 16-次日 5 时)"),
        new PresetItem("Custom",      "★ 自定义 (使用下方手动设置)"),
    };

    /// <summary>
    /// Code is matched against SessionFilter.TimezoneMode; when the stored value matches neither
    /// entry, the load falls back to the first one.
    /// </summary>
    public IReadOnlyList<TimezoneItem> TimezoneOptions { get; } = new[]
    {
        new TimezoneItem("Beijing",   "北京时间 (推荐, 中国用户)"),
        new TimezoneItem("ServerGmt", "服务器 GMT 时间"),
    };

    public FilterSettingsViewModel(AppSettings settings, AnalysisScheduler scheduler, Action<string>? onError = null)
    {
        _settings = settings;
        _scheduler = scheduler;
        _onError = onError;
        _statusTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        // The tick stops the timer so it fires once per start, and it clears only non-error text.
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            if (!_statusIsError) StatusText = string.Empty;
        };
        ResetCommand = new RelayCommand(_ => LoadFromSettings());
        SaveCommand = new RelayCommand(_ => SaveCore());
        // Loading here fills every property and then leaves the form clean, so a freshly opened
        // view does not count as dirty.
        LoadFromSettings();
    }

    /// <summary>
    /// Returns without saving when nothing was edited. Otherwise it awaits an empty task with
    /// ConfigureAwait(true) so SaveCore runs back on the captured context; if the checks in
    /// SaveCore fail, the form stays dirty.
    /// </summary>
    public async Task AutoSaveIfDirtyAsync()
    {
        if (!_isDirty) return;
        await Task.Run(() => { }).ConfigureAwait(true);
        SaveCore();
    }

    // ------------------------------------------------------------------
    // 属性
    // ------------------------------------------------------------------
    public bool NewsEnabled
    {
        get => _newsEnabled;
        set => Set(ref _newsEnabled, value);
    }

    /// <summary>
    /// Numeric settings are kept as text so the view can hold invalid input; SaveCore parses them
    /// and refuses to save when parsing fails.
    /// </summary>
    private string _beforeMinutes = "30";
    public string BeforeMinutes
    {
        get => _beforeMinutes;
        set => Set(ref _beforeMinutes, value);
    }

    private string _afterMinutes = "15";
    public string AfterMinutes
    {
        get => _afterMinutes;
        set => Set(ref _afterMinutes, value);
    }

    private bool _useUsd = true;
    public bool UseUsd
    {
        get => _useUsd;
        set => Set(ref _useUsd, value);
    }
    public bool UseEur
    {
        get => _useEur;
        set => Set(ref _useEur, value);
    }
    public bool UseGbp
    {
        get => _useGbp;
        set => Set(ref _useGbp, value);
    }
    public bool UseJpy
    {
        get => _useJpy;
        set => Set(ref _useJpy, value);
    }
    public bool UseCny
    {
        get => _useCny;
        set => Set(ref _useCny, value);
    }

    private bool _useNfp = true;
    public bool UseNfp
    {
        get => _useNfp;
        set => Set(ref _useNfp, value);
    }
    private bool _useFomc = true;
    public bool UseFomc
    {
        get => _useFomc;
        set => Set(ref _useFomc, value);
    }
    private bool _useCpi = true;
    public bool UseCpi
    {
        get => _useCpi;
        set => Set(ref _useCpi, value);
    }

    public bool SessionEnabled
    {
        get => _sessionEnabled;
        set => Set(ref _sessionEnabled, value);
    }

    public PresetItem SelectedPresetItem
    {
        get => _selectedPresetItem;
        set
        {
            Set(ref _selectedPresetItem, value);
            // A null value or any code other than Custom clears IsCustomPreset. That change also
            // passes through Set, so it also counts as an edit.
            IsCustomPreset = value?.Code == "Custom";
        }
    }

    public bool IsCustomPreset
    {
        get => _isCustomPreset;
        private set => Set(ref _isCustomPreset, value);
    }

    public TimezoneItem SelectedTimezoneItem
    {
        get => _selectedTimezoneItem;
        set => Set(ref _selectedTimezoneItem, value);
    }

    private string _serverGmtOffset = "0";
    public string ServerGmtOffset
    {
        get => _serverGmtOffset;
        set => Set(ref _serverGmtOffset, value);
    }

    private bool _allowAsia = true;
    public bool AllowAsia
    {
        get => _allowAsia;
        set => Set(ref _allowAsia, value);
    }
    private bool _allowEurope = true;
    public bool AllowEurope
    {
        get => _allowEurope;
        set => Set(ref _allowEurope, value);
    }
    private bool _allowUs = true;
    public bool AllowUs
    {
        get => _allowUs;
        set => Set(ref _allowUs, value);
    }
    private bool _allowTail = true;
    public bool AllowTail
    {
        get => _allowTail;
        set => Set(ref _allowTail, value);
    }

    /// <summary>
    /// Empty means the range is unused; a non-empty value must match RangeRegex after trimming
    /// before it can be saved.
    /// </summary>
    private string _customRange1 = "";
    public string CustomRange1
    {
        get => _customRange1;
        set => Set(ref _customRange1, value);
    }
    private string _customRange2 = "";
    public string CustomRange2
    {
        get => _customRange2;
        set => Set(ref _customRange2, value);
    }
    private string _customRange3 = "";
    public string CustomRange3
    {
        get => _customRange3;
        set => Set(ref _customRange3, value);
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    // ------------------------------------------------------------------
    // 加载 / 保存
    // ------------------------------------------------------------------
    private void LoadFromSettings()
    {
        // Each assignment below passes through Set, so dirty tracking is switched off until the
        // end and then cleared outright.
        _suppressDirty = true;

        var news = _settings.NewsFilter;
        NewsEnabled = news.Enabled;
        BeforeMinutes = news.BeforeMinutes.ToString(CultureInfo.InvariantCulture);
        AfterMinutes = news.AfterMinutes.ToString(CultureInfo.InvariantCulture);
        UseUsd = news.UseUsd;
        UseEur = news.UseEur;
        UseGbp = news.UseGbp;
        UseJpy = news.UseJpy;
        UseCny = news.UseCny;
        UseNfp = news.UseNfp;
        UseFomc = news.UseFomc;
        UseCpi = news.UseCpi;

        var session = _settings.SessionFilter;
        SessionEnabled = session.Enabled;
        // An unknown or missing stored preset falls back to the first option, "AllDay"; the setter
        // also updates IsCustomPreset.
        SelectedPresetItem = PresetOptions.FirstOrDefault(p => p.Code == session.Preset) ?? PresetOptions[0];
        SelectedTimezoneItem = TimezoneOptions.FirstOrDefault(t => t.Code == session.TimezoneMode) ?? TimezoneOptions[0];
        ServerGmtOffset = session.ServerGmtOffset.ToString(CultureInfo.InvariantCulture);
        AllowAsia = session.AllowAsia;
        AllowEurope = session.AllowEurope;
        AllowUs = session.AllowUs;
        AllowTail = session.AllowTail;
        CustomRange1 = session.CustomRange1;
        CustomRange2 = session.CustomRange2;
        CustomRange3 = session.CustomRange3;

        // Clears any leftover status, including an error from a rejected save.
        StatusText = string.Empty;
        _suppressDirty = false;
        _isDirty = false;
    }

    /// <summary>
    /// Accepts "H:MM-H:MM" or "HH:MM-HH:MM" with hours 0-23 and two-digit minutes, e.g.
    /// "8:00-16:30"; "24:00-01:00" and "8:0-9:00" fail. Start and end are not compared, so
    /// "21:00-05:00" is accepted.
    /// </summary>
    private static readonly Regex RangeRegex = new(@"^([01]?\d|2[0-3]):[0-5]\d-([01]?\d|2[0-3]):[0-5]\d$", RegexOptions.Compiled);

    private void SaveCore()
    {
        // The checks run in order, and the first failure shows its message and returns before
        // AppSettings is touched, so the form stays dirty. NumberStyles.Integer allows surrounding
        // whitespace and a leading sign, so " 30" parses, while "-5" parses but is rejected by the
        // sign check.
        if (!int.TryParse(BeforeMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out int before) || before < 0)
        {
            SetStatus("新闻前停止开仓需为非负整数（未保存）", isError: true);
            return;
        }
        if (!int.TryParse(AfterMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out int after) || after < 0)
        {
            SetStatus("新闻后恢复开仓需为非负整数（未保存）", isError: true);
            return;
        }
        // The bounds are inclusive: "14" and "-12" pass, and "15" fails.
        if (!int.TryParse(ServerGmtOffset, NumberStyles.Integer, CultureInfo.InvariantCulture, out int gmtOffset) || gmtOffset < -12 || gmtOffset > 14)
        {
            SetStatus("服务器 GMT 偏移需在 -12..14（未保存）", isError: true);
            return;
        }
        if (!ValidateRange(CustomRange1) || !ValidateRange(CustomRange2) || !ValidateRange(CustomRange3))
        {
            SetStatus("自定义时段格式非法（未保存）", isError: true);
            return;
        }

        // The stored settings objects are updated in place before Save. If Save throws, they keep
        // the new values, the form stays dirty and the scheduler is not updated.
        var news = _settings.NewsFilter;
        news.Enabled = NewsEnabled;
        news.BeforeMinutes = before;
        news.AfterMinutes = after;
        news.UseUsd = UseUsd;
        news.UseEur = UseEur;
        news.UseGbp = UseGbp;
        news.UseJpy = UseJpy;
        news.UseCny = UseCny;
        news.UseNfp = UseNfp;
        news.UseFomc = UseFomc;
        news.UseCpi = UseCpi;

        var session = _settings.SessionFilter;
        session.Enabled = SessionEnabled;
        // A null selection stores the same defaults that the load falls back to.
        session.Preset = SelectedPresetItem?.Code ?? "AllDay";
        session.TimezoneMode = SelectedTimezoneItem?.Code ?? "Beijing";
        session.ServerGmtOffset = gmtOffset;
        session.AllowAsia = AllowAsia;
        session.AllowEurope = AllowEurope;
        session.AllowUs = AllowUs;
        session.AllowTail = AllowTail;
        // The stored ranges are trimmed, but the bound text keeps its spaces until the next load.
        session.CustomRange1 = CustomRange1?.Trim() ?? "";
        session.CustomRange2 = CustomRange2?.Trim() ?? "";
        session.CustomRange3 = CustomRange3?.Trim() ?? "";

        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            SetStatus("保存失败: " + ex.Message, isError: true);
            _onError?.Invoke("保存 appsettings.json 失败: " + ex.Message);
            return;
        }
        // Runs only after a successful save, so the scheduler reads the values just written.
        _scheduler.UpdateFromSettings();

        _isDirty = false;
        // Uses local time; this success message is the kind the timer clears.
        SetStatus($"已保存 {DateTime.Now:HH:mm:ss}", isError: false);
    }

    private static bool ValidateRange(string raw)
    {
        // Blank or null input counts as valid, because an empty custom range is allowed.
        if (string.IsNullOrWhiteSpace(raw)) return true;
        return RangeRegex.IsMatch(raw.Trim());
    }

    private void SetStatus(string text, bool isError)
    {
        StatusText = text;
        _statusIsError = isError;
        // Stopping first restarts the countdown, so each success message gets the full three
        // seconds; error messages start no timer and stay until replaced.
        _statusTimer.Stop();
        if (!isError)
        {
            // 自动消失（3 秒后清空）
            _statusTimer.Start();
        }
    }

    // ------------------------------------------------------------------
    // INotifyPropertyChanged
    // ------------------------------------------------------------------
    public event PropertyChangedEventHandler? PropertyChanged;
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value returns false without notifying or marking dirty, so choosing the same
        // value again is not an edit.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        // [CallerMemberName] supplies the property name compared here; StatusText is excluded so
        // that showing a message does not make the form dirty.
        if (!_suppressDirty && name != nameof(StatusText)) _isDirty = true;
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
