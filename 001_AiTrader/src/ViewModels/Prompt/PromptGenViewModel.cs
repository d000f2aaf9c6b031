using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.ViewModels.Prompt;

/// <summary>
/// 「AI 提示词生成」（克隆分析师）：按所选风格、周期方案、默认置信度与补充要求，
/// 让 AI 一次生成分析 / 风控 / 持仓监控三段提示词，并存为一套新的自定义提示词。
/// 每套按 PromptGeneratePrice 由服务端扣费：生成前强制刷新余额，刷新失败或余额不足都不发起请求。
/// </summary>
public sealed class PromptGenViewModel : INotifyPropertyChanged
{
    private readonly TradeAnalysisAiClient _ai;
    private readonly PromptStore _prompts;
    private readonly Action<string> _onError;
    private readonly BillingService _billing;
    // The UI thread's context when built there (null elsewhere, e.g. in tests).
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current as DispatcherSynchronizationContext;

    private int _ai1StyleIndex;
    private int _ai2StyleIndex;
    private int _ai3StyleIndex;
    private string _timeframes = TimeframePresets.Presets[0].Csv;
    private bool _isUnified = true;
    private string _extraRequirements = "";
    private string _setName = "";
    private string _ai1Confidence = PromptConfidenceDefaults.Standard.Ai1.ToString();
    private string _ai2Confidence = PromptConfidenceDefaults.Standard.Ai2.ToString();
    private string _ai3Confidence = PromptConfidenceDefaults.Standard.Ai3.ToString();
    private string _outputText = "";
    private string _statusText = "";
    private bool _isGenerating;

    public PromptGenViewModel(TradeAnalysisAiClient ai, PromptStore prompts, Action<string> onError, BillingService billing)
    {
        _ai = ai;
        _prompts = prompts;
        _onError = onError;
        _billing = billing;
        GenerateCommand = new AsyncRelayCommand(_ => GenerateAsync(), _ => !_isGenerating);
    }

    public IReadOnlyList<AiStyle> Ai1Styles { get; } =
    [
        new("稳健型", "只在多周期共振、信号清晰时给出 BUY/SELL，其余一律 HOLD"),
        new("均衡型", "信号较明确即可入场，兼顾胜率与机会"),
        new("激进型", "更早识别趋势启动，接受较多试错以换取机会"),
    ];

    public IReadOnlyList<AiStyle> Ai2Styles { get; } =
    [
        new("稳健型", "默认放行，只拦截存在致命风险的交易"),
        new("严格型", "对逆势、止损不合理、追涨杀跌从严否决"),
        new("宽松型", "尽量放行，仅拦截明显自相矛盾的决策"),
    ];

    public IReadOnlyList<AiStyle> Ai3Styles { get; } =
    [
        new("稳健型", "默认持有，多重强反转信号共振才平仓"),
        new("保护型", "盈利后积极收紧止损，优先保护利润"),
        new("趋势型", "尽量让利润奔跑，只在趋势结构破坏时离场"),
    ];

    public int Ai1StyleIndex { get => _ai1StyleIndex; set => Set(ref _ai1StyleIndex, value); }
    public int Ai2StyleIndex { get => _ai2StyleIndex; set => Set(ref _ai2StyleIndex, value); }
    public int Ai3StyleIndex { get => _ai3StyleIndex; set => Set(ref _ai3StyleIndex, value); }

    /// <summary>多周期方案：逗号分隔，只能用服务器采集的 M5–D1。</summary>
    public string Timeframes { get => _timeframes; set => Set(ref _timeframes, value); }
    public bool IsUnified { get => _isUnified; set => Set(ref _isUnified, value); }
    public string ExtraRequirements { get => _extraRequirements; set => Set(ref _extraRequirements, value); }
    /// <summary>新提示词集名称；留空时以周期组合命名。</summary>
    public string SetName { get => _setName; set => Set(ref _setName, value); }
    public string Ai1Confidence { get => _ai1Confidence; set => Set(ref _ai1Confidence, value); }
    public string Ai2Confidence { get => _ai2Confidence; set => Set(ref _ai2Confidence, value); }
    public string Ai3Confidence { get => _ai3Confidence; set => Set(ref _ai3Confidence, value); }

    /// <summary>AI 流式输出的原文。</summary>
    public string OutputText { get => _outputText; private set => Set(ref _outputText, value); }
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public bool IsGenerating
    {
        get => _isGenerating;
        private set
        {
            if (!Set(ref _isGenerating, value)) return;
            if (_ui is not null) Requery();
        }
    }

    public string PriceText => $"每生成一套（三段）提示词扣费 {_billing.PromptGeneratePrice.ToString("0.##", CultureInfo.InvariantCulture)}";

    public ICommand GenerateCommand { get; }

    /// <summary>新提示词集保存后触发（参数为新集 id），供提示词页与交易设置刷新列表。</summary>
    public event Action<int>? SetCreated;

    internal async Task GenerateAsync()
    {
        if (_isGenerating) return;
        // Input is checked before billing, so a typo never costs a refresh or a charge.
        if (!TimeframePresets.IsValidPromptTimeframes(_timeframes, out var timeframes))
        {
            StatusText = "周期方案只能使用 M5、M15、M30、H1、H4、D1，用逗号分隔，且不能重复";
            return;
        }
        PromptConfidenceDefaults confidence;
        try
        {
            var parsed = PromptConfidenceDefaults.Parse(_ai1Confidence, _ai2Confidence, _ai3Confidence);
            PromptConfidenceDefaults.ValidateChange(null, parsed, isNew: true);
            confidence = parsed!;
        }
        catch (ValidationException ex)
        {
            StatusText = ex.Message;
            return;
        }

        IsGenerating = true;
        try
        {
            StatusText = "正在确认余额…";
            // 服务端按套扣费：先强制刷新余额，拿不到账户信息就不生成（fail-closed）
            if (!await _billing.RefreshAsync(force: true))
            {
                StatusText = "服务暂时不可用，请稍后再试";
                _onError("无法连接计费服务器，提示词生成已暂停（fail-closed）");
                return;
            }
            OnPropertyChanged(nameof(PriceText));
            if (_billing.Balance < _billing.PromptGeneratePrice)
            {
                StatusText = $"余额不足：生成一套提示词需 {_billing.PromptGeneratePrice.ToString("0.##", CultureInfo.InvariantCulture)}，"
                             + $"当前余额 {_billing.Balance.ToString("0.##", CultureInfo.InvariantCulture)}，请先充值";
                return;
            }

            OutputText = "";
            StatusText = "AI 正在生成提示词…";
            var instruction = PromptGenerator.Build(_ai1StyleIndex, _ai2StyleIndex, _ai3StyleIndex,
                timeframes, _isUnified, _extraRequirements.Trim(), Ai1Styles.ToList(), Ai2Styles.ToList(),
                Ai3Styles.ToList(), confidence.Ai1, confidence.Ai2, confidence.Ai3);
            var sections = await _ai.GeneratePromptSetStreamAsync(instruction,
                delta => OnUi(() => OutputText += delta), CancellationToken.None);

            var setId = _prompts.Sets.CreateCustom(_prompts.AccountKey, timeframes, _setName, "",
                isCloneAnalyst: true, confidence: confidence);
            _prompts.SaveSet(setId, sections[PromptGenerationResult.Titles[0]],
                sections[PromptGenerationResult.Titles[1]], sections[PromptGenerationResult.Titles[2]]);
            StatusText = $"已生成并保存为自定义提示词「{_prompts.GetSet(setId)?.Name ?? timeframes}」 {DateTime.Now:HH:mm:ss}";
            SetCreated?.Invoke(setId);
        }
        catch (Exception ex)
        {
            StatusText = "生成失败：" + ex.Message;
            _onError("AI 提示词生成失败: " + ex.Message);
        }
        finally
        {
            IsGenerating = false;
        }
        // The server records the charge; the refresh only updates the shown balance.
        try { await _billing.RefreshAsync(force: true); } catch (HttpRequestException) { }
    }

    // Kept apart so CommandManager is only loaded where WPF runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Requery() => CommandManager.InvalidateRequerySuggested();

    /// <summary>流式增量来自后台线程，界面属性只在界面线程改动。</summary>
    private void OnUi(Action action)
    {
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
