/*
 * Backs a WPF screen that edits the grid-strategy parameters and starts, pauses or closes the
 * strategy. Every property setter goes through Set, which raises PropertyChanged and restarts an
 * 800 ms auto-save timer, so edits reach EagleEyeConfigStore through SaveCore a moment after
 * typing stops. The use_strategy flag is different: it is written to the store immediately
 * whenever UseStrategy changes. Starting runs a sequence of checks (mode gate, billing activation,
 * the PrepareMt5Async callback) under an _isStarting flag, which also holds off auto-save and
 * Reload. Closing writes a CLOSE TradeCommand through TradeFlagWriter and then pauses the
 * strategy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.ViewModels;

public sealed class TradingStrategyViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    private readonly EagleEyeConfigStore _store;
    private readonly TradeFlagWriter _writer;
    private readonly Action<string>? _onError;
    private readonly Action<string>? _navigate;
    private readonly BillingService? _billing;
    private readonly TradeModeGate _modeGate;
    /// <summary>
    /// Clears a success message three seconds after SetStatus starts it; error messages are never
    /// scheduled for clearing.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
    /// <summary>
    /// Debounce timer that Set restarts on every edit, so a save happens 800 ms after the last
    /// change rather than on each keystroke.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// Set by Set when a property changes, cleared by a successful SaveCore or by LoadFromStore; a
    /// failed validation leaves it set.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// True only inside LoadFromStore, so that loading values from disk neither marks the form
    /// dirty nor writes use_strategy back.
    /// </summary>
    private bool _suppressDirty;
    private bool _statusIsError;
    /// <summary>
    /// Decides whether the stopped-state button reads as start or as resume; it becomes true on the
    /// first toggle or when the store reports the strategy running.
    /// </summary>
    private bool _hasStartedTrading;
    /// <summary>
    /// Guards the asynchronous start sequence against re-entry, and blocks auto-save, Reload and
    /// the pause command while it runs.
    /// </summary>
    private bool _isStarting;

    public ICommand ResetCommand { get; }
    public ICommand PauseStrategyCommand { get; }
    public ICommand CloseStrategyCommand { get; }
    public ICommand BackToListCommand { get; }
    public ICommand ApplyPresetCommand { get; }
    /// <summary>
    /// Supplied by the host; start proceeds only when it exists and returns true.
    /// </summary>
    public Func<Task<bool>>? PrepareMt5Async { get; set; }
    public Func<string>? CurrentTradingSymbol { get; set; }

    /// <summary>
    /// Each item pairs the Direction value sent to the store with its label; the value 2 (both
    /// directions) is listed first.
    /// </summary>
    public IReadOnlyList<DirectionItem> DirectionOptions { get; } =
    [
        new(2, "多空都做"), new(0, "只做多"), new(1, "只做空")
    ];

    public TradingStrategyViewModel(AppSettings settings, EagleEyeConfigStore store, TradeFlagWriter writer,
        Action<string>? onError = null, Action<string>? navigate = null, BillingService? billing = null,
        TradeModeGate? modeGate = null)
    {
        _settings = settings; _store = store; _writer = writer; _onError = onError; _navigate = navigate;
        _billing = billing; _modeGate = modeGate ?? new TradeModeGate();
        _statusTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromSeconds(3) };
        // The check runs at tick time, so an error set within the three seconds is not wiped.
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            if (!_statusIsError) StatusText = "";
        };
        _autoSaveTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(800) };
        _autoSaveTimer.Tick += (_, _) =>
        {
            _autoSaveTimer.Stop();
            // A tick during start is dropped, because the start sequence performs its own SaveCore
            // in a fixed order.
            if (_isStarting) return;
            if (_isDirty) SaveCore();
        };

        ResetCommand = new RelayCommand(_ => LoadFromStore());
        // Enabled when not starting, and either the strategy is running (so it can be paused) or
        // the gate currently allows enabling it.
        PauseStrategyCommand = new RelayCommand(async _ => await PauseStrategyAsync(), _ => !_isStarting && (UseStrategy || _modeGate.CanEnableStrategy));
        CloseStrategyCommand = new RelayCommand(async _ => await CloseStrategyAsync());
        BackToListCommand = new RelayCommand(_ => _navigate?.Invoke("交易策略"));
        ApplyPresetCommand = new RelayCommand(ApplyPreset);
        // Refreshes the block-reason text and re-evaluates command enablement whenever the gate's
        // state changes.
        _modeGate.Changed += () =>
        {
            OnChanged(nameof(StrategyBlockReason));
            CommandManager.InvalidateRequerySuggested();
        };

        LoadFromStore();
        // Assigned after loading in any case, because the UseStrategy setter only touches the gate
        // when the value actually changes, which it does not when the loaded value is false.
        _modeGate.StrategyActive = UseStrategy;
    }

    /// <summary>
    /// Null while the strategy runs, so no block reason is shown for an active strategy.
    /// </summary>
    public string? StrategyBlockReason => UseStrategy ? null : _modeGate.StrategyBlockReason;

    /// <summary>
    /// Preset keys match case-insensitively; an unknown key or a non-string parameter only shows an
    /// error. MaxOrders is left as it was.
    /// </summary>
    private void ApplyPreset(object? parameter)
    {
        if (parameter is not string key || !StrategyPresets.TryGetValue(key, out var preset))
        {
            SetStatus("策略预设无效", true);
            return;
        }

        Direction = 2;
        MagicNumber = "20250101";
        InitLots = "0.01";
        AddLotsBase = "0.01";
        MaxLots = "25";
        TpCoef = "2";
        SlAmount = preset.SlAmount;
        NoSellBuyCnt = "22";
        NoBuySellCnt = "22";
        CloseBiasBuy = "2";
        CloseBiasSell = "2";
        AddLotsFree = "";
        ApplyPresetIntervals(preset.Intervals);
        // Each setter above marked the form dirty; flushing saves right away instead of waiting
        // for the debounce.
        FlushPendingSave();
        SetStatus($"已加载{preset.Name}参数", false);
    }

    private void ApplyPresetIntervals(IReadOnlyList<string> intervals)
    {
        // Each built-in preset supplies exactly 21 values, e.g. 9 + 12 for Conservative and 10 +
        // 11 for the other two.
        if (intervals.Count != 21)
            throw new ArgumentException("Preset must contain 21 intervals.", nameof(intervals));

        Interval1 = intervals[0];
        Interval2 = intervals[1];
        Interval3 = intervals[2];
        Interval4 = intervals[3];
        Interval5 = intervals[4];
        Interval6 = intervals[5];
        Interval7 = intervals[6];
        Interval8 = intervals[7];
        Interval9 = intervals[8];
        Interval10 = intervals[9];
        Interval11 = intervals[10];
        Interval12 = intervals[11];
        Interval13 = intervals[12];
        Interval14 = intervals[13];
        Interval15 = intervals[14];
        Interval16 = intervals[15];
        Interval17 = intervals[16];
        Interval18 = intervals[17];
        Interval19 = intervals[18];
        Interval20 = intervals[19];
        Interval21 = intervals[20];
    }

    /// <summary>
    /// Pausing a running strategy is immediate; only starting goes through the gate, activation and
    /// connection checks.
    /// </summary>
    private async Task PauseStrategyAsync()
    {
        if (_isStarting) return;

        if (UseStrategy)
        {
            ToggleStrategyCore();
            return;
        }

        if (!UseStrategy && !_modeGate.CanEnableStrategy)
        {
            SetStatus(_modeGate.StrategyBlockReason ?? "当前无法开始策略交易", true);
            return;
        }

        // From here every exit path, early returns included, passes through finally, which clears
        // the flag and re-enables commands.
        _isStarting = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            if (_billing is not null)
            {
                if (!await _billing.RefreshAsync(true))
                {
                    SetStatus("无法验证账户激活状态，请稍后重试", true);
                    return;
                }
                if (!_billing.IsActivated)
                {
                    SetStatus("未激活：请先在「我的账户」使用激活码激活后再开始策略交易", true);
                    return;
                }
            }

            // 保护暂存中的最新参数；点击开始时提前停止保存定时器，避免与保存竞争。
            _autoSaveTimer.Stop();
            SetStatus("正在连接 MT5", false);
            if (PrepareMt5Async is null || !await PrepareMt5Async())
            {
                SetStatus("MT5 未连接，未开始交易", true);
                return;
            }

            // Re-checked because the gate may have changed while the awaits above were pending.
            if (!_modeGate.CanEnableStrategy) return;

            // The flag is written as off before the parameters are saved, so the parameters are on
            // disk before ToggleStrategyCore turns the strategy on and persists use_strategy=1.
            _store.SaveUseStrategy(false);
            // A validation or store failure leaves the strategy off; SaveCore has already shown
            // the reason.
            if (SaveCore() == false) return;

            if (!UseStrategy) ToggleStrategyCore();
        }
        catch (Exception ex)
        {
            SetStatus($"开始交易失败: {ex.Message}", true);
            _onError?.Invoke(StatusText);
        }
        finally
        {
            _isStarting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// _hasStartedTrading is set before the flip, so after the first start the stopped-state button
    /// reads as resume instead of start.
    /// </summary>
    private void ToggleStrategyCore()
    {
        if (!_hasStartedTrading)
        {
            _hasStartedTrading = true;
            OnChanged(nameof(PauseButtonText));
        }
        UseStrategy = !UseStrategy;
        FlushPendingSave(); // 立刻写入 use_strategy=0/1
        SetStatus(UseStrategy ? "策略已恢复" : "策略已暂停", false);
    }

    /// <summary>
    /// Validates only the magic number text, not the rest of the form; the symbol is an empty
    /// string when no CurrentTradingSymbol delegate is set.
    /// </summary>
    private async Task CloseStrategyAsync()
    {
        if (!long.TryParse(MagicNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var magic) || magic <= 0)
        { Err("魔术号无效，无法平仓"); return; }

        var cmd = new TradeCommand
        {
            Action = "CLOSE",
            Symbol = CurrentTradingSymbol?.Invoke() ?? "",
            Source = "STRATEGY",
            MagicNumber = magic,
            Comment = "鹰眼稳定版1.3",
        };

        // The command goes to the flag file named here; the strategy is paused only after the
        // write reports success.
        var writeOk = await _writer.WriteAsync(cmd, default, "StrategyClose.flag");
        if (!writeOk)
        { SetStatus("平仓指令写入失败", true); return; }

        UseStrategy = false; FlushPendingSave();
        SetStatus($"已下达策略平仓 (magic={magic})，策略已暂停", false);
    }

    /// <summary>
    /// Cancels the debounce and saves now if anything is pending; nothing is written when the form
    /// is clean.
    /// </summary>
    public void FlushPendingSave()
    {
        _autoSaveTimer.Stop();
        if (_isDirty) SaveCore();
    }

    /// <summary>
    /// Interval values are in dollars, the same unit the form shows, and are converted to points by
    /// SaveCore like any user entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, StrategyPreset> StrategyPresets = new Dictionary<string, StrategyPreset>(StringComparer.OrdinalIgnoreCase)
    {
        ["Conservative"] = new("保守型", "300000",
        [
            .. Enumerable.Repeat("6", 9),
            .. Enumerable.Repeat("7", 12)
        ]),
        ["Balanced"] = new("稳健型", "350000",
        [
            .. Enumerable.Repeat("4", 10),
            .. Enumerable.Repeat("5", 11)
        ]),
        ["Aggressive"] = new("激进型", "400000",
        [
            .. Enumerable.Repeat("2", 10),
            .. Enumerable.Repeat("3", 11)
        ])
    };

    private sealed record StrategyPreset(string Name, string SlAmount, string[] Intervals);

    private bool _useStrategy;
    /// <summary>
    /// Besides the immediate write, Set also marks the form dirty, so the rest of the parameters
    /// follow through the debounced save.
    /// </summary>
    public bool UseStrategy { get => _useStrategy;
        set { if (Set(ref _useStrategy, value))
              {
                  OnChanged(nameof(IsStrategyPaused));
                  OnChanged(nameof(PauseButtonText));
                  OnChanged(nameof(StrategyStateText));
                  OnChanged(nameof(StrategyBlockReason));
                  _modeGate.StrategyActive = _useStrategy;
                  // 暂停/恢复要立刻写入磁盘，不依赖防抖保存
                  if (!_suppressDirty) PersistUseStrategyImmediate();
              }
        }
    }

    /// <summary>
    /// Failures are reported through the status line and the error callback rather than thrown, so
    /// the toggle in memory stays as set.
    /// </summary>
    private void PersistUseStrategyImmediate()
    {
        try
        {
            _store.EnsureMainConfigExists();
            _store.SaveUseStrategy(_useStrategy);
        }
        catch (Exception ex)
        {
            SetStatus($"保存 use_strategy 失败: {ex.Message}", true);
            _onError?.Invoke($"保存 use_strategy 失败: {ex.Message}");
        }
    }

    public bool IsStrategyPaused => !_useStrategy;
    /// <summary>
    /// Three states: running shows pause, stopped after a start shows resume, never started shows
    /// start.
    /// </summary>
    public string PauseButtonText => _useStrategy ? "暂停交易" : (_hasStartedTrading ? "恢复交易" : "开始交易");

    public string StrategyStateText => _useStrategy ? "鹰眼稳定版1.3 策略：运行中" : "鹰眼稳定版1.3 策略：已暂停";

    private int _direction;
    public int Direction { get => _direction; set => Set(ref _direction, value); }

    private string _initLots = "0.01";
    public string InitLots { get => _initLots; set => Set(ref _initLots, value); }

    private string _addLotsBase = "0.01";
    public string AddLotsBase { get => _addLotsBase; set => Set(ref _addLotsBase, value); }

    private string _addLotsFree = "";
    public string AddLotsFree { get => _addLotsFree; set => Set(ref _addLotsFree, value); }

    private string _noSellBuyCnt = "0";
    public string NoSellBuyCnt { get => _noSellBuyCnt; set => Set(ref _noSellBuyCnt, value); }

    private string _noBuySellCnt = "0";
    public string NoBuySellCnt { get => _noBuySellCnt; set => Set(ref _noBuySellCnt, value); }

    private string _maxOrders = "50";
    public string MaxOrders { get => _maxOrders; set => Set(ref _maxOrders, value); }

    private string _maxLots = "10.0";
    public string MaxLots { get => _maxLots; set => Set(ref _maxLots, value); }

    private string _closeBiasBuy = "0";
    public string CloseBiasBuy { get => _closeBiasBuy; set => Set(ref _closeBiasBuy, value); }

    private string _closeBiasSell = "0";
    public string CloseBiasSell { get => _closeBiasSell; set => Set(ref _closeBiasSell, value); }

    private string _tpCoef = "1.0";
    public string TpCoef { get => _tpCoef; set => Set(ref _tpCoef, value); }

    private string _slAmount = "0";
    public string SlAmount { get => _slAmount; set => Set(ref _slAmount, value); }

    private string _magicNumber = "20250101";
    public string MagicNumber { get => _magicNumber; set => Set(ref _magicNumber, value); }

    private string _interval1 = "2";
    public string Interval1 { get => _interval1; set => Set(ref _interval1, value); }

    private string _interval2 = "2";
    public string Interval2 { get => _interval2; set => Set(ref _interval2, value); }

    private string _interval3 = "2";
    public string Interval3 { get => _interval3; set => Set(ref _interval3, value); }

    private string _interval4 = "2";
    public string Interval4 { get => _interval4; set => Set(ref _interval4, value); }

    private string _interval5 = "2";
    public string Interval5 { get => _interval5; set => Set(ref _interval5, value); }

    private string _interval6 = "2";
    public string Interval6 { get => _interval6; set => Set(ref _interval6, value); }

    private string _interval7 = "2";
    public string Interval7 { get => _interval7; set => Set(ref _interval7, value); }

    private string _interval8 = "2";
    public string Interval8 { get => _interval8; set => Set(ref _interval8, value); }

    private string _interval9 = "2";
    public string Interval9 { get => _interval9; set => Set(ref _interval9, value); }

    private string _interval10 = "2";
    public string Interval10 { get => _interval10; set => Set(ref _interval10, value); }

    private string _interval11 = "2";
    public string Interval11 { get => _interval11; set => Set(ref _interval11, value); }

    private string _interval12 = "2";
    public string Interval12 { get => _interval12; set => Set(ref _interval12, value); }

    private string _interval13 = "2";
    public string Interval13 { get => _interval13; set => Set(ref _interval13, value); }

    private string _interval14 = "2";
    public string Interval14 { get => _interval14; set => Set(ref _interval14, value); }

    private string _interval15 = "2";
    public string Interval15 { get => _interval15; set => Set(ref _interval15, value); }

    private string _interval16 = "2";
    public string Interval16 { get => _interval16; set => Set(ref _interval16, value); }

    private string _interval17 = "2";
    public string Interval17 { get => _interval17; set => Set(ref _interval17, value); }

    private string _interval18 = "2";
    public string Interval18 { get => _interval18; set => Set(ref _interval18, value); }

    private string _interval19 = "2";
    public string Interval19 { get => _interval19; set => Set(ref _interval19, value); }

    private string _interval20 = "2";
    public string Interval20 { get => _interval20; set => Set(ref _interval20, value); }

    private string _interval21 = "2";
    public string Interval21 { get => _interval21; set => Set(ref _interval21, value); }

    private string _statusText = "";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    // ── 外部调用：重新从磁盘加载（配置编辑器保存后同步已运行界面）
    public void Reload()
    {
        if (_isStarting) return;
        LoadFromStore();
    }

    // ---- 加载 ----
    private void LoadFromStore()
    {
        _suppressDirty = true;
        UseStrategy = _store.LoadUseStrategy();
        // A strategy already running on disk counts as started, so pausing it later shows resume.
        _hasStartedTrading = UseStrategy;
        OnChanged(nameof(PauseButtonText));
        var o = _store.LoadEagleEye();
        Direction = o.Direction;
        // Numeric fields are shown as invariant-culture text, so the decimal separator is always a
        // point, matching how SaveCore parses them back.
        InitLots = F(o.InitLots);
        AddLotsBase = F(o.AddLotsBase);
        AddLotsFree = o.AddLotsFree ?? "";
        NoSellBuyCnt = o.NoSellBuyCnt.ToString(CultureInfo.InvariantCulture);
        NoBuySellCnt = o.NoBuySellCnt.ToString(CultureInfo.InvariantCulture);
        MaxOrders = o.MaxOrders.ToString(CultureInfo.InvariantCulture);
        MaxLots = F(o.MaxLots);
        CloseBiasBuy = F(o.CloseBiasBuy);
        CloseBiasSell = F(o.CloseBiasSell);
        TpCoef = F(o.TpCoef);
        SlAmount = F(o.SlAmount);
        MagicNumber = o.MagicNumber.ToString(CultureInfo.InvariantCulture);
        // Intervals are stored in points and shown in dollars: a stored 250 becomes "2.5".
        Interval1 = FromPoints(o.Interval1);
        Interval2 = FromPoints(o.Interval2);
        Interval3 = FromPoints(o.Interval3);
        Interval4 = FromPoints(o.Interval4);
        Interval5 = FromPoints(o.Interval5);
        Interval6 = FromPoints(o.Interval6);
        Interval7 = FromPoints(o.Interval7);
        Interval8 = FromPoints(o.Interval8);
        Interval9 = FromPoints(o.Interval9);
        Interval10 = FromPoints(o.Interval10);
        Interval11 = FromPoints(o.Interval11);
        Interval12 = FromPoints(o.Interval12);
        Interval13 = FromPoints(o.Interval13);
        Interval14 = FromPoints(o.Interval14);
        Interval15 = FromPoints(o.Interval15);
        Interval16 = FromPoints(o.Interval16);
        Interval17 = FromPoints(o.Interval17);
        Interval18 = FromPoints(o.Interval18);
        Interval19 = FromPoints(o.Interval19);
        Interval20 = FromPoints(o.Interval20);
        Interval21 = FromPoints(o.Interval21);
        StatusText = "";
        _suppressDirty = false;
        // Discards any pending edit state, so a still-running auto-save tick finds nothing to
        // save.
        _isDirty = false;
    }

    private static string F(double d) => d.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Form intervals are multiplied by this on save and divided by it on load, so "3" is saved as
    /// 300.
    /// </summary>
    private const double UsdToPoints = 100.0;
    private static string FromPoints(double pts) => (pts / UsdToPoints).ToString(CultureInfo.InvariantCulture);

    private bool TryNumD(string s, out double v)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    private bool TryNumI(string s, out int v)
        => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// Validates every field in a fixed order and stops at the first failure, leaving _isDirty set
    /// and the store untouched. Ranges: initial lots and max lots above zero, add-lots base,
    /// counts, tp_coef and sl_amount zero or more, max orders above zero, close biases any number.
    /// AddLotsFree is passed through unchecked.
    /// </summary>
    private bool SaveCore()
    {
        var o = new EagleEyeOptions { Direction = Direction };

        if (!TryNumD(InitLots, out var il) || il <= 0) { Err("初始手数无效"); return false; }
        if (!TryNumD(AddLotsBase, out var al) || al < 0) { Err("加仓基础手数无效"); return false; }
        if (!TryNumI(NoSellBuyCnt, out var nsc) || nsc < 0) { Err("反向加仓次数 (no_sell_buy_cnt) 无效"); return false; }
        if (!TryNumI(NoBuySellCnt, out var nbc) || nbc < 0) { Err("反向加仓次数 (no_buy_sell_cnt) 无效"); return false; }
        if (!TryNumI(MaxOrders, out var mo) || mo <= 0) { Err("最大持仓数无效"); return false; }
        if (!TryNumD(MaxLots, out var ml) || ml <= 0) { Err("最大总手数无效"); return false; }
        if (!TryNumD(CloseBiasBuy, out var cbb)) { Err("close_bias_buy 无效"); return false; }
        if (!TryNumD(CloseBiasSell, out var cbs)) { Err("close_bias_sell 无效"); return false; }
        if (!TryNumD(TpCoef, out var tpc) || tpc < 0) { Err("止盈系数 tp_coef 无效"); return false; }
        if (!TryNumD(SlAmount, out var sla) || sla < 0) { Err("sl_amount 无效"); return false; }
        if (!long.TryParse(MagicNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var magic) || magic <= 0) { Err("魔术号无效"); return false; }
        // Magic numbers in the range CopyMagic reserves for copy trading are refused even when
        // positive.
        if (CopyMagic.IsReservedForCopy(magic))
        { Err($"魔术号不能大于等于 {CopyMagic.Base}（跟单保留区间）"); return false; }

        if (!TryAllIntervals(out var iv))
        { Err("网格间隔 interval_x 必须是非负数字（单位: 美元）"); return false; }

        o.InitLots = il; o.AddLotsBase = al; o.AddLotsFree = AddLotsFree ?? "";
        o.NoSellBuyCnt = nsc; o.NoBuySellCnt = nbc; o.MaxOrders = mo;
        o.MaxLots = ml; o.CloseBiasBuy = cbb; o.CloseBiasSell = cbs;
        o.TpCoef = tpc; o.SlAmount = sla; o.MagicNumber = magic;
        ApplyIntervals(o, iv);

        try
        {
            _store.EnsureMainConfigExists();
            _store.SaveEagleEye(o);
            // The flag is written with the parameters so both reflect the same moment of the form.
            _store.SaveUseStrategy(UseStrategy);
        }
        catch (Exception ex) { SetStatus($"保存失败: {ex.Message}", true); _onError?.Invoke($"保存鹰眼稳定版1.3配置失败: {ex.Message}"); return false; }

        _isDirty = false;
        // A success status, so it clears itself after three seconds.
        SetStatus($"已保存 {DateTime.Now:HH:mm:ss}", false); return true;
    }

    /// <summary>
    /// Returns false on the first blank, non-numeric or negative entry, leaving the rest of the
    /// array unset. Valid entries are converted from dollars to points, e.g. "2.5" becomes 250.
    /// </summary>
    private bool TryAllIntervals(out double[] iv)
    {
        iv = new double[21];
        var texts = new[]
        { Interval1, Interval2, Interval3, Interval4, Interval5, Interval6, Interval7,
          Interval8, Interval9, Interval10, Interval11, Interval12, Interval13, Interval14,
          Interval15, Interval16, Interval17, Interval18, Interval19, Interval20, Interval21 };
        for (int i = 0; i < 21; i++)
        {
            if (!TryNumD(texts[i], out var v) || v < 0) return false;
            iv[i] = v * UsdToPoints;
        }
        return true;
    }

    private static void ApplyIntervals(EagleEyeOptions o, double[] iv)
    {
        o.Interval1 = iv[0]; o.Interval2 = iv[1]; o.Interval3 = iv[2]; o.Interval4 = iv[3]; o.Interval5 = iv[4];
        o.Interval6 = iv[5]; o.Interval7 = iv[6]; o.Interval8 = iv[7]; o.Interval9 = iv[8]; o.Interval10 = iv[9];
        o.Interval11 = iv[10]; o.Interval12 = iv[11]; o.Interval13 = iv[12]; o.Interval14 = iv[13]; o.Interval15 = iv[14];
        o.Interval16 = iv[15]; o.Interval17 = iv[16]; o.Interval18 = iv[17]; o.Interval19 = iv[18]; o.Interval20 = iv[19];
        o.Interval21 = iv[20];
    }

    /// <summary>
    /// Every validation message carries the not-saved suffix and stays on screen, since errors do
    /// not start the clear timer.
    /// </summary>
    private void Err(string s) => SetStatus($"{s}（未保存）", true);

    /// <summary>
    /// Only a success message restarts the three-second clear timer; an error stops any running
    /// timer so it stays until replaced.
    /// </summary>
    private void SetStatus(string text, bool isError)
    {
        StatusText = text;
        _statusIsError = isError;
        _statusTimer.Stop();
        if (!isError) _statusTimer.Start();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and does nothing more when the value is unchanged, so re-assigning the same
    /// value neither notifies nor schedules a save. The property name comes from CallerMemberName.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnChanged(name);
        if (!_suppressDirty)
        {
            _isDirty = true;
            _autoSaveTimer.Stop();
            // Stop then Start restarts the 800 ms interval, which is what makes the save wait for
            // a pause in editing.
            _autoSaveTimer.Start();
        }
        return true;
    }

    private void OnChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public sealed record DirectionItem(int Value, string Label);
}
