/*
 * Edits the AI-1, AI-2 and AI-3 options held in AppSettings through bindable string and bool
 * properties, then validates them, writes them back, saves the settings and tells the
 * AnalysisScheduler to reload. LoadFromSettings copies settings into the properties while
 * _suppressDirty is set, so only user edits mark the form dirty through Set. SaveCore runs from
 * the Save command, or from AutoSaveIfDirtyAsync when the form is dirty. It reports its outcome in
 * StatusText, where a success message clears itself after three seconds and an error stays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.Services;

namespace AiTrader.ViewModels
{
    /// <summary>
    /// AI 模型 Tab VM：绑定 AppSettings.Ai1/Ai2/Ai3 的表单。
    /// 点保存按钮或切 tab 离开时保存；模型与 ApiKey 输入框每次载入均清空，不从配置回显。
    /// </summary>
    public sealed class AiModelViewModel : INotifyPropertyChanged
    {
        private readonly AppSettings _settings;
        private readonly AnalysisScheduler _scheduler;
        private readonly Action<string>? _onError;
        /// <summary>
        /// One-shot timer that clears a success status; SetStatus restarts it and its Tick handler
        /// stops it.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        /// <summary>
        /// Records a user edit made since the last load or successful save.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// True only while LoadFromSettings is assigning properties, so those assignments do not
        /// count as edits.
        /// </summary>
        private bool _suppressDirty;
        /// <summary>
        /// Whether StatusText currently holds a validation or save error, which the timer must not
        /// clear.
        /// </summary>
        private bool _statusIsError;
        private bool _ai3Enabled;

        /// <summary>AI-1 候选模型列表；本地无默认状态（_ai1Model=""），
        /// 每次载入选择器显示占位项，用户选择后才产生值。</summary>
        public IReadOnlyList<string> Ai1Models { get; } = new[] { "gpt-5.4",
            "Gemini 3.1 Pro (谷歌旗舰,推理视觉顶级)", "GPT-5 (成熟稳定,综合能力强)", "qwen2.5-vl-72b-instruct", "qwen-vl-max-latest" };
        /// <summary>AI-2 候选模型列表：与 Ai1Models 同一组模型。</summary>
        public IReadOnlyList<string> Ai2Models { get; } = new[] { "gpt-5.4",
            "GPT-5 (成熟稳定,综合能力强)", "Gemini 3.1 Pro (谷歌旗舰,推理视觉顶级)", "qwen2.5-vl-72b-instruct", "qwen-vl-max-latest" };

        /// <summary>AI-3（持仓审查）候选模型列表。</summary>
        public IReadOnlyList<string> Ai3Models { get; } = new[] { "gpt-5.4", "Gemini 2.5 Flash (快速 + 思考能力)",
            "Gemini 3.1 Pro (谷歌旗舰,推理视觉顶级)", "qwen2.5-vl-72b-instruct" };

        /// <summary>
        /// Model and key fields start empty and LoadFromSettings empties them again on each load.
        /// Numeric fields are kept as text so invalid input can be held in the form and reported at
        /// save time.
        /// </summary>
        private string _ai1Model = "";
        private string _ai1ApiKey = "";
        private string _ai1MinConfidence = "60";
        private bool _ai2Enabled = true;
        private string _ai2Model = "";
        private string _ai2ApiKey = "";
        private string _ai2MinApproveConfidence = "70";
        private string _ai3Model = "";
        private string _ai3ApiKey = "";
        private string _monitorIntervalMinutes = "15";
        private string _minCloseConfidence = "85";
        private string _profitProtectionPoints = "0";
        private string _minHoldMinutes = "3";
        private bool _allowAutoClose = true;
        private bool _allowTightenSl = true;
        private string _statusText = "";

        public ICommand ResetCommand { get; }
        public ICommand SaveCommand { get; }

        public AiModelViewModel(AppSettings settings, AnalysisScheduler scheduler, Action<string>? onError = null)
        {
            _settings = settings;
            _scheduler = scheduler;
            _onError = onError;

            _statusTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            // Stops itself after the first tick, so each success message is cleared once, three
            // seconds after it was set.
            _statusTimer.Tick += (_, _) =>
            {
                _statusTimer.Stop();
                if (!_statusIsError) StatusText = "";
            };

            // Reset discards edits and reloads the saved values through the same path the
            // constructor uses.
            ResetCommand = new RelayCommand(_ => LoadFromSettings());
            SaveCommand = new RelayCommand(_ => SaveCore());

            LoadFromSettings();
        }

        /// <summary>切 tab 离开时自动保存；未修改则跳过。</summary>
        public async Task AutoSaveIfDirtyAsync()
        {
            // Returns a completed task without saving when nothing was edited since the last load
            // or successful save.
            if (!_isDirty) return;
            await Task.Run(() => { });
            SaveCore();
        }

        /// <summary>丢弃本 tab 未保存修改、重新载入当前已保存配置。</summary>
        public void ReloadFromSettings() => LoadFromSettings();

        // ---- AI-1 ----
        public string Ai1Model { get => _ai1Model; set => Set(ref _ai1Model, value); }
        /// <summary>
        /// Each setter goes through Set, which raises PropertyChanged and marks the form dirty
        /// unless a load is in progress.
        /// </summary>
        public string Ai1ApiKey { get => _ai1ApiKey; set => Set(ref _ai1ApiKey, value); }
        public string Ai1MinConfidence { get => _ai1MinConfidence; set => Set(ref _ai1MinConfidence, value); }

        // ---- AI-2 ----
        public bool Ai2Enabled { get => _ai2Enabled; set => Set(ref _ai2Enabled, value); }
        public string Ai2Model { get => _ai2Model; set => Set(ref _ai2Model, value); }
        public string Ai2ApiKey { get => _ai2ApiKey; set => Set(ref _ai2ApiKey, value); }
        public string Ai2MinApproveConfidence { get => _ai2MinApproveConfidence; set => Set(ref _ai2MinApproveConfidence, value); }

        // ---- AI-3 ----
        public bool Ai3Enabled { get => _ai3Enabled; set => Set(ref _ai3Enabled, value); }
        public string Ai3Model { get => _ai3Model; set => Set(ref _ai3Model, value); }
        public string Ai3ApiKey { get => _ai3ApiKey; set => Set(ref _ai3ApiKey, value); }
        public string MonitorIntervalMinutes { get => _monitorIntervalMinutes; set => Set(ref _monitorIntervalMinutes, value); }
        public string MinCloseConfidence { get => _minCloseConfidence; set => Set(ref _minCloseConfidence, value); }
        public string ProfitProtectionPoints { get => _profitProtectionPoints; set => Set(ref _profitProtectionPoints, value); }
        public string MinHoldMinutes { get => _minHoldMinutes; set => Set(ref _minHoldMinutes, value); }
        public bool AllowAutoClose { get => _allowAutoClose; set => Set(ref _allowAutoClose, value); }
        public bool AllowTightenSl { get => _allowTightenSl; set => Set(ref _allowTightenSl, value); }

        public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

        /// <summary>
        /// Order matters here: the flag is raised before the assignments and dropped after them,
        /// then _isDirty is cleared. A reload therefore always leaves the form clean, even if the
        /// user had edited it.
        /// </summary>
        private void LoadFromSettings()
        {
            _suppressDirty = true;
            Ai1Model = "";
            Ai1ApiKey = "";
            // Invariant formatting matches the invariant parsing in SaveCore, so a value
            // round-trips whatever the user's culture.
            Ai1MinConfidence = _settings.Ai1.MinConfidence.ToString(CultureInfo.InvariantCulture);

            Ai2Enabled = _settings.Ai2.Enabled;
            Ai2Model = "";
            Ai2ApiKey = "";
            Ai2MinApproveConfidence = _settings.Ai2.MinApproveConfidence.ToString(CultureInfo.InvariantCulture);

            Ai3Enabled = _settings.Ai3.Enabled;
            Ai3Model = "";
            Ai3ApiKey = "";
            MonitorIntervalMinutes = _settings.Ai3.MonitorIntervalMinutes.ToString(CultureInfo.InvariantCulture);
            MinCloseConfidence = _settings.Ai3.MinCloseConfidence.ToString(CultureInfo.InvariantCulture);
            ProfitProtectionPoints = _settings.Ai3.ProfitProtectionPoints.ToString(CultureInfo.InvariantCulture);
            MinHoldMinutes = _settings.Ai3.MinHoldMinutes.ToString(CultureInfo.InvariantCulture);
            AllowAutoClose = _settings.Ai3.AllowAutoClose;
            AllowTightenSl = _settings.Ai3.AllowTightenSl;
            StatusText = "";
            _suppressDirty = false;
            _isDirty = false;
        }

        /// <summary>
        /// All six numeric fields are checked before anything is written, and the first failure
        /// returns with an error status, so invalid input never leaves settings partly updated.
        /// NumberStyles.Integer accepts surrounding spaces and a sign: " 75" passes, while "75.5"
        /// and "150" fail the confidence check.
        /// </summary>
        private void SaveCore()
        {
            // ---- 逐字段校验 ----
            if (!int.TryParse(Ai1MinConfidence, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ai1Min) || ai1Min < 0 || ai1Min > 100)
            { SetStatus("AI-1 最低开仓置信度需在 0-100（未保存）", true); return; }
            if (!int.TryParse(Ai2MinApproveConfidence, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ai2Min) || ai2Min < 0 || ai2Min > 100)
            { SetStatus("AI-2 最低批准置信度需在 0-100（未保存）", true); return; }
            // The interval has no upper bound; 0 or a negative value is rejected.
            if (!int.TryParse(MonitorIntervalMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var monitor) || monitor < 1)
            { SetStatus("监控间隔最小 1 分钟（未保存）", true); return; }
            if (!int.TryParse(MinCloseConfidence, NumberStyles.Integer, CultureInfo.InvariantCulture, out var closeConf) || closeConf < 0 || closeConf > 100)
            { SetStatus("平仓最低置信度需在 0-100（未保存）", true); return; }
            if (!int.TryParse(ProfitProtectionPoints, NumberStyles.Integer, CultureInfo.InvariantCulture, out var profitGuard) || profitGuard < 0)
            { SetStatus("盈利保护起点不能为负（未保存）", true); return; }
            if (!int.TryParse(MinHoldMinutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var holdMin) || holdMin < 0)
            { SetStatus("最少持仓时间不能为负（未保存）", true); return; }

            // ---- 写回 settings ----
            _settings.Ai1.MinConfidence = ai1Min;

            _settings.Ai2.Enabled = Ai2Enabled;
            _settings.Ai2.MinApproveConfidence = ai2Min;

            _settings.Ai3.Enabled = Ai3Enabled;
            _settings.Ai3.MonitorIntervalMinutes = monitor;
            _settings.Ai3.MinCloseConfidence = closeConf;
            _settings.Ai3.ProfitProtectionPoints = profitGuard;
            _settings.Ai3.MinHoldMinutes = holdMin;
            _settings.Ai3.AllowAutoClose = AllowAutoClose;
            _settings.Ai3.AllowTightenSl = AllowTightenSl;

            // If Save throws, the in-memory settings already hold the new values. The scheduler is
            // not updated and _isDirty stays true, so a later auto-save tries again.
            try
            {
                _settings.Save();
            }
            catch (Exception ex)
            {
                SetStatus($"保存失败: {ex.Message}", true);
                _onError?.Invoke("保存 appsettings.json 失败: " + ex.Message);
                return;
            }

            // The scheduler is refreshed only after the file save has succeeded.
            _scheduler.UpdateFromSettings();
            _isDirty = false;
            SetStatus($"已保存 {DateTime.Now:HH:mm:ss}", false);
        }

        /// <summary>
        /// Stopping the timer first cancels any pending clear left from an earlier success. Only a
        /// success restarts it, so an error text stays until another status replaces it.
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
        /// Returns false and raises nothing when the value is unchanged. CallerMemberName supplies
        /// the property name. StatusText is left out of dirty tracking, so a status message alone
        /// never marks the form dirty or triggers an auto-save.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            if (!_suppressDirty && name != nameof(StatusText)) _isDirty = true;
            return true;
        }
    }
}
