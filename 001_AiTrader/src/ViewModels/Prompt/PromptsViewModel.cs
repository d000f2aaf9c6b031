/*
 * Backs a prompt-set editor window. It lists the stored prompt sets from PromptStore in SetOptions
 * and copies the selected set's three prompt texts and three confidence-threshold strings into
 * backing fields for binding. Edits mark the view model dirty. Pending edits are saved through
 * SaveSet when the user saves, when the window closes, before the selection switches to another
 * set, and before an update runs. Editing, deleting and AI rewriting are allowed only for sets
 * whose Kind is "Custom", and none of them while an update is running. Status messages clear after
 * three seconds unless they report an error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using AiTrader.Services;
using System.Windows.Threading;

namespace AiTrader.ViewModels.Prompt;

/// <summary>提示词窗口视图模型。与 macOS PromptsEditorViewModel 对等：多套提示词切换/删除、分页签。</summary>
[SuppressMessage("Performance", "CA1822:将成员标记为 static", Justification = "XAML 绑定")]
public sealed class PromptsViewModel : INotifyPropertyChanged
{
    private readonly PromptStore _prompts;
    // 保留对运行时设置的引用，以便 ResolveActive 取最新激活集。null = 测试构造。
    private readonly AppSettings? _settings;
    private readonly Action<string>? _onError;   // 向主窗口弹出错误横幅
    /// <summary>
    /// True once a bound value has changed since the last load or successful save; it decides
    /// whether a set switch, update or close has to save first.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// While true, Set changes values without marking the view model dirty.
    /// </summary>
    private bool _suppressDirty;
    /// <summary>
    /// One-shot timer that clears a success status three seconds after it is shown; error messages
    /// stay until the next status replaces them.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Read by the timer tick, so an error shown after a success is not wiped by the earlier
    /// success's timer.
    /// </summary>
    private bool _statusIsError;
    private int _selectedSetId;                  // 当前选中的提示词集 id
    public ObservableCollection<PromptSetOption> SetOptions { get; } = new();
    private bool _isUpdating;          // 「更新默认提示词」进行中
    private bool _isCustomSelection;   // 下拉框当前选中项是 Custom
    private bool _reloading;           // 正在重建下拉列表（抑制 setter）

    private string _analysisText = "";
    private string _riskText = "";
    private string _monitorText = "";
    private string _ai1Confidence = "";
    private string _ai2Confidence = "";
    private string _ai3Confidence = "";
    private string _statusText = "";

    /// <summary>AI-1 最低开仓置信度百分比输入。</summary>
    public string Ai1Confidence
    {
        get => _ai1Confidence;
        // Marks dirty after a real change and refreshes the three tab headers, because each header
        // shows the parsed threshold.
        set { if (Set(ref _ai1Confidence, value)) { _isDirty = true; RaiseConfidenceHeaders(); } }
    }

    /// <summary>AI-2 最低批准置信度百分比输入。</summary>
    public string Ai2Confidence
    {
        get => _ai2Confidence;
        set { if (Set(ref _ai2Confidence, value)) { _isDirty = true; RaiseConfidenceHeaders(); } }
    }

    /// <summary>AI-3 最低平仓置信度百分比输入。</summary>
    public string Ai3Confidence
    {
        get => _ai3Confidence;
        set { if (Set(ref _ai3Confidence, value)) { _isDirty = true; RaiseConfidenceHeaders(); } }
    }

    /// <summary>AI-1 标签标题含当前置信度（随置信度框实时更新）。</summary>
    public string AnalysisTabHeader => $"牛牛AI分析师(默认置信度阈值:{ParseConfidence(Ai1Confidence, PromptConfidenceDefaults.Standard.Ai1)}%)";
    public string RiskTabHeader => $"牛牛风控审核师(默认置信度阈值:{ParseConfidence(Ai2Confidence, PromptConfidenceDefaults.Standard.Ai2)}%)";
    public string MonitorTabHeader => $"牛牛持仓监控师(默认置信度阈值:{ParseConfidence(Ai3Confidence, PromptConfidenceDefaults.Standard.Ai3)}%)";

    /// <summary>
    /// Returns the fallback unless the text parses as an integer in the inclusive range 0..100. For
    /// example, "-1" or "101" give the fallback, and "0" gives 0.
    /// </summary>
    private static int ParseConfidence(string? value, int fallback)
        => int.TryParse(value, out var n) && n is >= 0 and <= 100 ? n : fallback;

    private void RaiseConfidenceHeaders()
    {
        OnPropertyChanged(nameof(AnalysisTabHeader));
        OnPropertyChanged(nameof(RiskTabHeader));
        OnPropertyChanged(nameof(MonitorTabHeader));
    }

    public ICommand UpdatePromptsCommand { get; }   // 「更新默认提示词」
    public ICommand DeleteCommand { get; }          // 删除所选自定义提示词（确认弹窗留 View）
    public ICommand AiEditCommand { get; }          // ！AI！：把用户要求拿给 AI 重写系统提示词

    /// <summary>打开置信度阈值编辑弹层。</summary>
    public ICommand EditConfidenceCommand { get; }
    /// <summary>显示置信度编辑弹层（由 View 注入）。</summary>
    public Action<PromptConfidenceDefaults>? ShowConfidenceEditor { get; set; }

    /// <summary>「！AI！」执行入口（由 View 注入）：
    /// 把当前系统提示词转交给 AI；返回 true 表示成功，随后重新加载可见 tab。</summary>
    public Func<PromptSetRow, PromptTab, bool>? EditWithAi { get; set; }

    public ICommand SaveCommand { get; }
    public Func<Task<string>>? UpdatePromptsAsync { get; set; }
    /// <summary>删除前的确认弹窗（由 View 注入），返回 true 才删除。</summary>
    public Func<string, bool>? ConfirmDelete { get; set; }
    /// <summary>删除被拒绝时通知 View。</summary>
    public Action<string>? NotifyDeleteBlocked { get; set; }
    /// <summary>
    /// Editing needs a Custom set and no running update. IsReadOnly is simply the inverse of
    /// CanEdit.
    /// </summary>
    public bool IsReadOnly => !CanEdit;
    public bool CanEdit => _isCustomSelection && !_isUpdating;
    public bool CanDelete => _isCustomSelection && !_isUpdating;
    public bool CanSelectSet => !_isUpdating;     // 更新中禁切套（语义对齐 macOS）
    public string EditHint
    {
        get
        {
            if (_isCustomSelection)
            {
                return "自定义提示词由您维护";
            }
            return "暂无自定义提示词";
        }
    }

    /// <summary>无全局设置的构造。</summary>
    public PromptsViewModel(PromptStore prompts, Action<string>? onError = null)
        : this(prompts, (AppSettings?)null, onError)
    {
    }

    /// <summary>完整视图模型：用户库 + 全局设置（引用）。</summary>
    /// <param name="onError">异步失败时向主窗口弹出错误横幅。</param>
    public PromptsViewModel(PromptStore prompts, AppSettings? settings, Action<string>? onError = null)
    {
        _prompts = prompts;
        _settings = settings;
        _onError = onError;
        // Background priority keeps the status-clearing tick from competing with input and binding
        // work.
        _statusTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(3) };
        _statusTimer.Tick += (_, _) => { _statusTimer.Stop(); if (!_statusIsError) StatusText = ""; };
        // The can-execute delegates reuse the same flags as the bound properties.
        // InvalidateRequerySuggested is called after those flags change so buttons re-evaluate.
        UpdatePromptsCommand = new RelayCommand(async _ => await UpdateAsync(), _ => !_isUpdating);
        SaveCommand = new RelayCommand(_ => SaveNow(), _ => CanEdit);
        DeleteCommand = new RelayCommand(_ => DeleteNow(), _ => CanDelete);
        AiEditCommand = new RelayCommand(_ => EditWithAiNow(), _ => CanEdit && EditWithAi != null);
        // Repeats the CanEdit check inside the handler because a command can still be invoked
        // after its can-execute state has gone stale. The editor receives the current thresholds
        // with invalid input replaced by the defaults.
        EditConfidenceCommand = new RelayCommand(_ =>
        {
            if (!CanEdit)
            {
                return;
            }
            ShowConfidenceEditor?.Invoke(new PromptConfidenceDefaults(
                ParseConfidence(Ai1Confidence, PromptConfidenceDefaults.Standard.Ai1),
                ParseConfidence(Ai2Confidence, PromptConfidenceDefaults.Standard.Ai2),
                ParseConfidence(Ai3Confidence, PromptConfidenceDefaults.Standard.Ai3)));
        }, _ => CanEdit && ShowConfidenceEditor != null);
        // The order matters: SetOptions must be filled before DefaultSelectedSetId can check
        // membership. The field is assigned directly so the SelectedSetId setter's save-on-switch
        // path is skipped.
        ReloadSets();
        _selectedSetId = DefaultSelectedSetId();
        LoadSetIntoFields(_selectedSetId);
    }

    /// <summary>初始选中项：settings 活动套；无 settings 或不在列表中则退回首项。</summary>
    private int DefaultSelectedSetId()
    {
        if (_settings != null)
        {
            // Item1 of ResolveActive's result is used as the id of the settings' active set. It is
            // only accepted if that id appears in the rebuilt list.
            var activeId = _prompts.ResolveActive(_settings).Item1;
            if (SetOptions.Any(o => o.Id == activeId))
            {
                return activeId;
            }
        }
        // An empty set list yields id 0, and LoadSetIntoFields then finds no row and clears every
        // field.
        return SetOptions.FirstOrDefault()?.Id ?? 0;
    }

    private void ReloadSets()
    {
        // Clearing and refilling the collection can make a bound ComboBox push selection values
        // back. The flag makes the SelectedSetId setter ignore them, and the finally block resets
        // it even if listing or building throws.
        _reloading = true;
        try
        {
            var fresh = PromptSetOptions.Build(_prompts.ListSets());
            SetOptions.Clear();
            foreach (var option in fresh)
            {
                SetOptions.Add(option);
            }
        }
        finally
        {
            _reloading = false;
        }
        OnPropertyChanged(nameof(SelectedSetId));   // 同步 ComboBox 显示（与 macOS 重建时重设 selection 等价）
    }

    public int SelectedSetId
    {
        get => _selectedSetId;
        set
        {
            // Ignores writes during a rebuild, during an update, and for ids that are not in the
            // current list, so the selection cannot point at a missing set.
            if (_reloading || _isUpdating || !SetOptions.Any(o => o.Id == value))
            {
                return;
            }
            if (_selectedSetId == value)
            {
                return;
            }
            // Unsaved edits are saved into the old set before switching. If the save throws, the
            // notification with the unchanged id makes the ComboBox revert and the edits stay in
            // the fields.
            if (_isDirty)
            {
                try { SaveCurrentSet(); }
                catch (Exception ex)
                {
                    SetStatus("保存失败: " + ex.Message, true);
                    _onError?.Invoke("保存提示词失败: " + ex.Message);
                    OnPropertyChanged(nameof(SelectedSetId));   // 取消切换，回弹旧选中项
                    return;
                }
            }
            _selectedSetId = value;
            OnPropertyChanged(nameof(SelectedSetId));
            LoadSetIntoFields(value);
        }
    }

    /// <summary>从磁盘重载套列表。</summary>
    public void ReloadFromDisk()
    {
        ReloadSets();
        // Selection is re-resolved from settings, or falls back to the first set, instead of
        // keeping the previous id, which may no longer exist after an update or delete.
        _selectedSetId = DefaultSelectedSetId();
        OnPropertyChanged(nameof(SelectedSetId));
        LoadSetIntoFields(_selectedSetId);
        // 下一 Dispatcher 周期再通知一次，确保控件同步到新的 _selectedSetId。
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.DataBind, new Action(
            () => OnPropertyChanged(nameof(SelectedSetId))));
    }

    /// <summary>强制让 ComboBox 同步到当前 _selectedSetId。</summary>
    public void ResyncSelection()
    {
        OnPropertyChanged(nameof(SelectedSetId));
    }

    private void LoadSetIntoFields(int setId)
    {
        // Writes backing fields directly, bypassing the setters, so loading never marks dirty. It
        // then raises every dependent property explicitly.
        _suppressDirty = true;
        var row = _prompts.GetSet(setId);
        // A missing row (null) counts as non-Custom, which makes the whole window read-only.
        _isCustomSelection = row?.Kind == "Custom";
        _analysisText = row?.Analysis ?? "";
        _riskText = row?.Risk ?? "";
        _monitorText = row?.Monitor ?? "";
        // A null stored threshold becomes an empty string, which the headers show as the standard
        // default.
        _ai1Confidence = row?.Ai1MinConfidence?.ToString() ?? "";
        _ai2Confidence = row?.Ai2MinApproveConfidence?.ToString() ?? "";
        _ai3Confidence = row?.Ai3MinCloseConfidence?.ToString() ?? "";
        _suppressDirty = false;
        _isDirty = false;
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(EditHint));
        CommandManager.InvalidateRequerySuggested();   // 只读态下保存钮即时禁用
        RaiseTextDerivatives();
        OnPropertyChanged(nameof(AnalysisText));
        OnPropertyChanged(nameof(RiskText));
        OnPropertyChanged(nameof(MonitorText));
        OnPropertyChanged(nameof(Ai1Confidence));
        OnPropertyChanged(nameof(Ai2Confidence));
        OnPropertyChanged(nameof(Ai3Confidence));
        RaiseConfidenceHeaders();
    }

    private void SaveCurrentSet()
    {
        // Quietly does nothing for read-only sets. A missing set throws, so callers report the
        // error instead of losing edits silently.
        if (!CanEdit)
        {
            return;
        }
        var row = _prompts.GetSet(_selectedSetId)
            ?? throw new InvalidOperationException("提示词集不存在。");
        // Any exception from parsing, validating against the stored thresholds, or SaveSet
        // propagates before _isDirty is cleared, so the edits remain pending.
        var confidence = PromptConfidenceDefaults.Parse(_ai1Confidence, _ai2Confidence, _ai3Confidence);
        PromptConfidenceDefaults.ValidateChange(PromptConfidenceDefaults.FromNullable(
            row.Ai1MinConfidence,
            row.Ai2MinApproveConfidence,
            row.Ai3MinCloseConfidence), confidence, false);
        _prompts.SaveSet(_selectedSetId, _analysisText, _riskText, _monitorText, confidence, true);
        _isDirty = false;   // 只在成功后清脏
    }

    /// <summary>
    /// Returns null on success or the error text on failure, so the editor overlay can show the
    /// message itself as well as the status bar.
    /// </summary>
    public string? SaveConfidenceThresholds(PromptConfidenceDefaults confidence)
    {
        if (!CanEdit)
        {
            return "当前提示词不可编辑，请重新打开窗口。";
        }
        try
        {
            // The thresholds are saved together with the current, possibly unsaved, prompt texts,
            // so those texts are persisted too.
            _prompts.SaveSet(_selectedSetId, _analysisText, _riskText, _monitorText, confidence, updateConfidence: true);
            // These setters mark dirty and refresh the headers; _isDirty is cleared afterwards
            // because the values were just saved.
            Ai1Confidence = confidence.Ai1.ToString();
            Ai2Confidence = confidence.Ai2.ToString();
            Ai3Confidence = confidence.Ai3.ToString();
            _isDirty = false;
            SetStatus($"置信度阈值已保存 {DateTime.Now:HH:mm:ss}", false);
            return null;
        }
        catch (Exception ex)
        {
            var message = "保存置信度阈值失败：" + ex.Message;
            SetStatus(message, true);
            _onError?.Invoke(message);
            return message;
        }
    }

    /// <summary>「！AI！」：把当前系统提示词交给 AI 重写，成功后重新加载该套。仅自定义套生效。</summary>
    private void EditWithAiNow()
    {
        if (!CanEdit || EditWithAi is null)
        {
            return;
        }
        try
        {
            var row = _prompts.GetSet(_selectedSetId);
            if (row?.Kind != "Custom")
            {
                return;
            }

            // ① 把当前编辑中的文本带入该套
            row.Analysis = _analysisText;
            row.Risk = _riskText;
            row.Monitor = _monitorText;

            // ② 交给 AI 重写
            if (!EditWithAi(row, SelectedTab))
            {
                return;   // 提示 / 取消 / 失败
            }

            // ③ 整套重新加载，确保框里是 AI 的新结果
            var ai1 = _ai1Confidence;
            var ai2 = _ai2Confidence;
            var ai3 = _ai3Confidence;
            LoadSetIntoFields(row.Id);
            Ai1Confidence = ai1;
            Ai2Confidence = ai2;
            Ai3Confidence = ai3;
            SetStatus($"已保存 {DateTime.Now:HH:mm:ss}", false);
        }
        catch (Exception ex)
        {
            SetStatus("AI修改失败: " + ex.Message, true);
            _onError?.Invoke("AI修改提示词失败: " + ex.Message);
        }
    }

    private void DeleteNow()
    {
        if (!CanDelete)
        {
            return;
        }
        var row = _prompts.GetSet(_selectedSetId);
        if (row?.Kind != "Custom")
        {
            return;
        }
        // 正在使用则拒绝删除，并通知调用方。
        if (_settings?.Trading.PromptSetPk == row.Id)
        {
            const string tip = "当前正在使用这套提示词，不能删除。请先在交易设置中切换到其他提示词后再删除。";
            SetStatus(tip, true);
            NotifyDeleteBlocked?.Invoke(tip);
            return;
        }
        // Only an explicit true from the injected confirmation proceeds; a missing delegate or
        // null result cancels.
        if (ConfirmDelete?.Invoke($"确定删除自定义提示词「{row.Name}」吗？\n删除后无法恢复。") != true)
        {
            return;
        }
        var deletedId = row.Id;
        try
        {
            // When DeleteSet returns false, the method returns without reloading or showing a
            // status.
            if (!_prompts.DeleteSet(deletedId))
            {
                return;
            }
            // Checked again after deletion. If the settings still reference the deleted id, they
            // are pointed at the first remaining set (0 if none) and saved. A failed save is
            // reported but does not stop the reload.
            if (_settings?.Trading.PromptSetPk == deletedId)
            {
                // 自愈：外部把活动套删了→回落
                var fallbackId = _prompts.ListSets().FirstOrDefault()?.Id ?? 0;
                _settings.Trading.PromptSetPk = fallbackId;
                try { _settings.Save(); }
                catch (Exception saveEx) { _onError?.Invoke("保存提示词选择失败: " + saveEx.Message); }
            }
            // reload 后选第一个可用套
            ReloadFromDisk();
            SetStatus("已删除 " + row.Name, false);
        }
        catch (Exception ex)
        {
            SetStatus("删除失败: " + ex.Message, true);
            _onError?.Invoke("删除提示词失败: " + ex.Message);
        }
    }

    private async Task UpdateAsync()
    {
        if (_isUpdating || UpdatePromptsAsync is null)
        {
            return;
        }
        try
        {
            // Pending edits are saved before _isUpdating is set, because CanEdit turns false
            // during the update and SaveCurrentSet would then skip. If this save throws, control
            // jumps to the catch and the update never runs.
            if (_isDirty && CanEdit)
            {
                SaveCurrentSet();
            }
            _isUpdating = true;
            NotifyEditState();
            SetStatus("正在更新提示词…", false);
            // The returned string is shown as the success status after the list is reloaded with
            // the new data.
            var result = await UpdatePromptsAsync();
            ReloadFromDisk();
            SetStatus(result, false);
        }
        catch (Exception ex)
        {
            SetStatus("更新失败，已保留上次缓存：" + ex.Message, true);
            _onError?.Invoke("更新默认提示词失败: " + ex.Message);
        }
        finally
        {
            // Always cleared in finally, so a failed update does not leave the window locked.
            _isUpdating = false;
            NotifyEditState();
        }
    }

    /// <summary>刷新编辑状态（更新中禁输入/禁保存/禁删/禁切套）。</summary>
    private void NotifyEditState()
    {
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanSelectSet));
        OnPropertyChanged(nameof(CanDelete));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>保存按钮=立即落盘（用户意图直接，比防抖可预期）。</summary>
    private void SaveNow()
    {
        if (!CanEdit)
        {
            return;
        }
        try { SaveCurrentSet(); }
        catch (Exception ex)
        {
            SetStatus("保存失败: " + ex.Message, true);
            _onError?.Invoke("保存提示词失败: " + ex.Message);
            return;
        }
        SetStatus($"已保存 {DateTime.Now:HH:mm:ss}", false);
    }

    /// <summary>窗口关闭前若有未落盘改动则保存一次（与 macOS willCloseNotification 对齐）。</summary>
    public async Task AutoSaveIfDirtyAsync()
    {
        if (!CanEdit || !_isDirty)
        {
            return;
        }
        // Awaits an empty thread-pool task and resumes on the captured context, so the method
        // yields once before saving.
        await Task.Run(() => { }).ConfigureAwait(true);
        try { SaveCurrentSet(); }
        catch (Exception ex)
        {
            SetStatus("保存失败: " + ex.Message, true);
            _onError?.Invoke("保存提示词失败: " + ex.Message);
            return;
        }
        SetStatus($"已保存 {DateTime.Now:HH:mm:ss}", false);
    }

    public PromptTab SelectedTab
    {
        get => _selectedTab;
        // Raises every property that depends on the active tab, so bindings switch to that tab's
        // text, count, placeholder and file name together.
        set
        {
            if (_selectedTab == value)
            {
                return;
            }
            _selectedTab = value;
            OnPropertyChanged(nameof(SelectedTab));
            OnPropertyChanged(nameof(AnalysisTabActive));
            OnPropertyChanged(nameof(RiskTabActive));
            OnPropertyChanged(nameof(MonitorTabActive));
            OnPropertyChanged(nameof(CurrentText));
            OnPropertyChanged(nameof(CharCount));
            OnPropertyChanged(nameof(ShowPlaceholder));
            OnPropertyChanged(nameof(FallbackFileName));
            OnPropertyChanged(nameof(Placeholder));
        }
    }

    private PromptTab _selectedTab;

    /// <summary>RadioButton 直绑：AI-1 分析提示词激活态。</summary>
    public bool AnalysisTabActive => _selectedTab == PromptTab.Analysis;

    /// <summary>AI-2 风控提示词激活态。</summary>
    public bool RiskTabActive => _selectedTab == PromptTab.Risk;

    /// <summary>AI-3 监控提示词激活态。</summary>
    public bool MonitorTabActive => _selectedTab == PromptTab.Monitor;

    /// <summary>AI-1 系统提示词文本。</summary>
    public string AnalysisText
    {
        get => _analysisText;
        // SetPromptText refuses changes on read-only sets. Dependent properties are refreshed only
        // when the edited text belongs to the visible tab.
        set { if (SetPromptText(ref _analysisText, value, PromptTab.Analysis, nameof(AnalysisText)) && _selectedTab == PromptTab.Analysis) RaiseTextDerivatives(); }
    }

    /// <summary>AI-2 风控提示词文本。</summary>
    public string RiskText
    {
        get => _riskText;
        set { if (SetPromptText(ref _riskText, value, PromptTab.Risk, nameof(RiskText)) && _selectedTab == PromptTab.Risk) RaiseTextDerivatives(); }
    }

    /// <summary>AI-3 监控提示词文本。</summary>
    public string MonitorText
    {
        get => _monitorText;
        set { if (SetPromptText(ref _monitorText, value, PromptTab.Monitor, nameof(MonitorText)) && _selectedTab == PromptTab.Monitor) RaiseTextDerivatives(); }
    }

    public string CurrentText
    {
        get
        {
            string result;
            // Any tab value other than Risk or Monitor maps to the analysis text.
            switch (_selectedTab)
            {
                case PromptTab.Risk:
                    result = _riskText;
                    break;
                case PromptTab.Monitor:
                    result = _monitorText;
                    break;
                default:
                    result = _analysisText;
                    break;
            }
            return result;
        }
        set
        {
            // Writes go through the per-tab properties, so the read-only check, dirty marking and
            // notifications apply here too.
            switch (_selectedTab)
            {
                case PromptTab.Risk:
                    RiskText = value;
                    break;
                case PromptTab.Monitor:
                    MonitorText = value;
                    break;
                default:
                    AnalysisText = value;
                    break;
            }
        }
    }

    /// <summary>
    /// For example, a 120-character text on the Risk tab gives 120.
    /// </summary>
    public int CharCount => CurrentText?.Length ?? 0;
    public bool ShowPlaceholder => string.IsNullOrEmpty(CurrentText);
    public string FallbackFileName
    {
        get
        {
            switch (_selectedTab)
            {
                case PromptTab.Risk:
                    return "AI风控提示词.txt";
                case PromptTab.Monitor:
                    return "AI监控提示词.txt";
                default:
                    return "AI分析提示词.txt";
            }
        }
    }   // 选中 tab 的文件名
    public string Placeholder
    {
        get
        {
            // A non-Custom selection always shows the hint to create a custom set, whatever tab is
            // selected.
            if (!_isCustomSelection)
            {
                return "暂无自定义提示词，请先在“克隆分析师”中创建。";
            }
            switch (_selectedTab)
            {
                case PromptTab.Risk:
                    return "AI-2 风控提示词（例:你是独立的风控审核员...）";
                case PromptTab.Monitor:
                    return "AI-3 监控提示词（例:你是持仓风控巡查员...）";
                default:
                    return "AI-1 系统提示词（例:你是一名专业黄金交易分析师...）";
            }
        }
    }

    /// <summary>状态栏文字（"已保存 HH:mm:ss" / 错误信息）；不计入脏标记。</summary>
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private void RaiseTextDerivatives()
    {
        OnPropertyChanged(nameof(CurrentText));
        OnPropertyChanged(nameof(CharCount));
        OnPropertyChanged(nameof(ShowPlaceholder));
    }

    private void SetStatus(string text, bool isError)
    {
        StatusText = text;
        _statusIsError = isError;
        // Stopping first restarts the three-second interval for each new success message. An error
        // stops the timer so the message stays visible.
        _statusTimer.Stop();
        if (!isError)
            _statusTimer.Start();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses the default equality comparer, so assigning an equal value raises nothing and leaves
    /// _isDirty untouched. StatusText changes never count as edits.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(name);
        if (!_suppressDirty && name != nameof(StatusText))
        {
            _isDirty = true;
        }
        return true;
    }

    private bool SetPromptText(ref string field, string value, PromptTab tab, [CallerMemberName] string? name = null)
    {
        // Short-circuits when the set is not editable: the field is not written, no notification
        // is raised, and false is returned.
        return CanEdit && Set(ref field, value, name);
    }

    private void OnPropertyChanged(string? name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
