/*
 * Keeps an account's prompt sets in SQLite through PromptSetRepository and imports Custom sets
 * once from a legacy text tree. Only Custom sets may be renamed, given a new template, saved or
 * deleted. The selected set ID lives in AppSettings, and ApplyCatalog and ReconcileSelection move
 * it to the base server default when it no longer resolves. ResolveActiveCapture and
 * FreezeForAnalysis cache their results under a key of set ID, preset timeframes and template.
 * Invalidate, which the repository's Changed event also triggers, drops those caches and the
 * loaded edit buffer.
 */
using System;
using System.Linq;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using AiTrader.Services.Data;

namespace AiTrader.Services;

public sealed record AnalysisPromptSnapshot(
    int SetId,
    string Timeframes,
    string Analysis,
    string Risk,
    string Monitor,
    EntryPriceRules? EntryPriceRules = null,
    PromptSetKind Kind = PromptSetKind.Custom)
{
    /// <summary>
    /// Returns the same instance when no comma-separated token equals "M1" exactly. Tokens are not
    /// trimmed, so " M1" does not match. A Custom set with M1 throws instead of being rewritten.
    /// Any other kind gets its timeframes replaced by "M5,M15,M30" and a fixed note prefixed to all
    /// three prompts, so a ServerDefault "M1,M5,H1" becomes "M5,M15,M30".
    /// </summary>
    public AnalysisPromptSnapshot ForSource(bool server)
    {
        if (!Timeframes.Split(',').Contains("M1")) return this;
        if (Kind == PromptSetKind.Custom) throw new InvalidOperationException("实时分析不再提交 M1，请修改自定义周期方案后重试");
        const string note = "本轮仅分析 M5、M15、M30 等实际提供的周期，不提交 M1。\n";
        return this with { Timeframes = "M5,M15,M30", Analysis = note + Analysis, Risk = note + Risk, Monitor = note + Monitor };
    }
}

/// <summary>
/// SelectionChanged is true when the stored ID was replaced by the base default's ID.
/// SelectedDefaultRemoved reports whether the vanished ID was a retired default. SelectedName is
/// the name of the set selected afterwards, or null when none is found.
/// </summary>
public sealed record PromptCatalogUpdate(
    bool SelectionChanged,
    bool SelectedDefaultRemoved,
    string? SelectedName);

/// <summary>
/// 应用侧提示词。SQLite 是唯一数据源；用 Load() 从旧迁移文件同步数据库。
/// </summary>
public sealed class PromptStore
{
    public const string AnalysisFileName = "AI分析提示词.txt";
    public const string RiskFileName = "AI风控提示词.txt";
    public const string MonitorFileName = "AI监控提示词.txt";

    public PromptSetRepository Sets { get; }

    /// <summary>最近一次 LoadForSet 载入的分析提示词。</summary>
    public string Analysis { get; set; } = "";

    public string Risk { get; set; } = "";

    public string Monitor { get; set; } = "";

    private string _accountKey = "";
    private string _dir;
    private readonly string _catalogKey;
    /// <summary>
    /// ID whose roles sit in Analysis, Risk and Monitor; it is 0 after Invalidate, which makes
    /// ResolveAndLoad reload.
    /// </summary>
    private int _loadedSetId;
    private string? _cacheKey;
    /// <summary>
    /// Last ResolveActiveCapture result, valid only while _cacheKey equals the current key.
    /// </summary>
    private (int SetId, string TimeframesCsv, string Template) _cached;
    private string? _promptSnapshotCacheKey;
    /// <summary>
    /// Holds the repository snapshot before entry-price stripping, so stripping and the current
    /// rules are applied again on every FreezeForAnalysis call.
    /// </summary>
    private AnalysisPromptSnapshot? _cachedPromptSnapshot;
    /// <summary>
    /// Raised by Load and FreezeForAnalysis just before they rethrow, so subscribers are notified
    /// and callers still see the exception.
    /// </summary>
    public event System.Action<string>? Error;

    /// <summary>
    /// Fixed instruction text giving the JSON field names and value ranges expected in the analysis
    /// reply; the risk and monitor constants below do the same for their roles.
    /// </summary>
    public const string AnalysisJsonSuffix = "\n\nshort_term_support 和 short_term_resistance 必须从本轮多周期K线中选择离当前价格最近的单一价位；无法可靠判断时返回null；禁止数组、区间或数字字符串。\n请严格返回如下 JSON（不要代码块围栏）：{\"decision\":\"buy|sell|hold\",\"confidence\":0-100,\"market_state\":\"trending_up|trending_down|ranging|volatile\",\"support_levels\":\"关键支撑位和阻力位，如1234\",\"stop_loss_points\":正整数,\"take_profit_points\":正整数,\"short_term_support\":最接近当前价格的短期支撑位数字或null,\"short_term_resistance\":最接近当前价格的短期阻力位数字或null,\"reason\":\"180字的中文说明，需包含各周期信号、支撑阻力位分析、入场理由\"}";
    public const string RiskJsonSuffix = "\n\n请严格返回如下 JSON（不要代码块围栏）：{\"verdict\":\"APPROVE|REJECT\",\"risk_level\":\"low|medium|high\",\"approve_reasons\":\"...\",\"reject_reasons\":\"...\",\"reason\":\"最终判断说明，不超过150字\"}";
    public const string MonitorJsonSuffix = "\n\n请严格返回如下 JSON（不要代码块围栏）：{\"action\":\"HOLD|TIGHTEN|CLOSE\",\"confidence\":0-100,\"new_sl_points\":整数或null,\"reason\":\"不超过150字的中文说明\"}";

    /// <param name="promptsDir">旧提示词目录；为空时使用程序目录下的 Prompts。</param>
    /// <param name="accountKey">登录账户 ID。</param>
    /// <param name="catalogSource">远程后台根地址；用于区分服务器默认集合的作用域。</param>
    public PromptStore(string promptsDir = null, string accountKey = "", string dbPath = null,
        string catalogSource = "")
    {
        _dir = string.IsNullOrWhiteSpace(promptsDir)
            ? System.IO.Path.Combine(System.AppContext.BaseDirectory, "Prompts")
            : promptsDir;
        _accountKey = accountKey ?? "";
        // 服务器默认不属于任何账户，按后台地址区分作用域。
        _catalogKey = "@server-defaults:" + catalogSource.TrimEnd('/').ToLowerInvariant();
        Sets = new PromptSetRepository(dbPath);
        // Any repository change clears the caches, so the next resolve or freeze reads fresh rows.
        Sets.Changed += Invalidate;
    }

    public string AccountKey => _accountKey;

    public void SetAccount(string accountKey, string? promptsDir = null)
    {
        _accountKey = accountKey ?? "";
        if (promptsDir != null) _dir = promptsDir;
        // Cache keys carry no account, so switching accounts must clear them.
        Invalidate();
    }

    /// <summary>
    /// 旧 .txt 只作为可追溯来源，不再成为运行时数据库。
    /// 迁移只在账户数据库首次出现时执行；迁移后数据库即唯一权威。
    /// 迁移源只读取 Custom。
    /// </summary>
    /// <returns>迁移得到的旧目录到新集合 ID 的映射；未迁移时为空。</returns>
    public System.Collections.Generic.Dictionary<string, int> Load()
    {
        var map = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        try
        {
            // Migration runs only when the account has no sets yet and a legacy tree exists. Only
            // Custom sets are imported, and the tree is marked migrated only when at least one set
            // came in, so an empty import is tried again next time.
            if (!Sets.HasAny(_accountKey) && PromptSetFileMigration.HasLegacyTree(_dir))
            {
                var legacySets = PromptSetFileMigration.Read(_dir);
                map = Sets.ImportLegacy(_accountKey, legacySets.Where(s => s.Kind == PromptSetKind.Custom.ToString()).ToList());
                if (map.Count > 0) PromptSetFileMigration.MarkMigrated(_dir);
            }
            // 迁移后清除解析缓存。
            Invalidate();
            return map;
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("提示词集迁移失败（已保留旧文件，下次启动重试）: " + ex.Message);
            throw;
        }
    }

    /// <summary>将指定提示词集的三段载入编辑缓冲并记住其 ID。</summary>
    public void LoadForSet(int setId)
    {
        var set = GetSet(setId);
        // An unknown ID clears all three buffers and leaves _loadedSetId at 0.
        Analysis = set?.Analysis ?? "";
        Risk = set?.Risk ?? "";
        Monitor = set?.Monitor ?? "";
        _loadedSetId = set?.Id ?? 0;
    }

    /// <summary>仅 Custom 提示词可以在本地编辑；默认由后台 Catalog 管理。</summary>
    public bool CanEdit(int setId) => GetSet(setId)?.Kind == PromptSetKind.Custom.ToString();

    private void RequireEditable(int setId)
    {
        // A missing set also fails here, because CanEdit then compares a null kind.
        if (!CanEdit(setId)) throw new InvalidOperationException("默认提示词由后台管理，客户端只能修改自定义提示词。");
    }

    /// <param name="confidence">非 null 且 updateConfidence 为 true 才写入置信度；否则只更新三段提示词。</param>
    public void SaveSet(int setId, string analysis, string risk, string monitor, PromptConfidenceDefaults confidence = null, bool updateConfidence = false)
    {
        RequireEditable(setId);
        Sets.SaveRoles(_accountKey, setId, analysis, risk, monitor, confidence, updateConfidence);
    }

    public System.Collections.Generic.List<PromptSetRow> ListSets() => Sets.ListAvailable(_accountKey, _catalogKey);
    /// <summary>
    /// Each call lists the available sets afresh through ListSets; GetBaseSet takes the first
    /// ServerDefault row in that order.
    /// </summary>
    public PromptSetRow GetSet(int setId) => ListSets().FirstOrDefault(s => s.Id == setId);
    public PromptSetRow GetBaseSet() => ListSets().FirstOrDefault(s => s.Kind == PromptSetKind.ServerDefault.ToString());
    public int CreateCustomSet(string timeframesCsv, string name, string template = "") =>
        Sets.CreateCustom(_accountKey, timeframesCsv, name, template, false, null);
    public int CreateCustomSet(string timeframesCsv, string name, PromptConfidenceDefaults confidence, string template = "") =>
        Sets.CreateCustom(_accountKey, timeframesCsv, name, template, false, confidence);

    public void RenameSet(int setId, string name)
    {
        RequireEditable(setId);
        Sets.Rename(_accountKey, setId, name);
    }

    public void SetSetTemplate(int setId, string template)
    {
        RequireEditable(setId);
        Sets.SetTemplate(_accountKey, setId, template);
    }

    public bool DeleteSet(int setId)
    {
        RequireEditable(setId);
        return Sets.Delete(_accountKey, setId);
    }

    public System.Collections.Generic.Dictionary<int, int> MergeDuplicateCustoms() =>
        Sets.MergeDuplicateCustoms(_accountKey);

    public string ReadRole(int setId, PromptRole role)
    {
        var set = GetSet(setId);
        // Analysis is the fallback for any role other than Risk and Monitor; a missing set yields
        // an empty string.
        return (role switch
        {
            PromptRole.Risk => set?.Risk,
            PromptRole.Monitor => set?.Monitor,
            _ => set?.Analysis,
        }) ?? "";
    }

    /// <summary>
    /// 刷新服务器默认并返回对账结果。若选中的集合已不存在，会回退到基础默认；
    /// 由调用方保存配置。
    /// </summary>
    public PromptCatalogUpdate ApplyCatalog(System.Collections.Generic.IReadOnlyList<DefaultPromptSetDto> catalog, AppSettings settings)
    {
        Sets.ReplaceCatalog(_catalogKey, catalog);
        // Settings may be changed here but are not saved; the caller persists them.
        return ReconcileSelectionWithNotice(settings);
    }

    public bool ReconcileSelection(AppSettings settings) => ReconcileSelectionWithNotice(settings).SelectionChanged;

    public PromptCatalogUpdate ReconcileSelectionWithNotice(AppSettings settings)
    {
        var selected = GetSet(settings.Trading.PromptSetPk);
        if (selected is not null) return new(false, false, selected.Name);
        // Read before the stored ID is overwritten, since it concerns the vanished ID.
        var retired = Sets.IsRetiredDefault(_catalogKey, settings.Trading.PromptSetPk);
        var baseId = GetBaseSet()?.Id ?? 0;
        // Happens when no base set exists and the stored ID is already 0; nothing changes and the
        // name is null.
        if (settings.Trading.PromptSetPk == baseId) return new(false, false, null);
        // Example: stored ID 42 was deleted and the base default is 7, so the setting becomes 7
        // and the result is (true, retired, name of set 7). With no base set it becomes 0.
        settings.Trading.PromptSetPk = baseId;
        Invalidate();
        return new(true, retired, GetSet(baseId)?.Name);
    }

    /// <summary>捕图预设 → 周期逗号串：统一走 <see cref="TimeframePresets.Resolve"/>。</summary>
    public static string PresetCsv(AppSettings settings) =>
        TimeframePresets.Resolve(
            System.Enum.TryParse<TimeframePreset>(settings.Capture.Preset, true, out var p) ? p : default(TimeframePreset),
            settings.Capture.CustomTimeframes);

    /// <summary>
    /// Example: set 5, preset "M5,H1" and a null template give "5|M5,H1|".
    /// </summary>
    private static string BuildCacheKey(AppSettings settings, string presetCsv) =>
        $"{settings.Trading.PromptSetPk}|{presetCsv}|{settings.Capture.Template ?? ""}";

    /// <summary>清除解析缓存；选中集或捕图预设变更时调用，下次 ResolveActive 会重新查库。</summary>
    public void Invalidate()
    {
        _cacheKey = null;
        // Resetting the loaded ID forces the next ResolveAndLoad to reread the buffers. _cached is
        // left as is but cannot be reached while the key is null.
        _loadedSetId = 0;
        _promptSnapshotCacheKey = null;
        _cachedPromptSnapshot = null;
    }

    /// <summary>仅按 SQLite 解析，并缓存结果以避免每次打开设置都查询数据库。</summary>
    public (int SetId, string TimeframesCsv) ResolveActive(AppSettings settings)
    {
        var cap = ResolveActiveCapture(settings);
        return (cap.SetId, cap.TimeframesCsv);
    }

    /// <summary>解析集合 ID、周期与抓图模板（与 <see cref="ResolveActive"/> 共用同一份缓存）。</summary>
    public (int SetId, string TimeframesCsv, string Template) ResolveActiveCapture(AppSettings settings)
    {
        // 捕图预设须参与缓存键：否则切「快速剥头皮」时 PromptSetPk 未动，仍会沿用「风格全面」的缓存。
        var presetCsv = PresetCsv(settings);
        var key = BuildCacheKey(settings, presetCsv);
        if (_cacheKey == key) return _cached;

        var set = GetSet(settings.Trading.PromptSetPk);
        // The returned timeframes come from the set itself; the preset only affects the cache key.
        var tfs = set?.Timeframes ?? "";
        // 默认提示词固定用 Default.tpl；自定义用集合 Template 列，为空时仍用全局模板。
        var tpl = set?.Kind == PromptSetKind.Custom.ToString() && !string.IsNullOrWhiteSpace(set.Template)
                  ? set.Template
                  : set?.Kind != PromptSetKind.Custom.ToString() ? "Default.tpl" : settings.Capture.Template ?? "";
        // With no matching set the result is (0, "", "Default.tpl"), because a null kind counts as
        // not Custom.
        _cached = (set?.Id ?? 0, tfs, tpl);
        _cacheKey = key;
        return _cached;
    }

    /// <summary>
    /// 解析当前选中集并载入提示词缓冲区；仅在集合发生变化时重读数据库。
    /// 返回当前集合 ID。
    /// </summary>
    public int ResolveAndLoad(AppSettings settings)
    {
        var id = ResolveActive(settings).SetId;
        // After Invalidate the buffers reload even for an unchanged set, except when the resolved
        // ID is 0.
        if (_loadedSetId != id) LoadForSet(id);
        return id;
    }

    /// <summary>
    /// 冻结当前选中集的三段提示词供自动分析使用：去除入场价说明并附上当前入场价规则；
    /// 按选中集与捕图预设缓存。
    /// </summary>
    public AnalysisPromptSnapshot FreezeForAnalysis(AppSettings settings)
    {
        try
        {
            var presetCsv = PresetCsv(settings);
            var key = BuildCacheKey(settings, presetCsv);
            var set = _cachedPromptSnapshot;
            // The repository is queried only when nothing is cached or the key differs; account
            // changes rely on Invalidate to clear the snapshot.
            if (set is null || _promptSnapshotCacheKey != key)
            {
                set = Sets.FreezeAvailable(_accountKey, _catalogKey, settings.Trading.PromptSetPk);
                _cachedPromptSnapshot = set;
                _promptSnapshotCacheKey = key;
            }
            // Rules come from the current trading settings on every call and are not cached, so
            // changing them needs no invalidation.
            var rules = EntryPriceRules.From(settings.Trading);
            return set with
            {
                Analysis = EntryPricePrompt.Strip(set.Analysis),
                Risk = EntryPricePrompt.Strip(set.Risk),
                Monitor = EntryPricePrompt.Strip(set.Monitor),
                EntryPriceRules = rules,
            };
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("自动分析提示词转换失败，已停止本轮: " + ex.Message);
            throw;
        }
    }

    /// <summary>以默认周期新建一条 Custom 集合并写入三段。</summary>
    public void Save(string analysis, string risk, string monitor)
    {
        // Each call creates a new Custom set with timeframes "M5,M15,H1,H4" and a fixed name; no
        // existing set is overwritten.
        SaveForTimeframes("M5,M15,H1,H4", analysis, risk, monitor, "自定义", "");
    }

    /// <summary>
    /// 应用设置「提示词模板」弹窗保存：写入/更新 Custom 集合并写库。
    /// 若 <paramref name="existingSetId"/> 指向已有自定义集合则仅覆盖该条（改名/改模板都落到同一条），否则新建。
    /// </summary>
    public int SaveForTimeframes(string timeframesCsv, string analysis, string risk, string monitor,
        string customName = "", string template = "", int existingSetId = 0, bool isCloneAnalyst = false)
    {
        var trimmed = (timeframesCsv ?? "").Trim();
        // Blank, null and the "not used" option all fall back to "M5,M15,H1,H4".
        if (trimmed.Length == 0 || trimmed == "不使用") trimmed = "M5,M15,H1,H4";
        int setId;
        // For an existing set the timeframes argument is ignored. The name changes only when
        // non-blank, while the template is always overwritten, even with an empty string.
        if (existingSetId > 0)
        {
            RequireEditable(existingSetId);
            setId = existingSetId;
            if (!string.IsNullOrWhiteSpace(customName)) Sets.Rename(_accountKey, setId, customName);
            Sets.SetTemplate(_accountKey, setId, template);
        }
        else
        {
            setId = Sets.CreateCustom(_accountKey, trimmed, customName, template, isCloneAnalyst, null);
        }
        // SaveSet checks editability again and writes the three roles without touching confidence.
        SaveSet(setId, analysis, risk, monitor);
        return setId;
    }

    /// <summary>服务器默认分析提示词（旧接口别名，等于基础默认集的 Analysis）。</summary>
    public string GetDefaultAnalysis() => GetDefaultForSet(0, PromptRole.Analysis);
    public string GetDefaultRisk() => GetDefaultForSet(0, PromptRole.Risk);
    public string GetDefaultMonitor() => GetDefaultForSet(0, PromptRole.Monitor);

    /// <param name="setId">集合 ID（未使用，始终读取基础默认集合）。</param>
    public string GetDefaultForSet(int setId, PromptRole role)
    {
        // The base set is the first ServerDefault row from ListSets; without one every role reads
        // as an empty string.
        var def = GetBaseSet();
        return def is not null ? ReadRole(def.Id, role) : "";
    }
}
