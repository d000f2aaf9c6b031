/*
 * Edits the trading options in AppSettings through bindable text and flag properties, tracks
 * whether the user changed anything, and writes validated values back. LoadFromSettings fills the
 * properties from the stored options with change tracking switched off, while user edits go
 * through Set and mark the model dirty. SaveIfDirty and AutoSaveIfDirtyAsync call SaveCore only
 * when something changed. SaveCore validates every field, saves a copy of the options together
 * with the chosen prompt set's confidence thresholds, and restores the in-memory settings if
 * saving throws. RefreshSets rebuilds the prompt set list, which must be filled before
 * LoadFromSettings can pick a selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>
/// 交易设置：只承载交易/分析参数；提示词在单独的“AI分析预设”页。
/// </summary>
public sealed class TradeSettingsViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    private readonly AnalysisScheduler _scheduler;
    private readonly Action<string> _onError;
    private readonly PromptStore _prompts;
    private readonly DispatcherTimer _statusTimer;
    private int _selectedPromptSetId;
    private bool _isDirty;
    /// <summary>
    /// While true, Set and the SelectedPromptSetId setter do not mark the model dirty, so values
    /// filled in by code are not mistaken for user edits.
    /// </summary>
    private bool _suppressDirty;
    /// <summary>
    /// Keeps an error message on screen after the status timer ticks; only non-error messages are
    /// cleared.
    /// </summary>
    private bool _statusIsError;

    public int SelectedPromptSetId
    {
        get => _selectedPromptSetId;
        set
        {
            // Set already marks the model dirty when the value changes; the extra check below also
            // marks it dirty when the value is unchanged but still differs from the saved
            // PromptSetPk.
            Set(ref _selectedPromptSetId, value);
            if (!_suppressDirty && _selectedPromptSetId != _settings.Trading.PromptSetPk)
                _isDirty = true;
            // Both support properties are derived from the selection, so they are raised even when
            // Set reported no change.
            OnPropertyChanged(nameof(IsSelectedPromptSetSupported));
            OnPropertyChanged(nameof(PromptSetSupportText));
        }
    }

    public ICommand ResetCommand { get; }

    /// <summary>
    /// Returns null when the selection equals previousPromptSetId or the set no longer exists;
    /// otherwise it returns the thresholds stored on the selected set.
    /// </summary>
    private PromptConfidenceDefaults? GetSelectedPromptConfidence(int previousPromptSetId)
    {
        if (SelectedPromptSetId == previousPromptSetId)
            return null;

        // 下拉框的 Id 就是 PromptSet.Id
        PromptSetRow? s = _prompts.GetSet(SelectedPromptSetId);
        if (s == null)
            return null;

        return PromptConfidenceDefaults.FromNullable(s.Ai1MinConfidence, s.Ai2MinApproveConfidence, s.Ai3MinCloseConfidence);
    }

    /// <summary>
    /// DirectionText looks up its label in this list; a direction with no entry shows "—".
    /// </summary>
    public IReadOnlyList<DirectionItem> DirectionOptions { get; } =
    [
        new(TradeDirection.Both, "多空都做"),
        new(TradeDirection.BuyOnly, "只做多"),
        new(TradeDirection.SellOnly, "只做空"),
    ];

    public ObservableCollection<PromptSetItem> PromptSets { get; } = new();

    /// <summary>
    /// These defaults only hold until the constructor calls LoadFromSettings, which overwrites
    /// them.
    /// </summary>
    private string _volume = "0.01";
    private string _minRiskReward = "1.5";
    private string _magicNumber = "190001";
    private string _analysisIntervalMinutes = "5";
    private string _overrideSlPoints = "0";
    private string _overrideTpPoints = "0";
    private string _trailingStopTakeProfitTriggerPoints = "300";
    private string _buyEntryDistancePoints = "0";
    private string _sellEntryDistancePoints = "0";
    private string _supportSellDistancePoints = "0";
    private string _resistanceBuyDistancePoints = "0";
    private bool _showTradeSuccessPopup = true;
    private string _statusText = "";

    public TradeSettingsViewModel(AppSettings settings, AnalysisScheduler scheduler, Action<string> onError, PromptStore prompts)
    {
        _settings = settings;
        _scheduler = scheduler;
        _onError = onError;
        _prompts = prompts;
        // A timer that fires once after 3 seconds: its Tick handler stops it, so a success message
        // clears a single time unless a newer error replaced it.
        _statusTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            if (!_statusIsError)
                StatusText = "";
        };

        ResetCommand = new RelayCommand(_ => LoadFromSettings());
        // RefreshSets must run first because LoadFromSettings chooses its selection from
        // PromptSets; with an empty list the selection would fall to 0.
        RefreshSets();
        LoadFromSettings();
    }

    /// <summary>重建交易设置页使用的提示词方案列表。</summary>
    public void RefreshSets()
    {
        // The current selection is remembered so that it survives the rebuild when the set still
        // exists.
        int previous = SelectedPromptSetId;
        _suppressDirty = true;
        // Sets of Kind "Base" and sets with no Timeframes are left out, and the group label is
        // derived from whether Kind is "Custom".
        List<PromptSetItem> items = _prompts.ListSets()
            .Where(s => s.Kind != "Base" && !string.IsNullOrEmpty(s.Timeframes))
            .Select(s => new PromptSetItem(
                s.Id,
                PromptSetOptions.FormatDisplay(s),
                PromptSetOptions.IsSupported(s.Timeframes),
                s.Kind == "Custom" ? "自定义" : "默认"))
            .ToList();
        // The collection is cleared and refilled instead of replaced, so existing bindings keep
        // the same instance.
        PromptSets.Clear();
        foreach (PromptSetItem item in items) PromptSets.Add(item);
        int activeId = _prompts.ResolveActive(_settings).Item1;
        // The fallback order is the previous selection, then the active set, then 0. For example,
        // if previous 7 was removed and active 3 is listed, 3 is selected.
        SelectedPromptSetId = PromptSets.Any(p => p.Id == previous) ? previous
            : PromptSets.Any(p => p.Id == activeId) ? activeId : 0;
        // Raised again even when the value did not change, so the view rereads the selection
        // against the rebuilt list.
        OnPropertyChanged(nameof(SelectedPromptSetId));
        _suppressDirty = false;
    }

    /// <summary>
    /// False when the selection is not in the list, including 0, so the warning text also shows
    /// when nothing is selected.
    /// </summary>
    public bool IsSelectedPromptSetSupported =>
        PromptSets.FirstOrDefault(p => p.Id == SelectedPromptSetId)?.IsSupported ?? false;

    public string PromptSetSupportText => IsSelectedPromptSetSupported
        ? ""
        : "该历史方案包含服务器未提供的周期，自动分析不会运行。请选择受支持的方案。";

    /// <summary>离开页面时若有未保存修改则静默自动保存（交易页无按钮，必须自动保存）。</summary>
    public async Task<bool> AutoSaveIfDirtyAsync()
    {
        // Yielding first lets the caller continue before the save runs; the save itself is still
        // synchronous.
        await Task.Yield();
        return SaveIfDirty();
    }

    public bool SaveIfDirty()
    {
        // A pending cancel is consumed once: the stored values are reloaded and success is
        // reported without writing anything.
        if (SuppressUnloadSave)
        {
            SuppressUnloadSave = false;
            LoadFromSettings();
            return true;
        }

        // Nothing was edited, so there is nothing to validate or write, and the result is success.
        if (!_isDirty) return true;
        return SaveCore();
    }

    /// <summary>为 true 时下次离开页面跳过自动保存，并重新载入已保存的设置。</summary>
    public bool SuppressUnloadSave { get; set; }

    /// <summary>
    /// Discards edits now and also marks the next page-leave save to be skipped, so the discarded
    /// values are not written.
    /// </summary>
    public void CancelEdits()
    {
        SuppressUnloadSave = true;
        LoadFromSettings();
    }

    public TradeDirection Direction
    {
        get => _direction;
        set { if (Set(ref _direction, value)) OnPropertyChanged(nameof(DirectionText)); }
    }

    public string DirectionText => DirectionOptions.FirstOrDefault(item => item.Value == Direction)?.Label ?? "—";
    private TradeDirection _direction;

    public string Volume { get => _volume; set => Set(ref _volume, value); }
    public string MinRiskReward { get => _minRiskReward; set => Set(ref _minRiskReward, value); }
    public string MagicNumber { get => _magicNumber; set => Set(ref _magicNumber, value); }
    public string AnalysisIntervalMinutes { get => _analysisIntervalMinutes; set => Set(ref _analysisIntervalMinutes, value); }
    /// <summary>
    /// DefaultZero turns a cleared box into "0", so an empty override stores 0 instead of failing
    /// to parse.
    /// </summary>
    public string OverrideSlPoints { get => _overrideSlPoints; set => Set(ref _overrideSlPoints, DefaultZero(value)); }
    public string OverrideTpPoints { get => _overrideTpPoints; set => Set(ref _overrideTpPoints, DefaultZero(value)); }

    public StopLossTakeProfitMode StopLossTakeProfitMode
    {
        get => _stopLossTakeProfitMode;
        set
        {
            // The two radio-style flags are notified only on a real mode change.
            if (!Set(ref _stopLossTakeProfitMode, value)) return;
            OnPropertyChanged(nameof(IsFixedStopLossTakeProfit));
            OnPropertyChanged(nameof(IsAiStopLossTakeProfit));
        }
    }
    private StopLossTakeProfitMode _stopLossTakeProfitMode;

    public bool IsFixedStopLossTakeProfit
    {
        get => StopLossTakeProfitMode == StopLossTakeProfitMode.FixedPoints;
        // A false assignment is ignored, so only the checked option sets the mode.
        set { if (value) StopLossTakeProfitMode = StopLossTakeProfitMode.FixedPoints; }
    }

    public bool IsAiStopLossTakeProfit
    {
        get => StopLossTakeProfitMode == StopLossTakeProfitMode.Ai;
        set { if (value) StopLossTakeProfitMode = StopLossTakeProfitMode.Ai; }
    }

    /// <summary>追踪止损止盈总开关。</summary>
    public bool TrailingStopTakeProfitEnabled
    {
        get => _trailingStopTakeProfitEnabled;
        set
        {
            if (!Set(ref _trailingStopTakeProfitEnabled, value)) return;
            OnPropertyChanged(nameof(IsTrailingTriggerVisible));
        }
    }
    private bool _trailingStopTakeProfitEnabled;
    public bool IsTrailingTriggerVisible => TrailingStopTakeProfitEnabled;

    /// <summary>是否允许启用订单的部分平仓追踪。</summary>
    public bool TrailingPartialCloseEnabled { get => _trailingPartialCloseEnabled; set => Set(ref _trailingPartialCloseEnabled, value); }
    private bool _trailingPartialCloseEnabled;
    /// <summary>
    /// A cleared trigger becomes "0" here, which SaveCore then rejects because the minimum is 300.
    /// </summary>
    public string TrailingStopTakeProfitTriggerPoints { get => _trailingStopTakeProfitTriggerPoints; set => Set(ref _trailingStopTakeProfitTriggerPoints, DefaultZero(value)); }
    public string BuyEntryDistancePoints { get => _buyEntryDistancePoints; set => Set(ref _buyEntryDistancePoints, value); }
    public string SellEntryDistancePoints { get => _sellEntryDistancePoints; set => Set(ref _sellEntryDistancePoints, value); }
    public string SupportSellDistancePoints { get => _supportSellDistancePoints; set => Set(ref _supportSellDistancePoints, value); }
    public string ResistanceBuyDistancePoints { get => _resistanceBuyDistancePoints; set => Set(ref _resistanceBuyDistancePoints, value); }
    public bool ShowTradeSuccessPopup { get => _showTradeSuccessPopup; set => Set(ref _showTradeSuccessPopup, value); }
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private void LoadFromSettings()
    {
        _suppressDirty = true;

        AppSettings.TradingOptions t = _settings.Trading;
        Direction = t.DirectionEnum;
        // Invariant formatting matches the invariant parsing in SaveCore, so a volume of 0.01
        // stays "0.01" on every system locale.
        Volume = t.Volume.ToString(CultureInfo.InvariantCulture);
        MinRiskReward = t.MinRiskReward.ToString(CultureInfo.InvariantCulture);
        MagicNumber = t.MagicNumber.ToString(CultureInfo.InvariantCulture);
        AnalysisIntervalMinutes = t.AnalysisIntervalMinutes.ToString(CultureInfo.InvariantCulture);
        OverrideSlPoints = t.OverrideSlPoints.ToString(CultureInfo.InvariantCulture);
        OverrideTpPoints = t.OverrideTpPoints.ToString(CultureInfo.InvariantCulture);
        StopLossTakeProfitMode = t.StopLossTakeProfitMode;
        TrailingStopTakeProfitEnabled = t.TrailingStopTakeProfitEnabled;
        TrailingPartialCloseEnabled = t.TrailingPartialCloseEnabled;
        // Raised to at least 300 to match SaveCore's minimum; a stored 100 is shown as "300".
        TrailingStopTakeProfitTriggerPoints = Math.Max(300, t.TrailingStopTakeProfitTriggerPoints)
            .ToString(CultureInfo.InvariantCulture);
        BuyEntryDistancePoints = t.BuyEntryDistancePoints.ToString(CultureInfo.InvariantCulture);
        SellEntryDistancePoints = t.SellEntryDistancePoints.ToString(CultureInfo.InvariantCulture);
        SupportSellDistancePoints = t.SupportSellDistancePoints.ToString(CultureInfo.InvariantCulture);
        ResistanceBuyDistancePoints = t.ResistanceBuyDistancePoints.ToString(CultureInfo.InvariantCulture);
        ShowTradeSuccessPopup = t.ShowTradeSuccessPopup;
        int savedId = t.PromptSetPk;
        int activeId = _prompts.ResolveActive(_settings).Item1;
        // Same fallback as RefreshSets, but it starts from the saved PromptSetPk instead of the
        // previous selection.
        SelectedPromptSetId = PromptSets.Any(p => p.Id == savedId) ? savedId
            : PromptSets.Any(p => p.Id == activeId) ? activeId : 0;
        // When the fallback picked a different existing set, the saved id is corrected and written
        // at once; any exception from Save is swallowed so loading still finishes.
        if (SelectedPromptSetId > 0 && t.PromptSetPk != SelectedPromptSetId)
        {
            t.PromptSetPk = SelectedPromptSetId;
            try { _settings.Save(); } catch { }
        }
        StatusText = "";

        _suppressDirty = false;
        // Resets dirty state last, so edits made before this reload no longer count.
        _isDirty = false;
    }

    /// <summary>
    /// Checks run in order, and the first failure sets an error status and returns false before any
    /// setting is changed.
    /// </summary>
    private bool SaveCore()
    {
        PromptSetItem? selectedPrompt = PromptSets.FirstOrDefault(p => p.Id == SelectedPromptSetId);
        // Only a listed set marked unsupported blocks saving; a selection of 0 yields null and
        // passes this check.
        if (selectedPrompt is { IsSupported: false })
        {
            SetStatus("行情数据不支持当前分析周期（未自动保存）", true);
            return false;
        }
        // The volume must be finite and greater than zero; the Float style also accepts forms such
        // as "1e-2".
        if (!double.TryParse(Volume, NumberStyles.Float, CultureInfo.InvariantCulture, out double volume) || !double.IsFinite(volume) || volume <= 0)
        { SetStatus("手数不是有效数字（未自动保存）", true); return false; }
        if (!double.TryParse(MinRiskReward, NumberStyles.Float, CultureInfo.InvariantCulture, out double minRiskReward) || !double.IsFinite(minRiskReward) || minRiskReward < 0)
        { SetStatus("最低风险收益比格式错（未自动保存）", true); return false; }
        if (!long.TryParse(MagicNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out long magic) || magic <= 0)
        { SetStatus("魔术号必须为正整数（未自动保存）", true); return false; }
        // A positive magic number is still refused when CopyMagic.IsReservedForCopy reports it as
        // reserved.
        if (CopyMagic.IsReservedForCopy(magic))
        { SetStatus($"魔术号不能大于等于 {CopyMagic.Base}（跟单保留区间，未自动保存）", true); return false; }
        if (!int.TryParse(AnalysisIntervalMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out int interval) || interval < 1)
        { SetStatus("分析间隔最小 1 分钟（未自动保存）", true); return false; }
        if (!int.TryParse(OverrideSlPoints, NumberStyles.Integer, CultureInfo.InvariantCulture, out int overrideSlPoints) || overrideSlPoints < 0)
        { SetStatus("手动止损点数必须为非负整数（未自动保存）", true); return false; }
        if (!int.TryParse(OverrideTpPoints, NumberStyles.Integer, CultureInfo.InvariantCulture, out int overrideTpPoints) || overrideTpPoints < 0)
        { SetStatus("手动止盈点数必须为非负整数（未自动保存）", true); return false; }
        if (!int.TryParse(TrailingStopTakeProfitTriggerPoints, NumberStyles.Integer, CultureInfo.InvariantCulture, out int trailingTriggerPoints)
            || trailingTriggerPoints < 300)
        { SetStatus("追踪触发点位最小为 300 点（未自动保存）", true); return false; }
        // Blank entry distances count as 0, while negative or non-integer text is rejected.
        if (!TryParseOptionalPoints(BuyEntryDistancePoints, out int buyEntryDistancePoints))
        { SetStatus("多单开仓价距离必须为非负整数（未自动保存）", true); return false; }
        if (!TryParseOptionalPoints(SellEntryDistancePoints, out int sellEntryDistancePoints))
        { SetStatus("空单开仓价距离必须为非负整数（未自动保存）", true); return false; }
        if (!TryParseOptionalPoints(SupportSellDistancePoints, out int supportDistance))
        { SetStatus("支撑位距离必须为非负整数（未自动保存）", true); return false; }
        if (!TryParseOptionalPoints(ResistanceBuyDistancePoints, out int resistanceDistance))
        { SetStatus("压力位距离必须为非负整数（未自动保存）", true); return false; }

        var trading = _settings.Trading;
        // The JSON round trip yields a separate copy, so options this page does not edit keep
        // their values and the original object stays intact for rollback; a null result falls back
        // to new defaults.
        var nTrading = JsonSerializer.Deserialize<AppSettings.TradingOptions>(JsonSerializer.Serialize(trading)) ?? new AppSettings.TradingOptions();
        // Direction is stored as the enum's name string.
        nTrading.Direction = Direction.ToString();
        nTrading.Volume = volume;
        nTrading.MinRiskReward = minRiskReward;
        nTrading.MagicNumber = magic;
        nTrading.AnalysisIntervalMinutes = interval;
        nTrading.OverrideSlPoints = overrideSlPoints;
        nTrading.OverrideTpPoints = overrideTpPoints;
        nTrading.StopLossTakeProfitMode = StopLossTakeProfitMode;
        nTrading.TrailingStopTakeProfitEnabled = TrailingStopTakeProfitEnabled;
        nTrading.TrailingPartialCloseEnabled = TrailingPartialCloseEnabled;
        nTrading.TrailingStopTakeProfitTriggerPoints = trailingTriggerPoints;
        nTrading.BuyEntryDistancePoints = buyEntryDistancePoints;
        nTrading.SellEntryDistancePoints = sellEntryDistancePoints;
        nTrading.SupportSellDistancePoints = supportDistance;
        nTrading.ResistanceBuyDistancePoints = resistanceDistance;
        nTrading.ShowTradeSuccessPopup = ShowTradeSuccessPopup;
        nTrading.PromptSetPk = SelectedPromptSetId;

        // 方案改变时套用方案自带的置信度阈值；保存失败则恢复原值。
        PromptConfidenceDefaults? selectedConfidence = GetSelectedPromptConfidence(trading.PromptSetPk);
        // The current thresholds are captured because they are overwritten in place before Save
        // runs.
        int oldAi1Confidence = _settings.Ai1.MinConfidence;
        int oldAi2Confidence = _settings.Ai2.MinApproveConfidence;
        int oldAi3Confidence = _settings.Ai3.MinCloseConfidence;
        if (selectedConfidence != null)
        {
            _settings.Ai1.MinConfidence = selectedConfidence.Ai1;
            _settings.Ai2.MinApproveConfidence = selectedConfidence.Ai2;
            _settings.Ai3.MinCloseConfidence = selectedConfidence.Ai3;
        }

        try
        {
            // The new options are assigned before Save so that the file receives them.
            _settings.Trading = nTrading;
            _settings.Save();
        }
        catch (Exception ex)
        {
            // Restores the original options object and the three thresholds, so memory matches
            // what was last saved.
            _settings.Trading = trading;
            _settings.Ai1.MinConfidence = oldAi1Confidence;
            _settings.Ai2.MinApproveConfidence = oldAi2Confidence;
            _settings.Ai3.MinCloseConfidence = oldAi3Confidence;
            SetStatus("自动保存失败: " + ex.Message, true);
            _onError?.Invoke("保存 appsettings.json 失败: " + ex.Message);
            return false;
        }
        // The scheduler is refreshed only after a successful save.
        _scheduler.UpdateFromSettings();

        _isDirty = false;
        // A success message clears itself after the timer interval.
        SetStatus($"已自动保存 {DateTime.Now:HH:mm:ss}");
        return true;
    }

    /// <summary>
    /// Restarts the timer on each call; error messages stop it and stay until another status
    /// replaces them.
    /// </summary>
    private void SetStatus(string text, bool isError = false)
    {
        StatusText = text;
        _statusIsError = isError;
        _statusTimer.Stop();
        if (!isError)
            _statusTimer.Start();
    }

    private static string DefaultZero(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "0" : value;

    /// <summary>
    /// Blank input counts as 0 points; any other text must be a non-negative integer.
    /// </summary>
    private static bool TryParseOptionalPoints(string? value, out int points)
    {
        if (string.IsNullOrWhiteSpace(value)) { points = 0; return true; }
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out points) && points >= 0;
    }

    public sealed record DirectionItem(TradeDirection Value, string Label);
    public sealed record PromptSetItem(int Id, string Display, bool IsSupported, string Group);

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns whether the value changed. Only a real change raises PropertyChanged under the
    /// calling property's name and, unless suppressed, marks the model dirty.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        if (!_suppressDirty) _isDirty = true;
        return true;
    }
}
