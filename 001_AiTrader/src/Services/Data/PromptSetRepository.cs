/*
 * Stores prompt sets per account key through EF Core, and each method opens its own short-lived
 * AppDbContext. A prompt set is three role bodies (analysis, risk, monitor) plus timeframes and
 * optional confidence thresholds. ReplaceCatalog files server defaults under a catalog key, and
 * ListAvailable and FreezeAvailable read those defaults together with the account's Custom rows.
 * EnsureSeeded, FreezeForAnalysis, ImportLegacy and UpsertByGuid work on Base, Builtin and
 * imported rows kept under the account itself. Most reads first run MigrateToBarData, and
 * successful writes raise Changed only after their save or commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using Microsoft.EntityFrameworkCore;

namespace AiTrader.Services.Data;

/// <summary>提示词集 CRUD 与账户级缓存替换。写入前绑定版本，读取处理缺失/空时间框架。</summary>
public sealed class PromptSetRepository
{
    /// <summary>
    /// When null, contexts are built with AppDbContext's parameterless constructor; otherwise every
    /// context is opened on this path.
    /// </summary>
    private readonly string? _dbPath;
    /// <summary>
    /// Raised synchronously on the calling thread after a write has been saved, so handlers see the
    /// committed rows.
    /// </summary>
    public event Action? Changed;

    public PromptSetRepository(string? dbPath = null) => _dbPath = dbPath;

    /// <summary>
    /// A fresh context per call means no tracked entities are shared between methods; rows handed
    /// back are detached once the context is disposed, and editing them saves nothing.
    /// </summary>
    private AppDbContext NewCtx()
        => _dbPath is null ? new AppDbContext() : new AppDbContext(_dbPath);

    private void RaiseChanged() => Changed?.Invoke();

    public List<PromptSetRow> ListAvailable(string accountKey, string catalogKey)
    {
        // Runs in its own transaction before the read, so any Custom rows it rewrites are already
        // stored when the list query executes.
        MigrateToBarData(accountKey);
        using var ctx = NewCtx();
        // OrderBy on a bool puts false first, so ServerDefault rows come before Custom ones;
        // SortOrder then SyncGuid give a stable order inside each group.
        var rows = Available(ctx, accountKey, catalogKey)
            .OrderBy(s => s.Kind == "Custom")
            .ThenBy(s => s.SortOrder)
            .ThenBy(s => s.SyncGuid)
            .ToList();
        // Conversion touches only the materialized rows and no SaveChanges follows, so callers get
        // converted text while stored bodies stay unchanged.
        foreach (var row in rows)
        {
            row.Analysis = row.Analysis is null ? null : BarDataPromptConverter.Convert(row.Analysis);
            row.Risk = row.Risk is null ? null : BarDataPromptConverter.Convert(row.Risk);
            row.Monitor = row.Monitor is null ? null : BarDataPromptConverter.Convert(row.Monitor);
        }
        return rows;
    }

    /// <summary>
    /// Custom rows must belong to the account and ServerDefault rows to the catalog key; Base,
    /// Builtin and RetiredServerDefault rows are never returned. With account "A" and catalog "C",
    /// a Custom row under "C" is excluded.
    /// </summary>
    private static IQueryable<PromptSetRow> Available(AppDbContext ctx, string accountKey, string catalogKey)
        => ctx.PromptSets.Where(s => (s.AccountKey == accountKey && s.Kind == "Custom") ||
                                     (s.AccountKey == catalogKey && s.Kind == "ServerDefault"));

    public void ReplaceCatalog(string catalogKey,
        IReadOnlyList<DefaultPromptSetDto> catalog)
    {
        // Rejects the whole catalog before any database work. Three entries with only two distinct
        // ids give 2 != 3 and throw, leaving the cached rows as they were.
        if (catalog.Select(s => s.Id).Distinct().Count() != catalog.Count)
            throw new InvalidOperationException("后台提示词存在重复标识，已保留原缓存。");
        foreach (var item in catalog)
        {
            // Every entry must have a non-empty id, a name, valid custom timeframes and all three
            // bodies; a single bad entry aborts the replace.
            if (item.Id == Guid.Empty || string.IsNullOrWhiteSpace(item.Name) ||
                !TimeframePresets.IsValidCustom(item.Timeframes, out _) ||
                string.IsNullOrWhiteSpace(item.Analysis) || string.IsNullOrWhiteSpace(item.Risk) ||
                string.IsNullOrWhiteSpace(item.Monitor))
                throw new InvalidOperationException("后台提示词数据不完整，已保留原缓存。");
            // The result is discarded; it runs here so that if it throws for an entry, nothing has
            // been written yet.
            PromptConfidenceDefaults.FromNullable(item.Ai1MinConfidence, item.Ai2MinApproveConfidence,
                item.Ai3MinCloseConfidence);
        }
        using var ctx = NewCtx();
        using var tx = ctx.Database.BeginTransaction();
        // Retired rows are loaded as well, so a default that reappears in the catalog is matched
        // by SyncGuid and revived instead of duplicated.
        var rows = ctx.PromptSets.Where(s => s.AccountKey == catalogKey &&
                (s.Kind == "ServerDefault" || s.Kind == "RetiredServerDefault")).ToList();
        // Format "D" produces the hyphenated form that SyncGuid is compared against.
        var guids = catalog.Select(s => s.Id.ToString("D")).ToHashSet();
        // catalog 中缺失 = 该默认被服务端删除/停用：退役，保留行供历史 FK（有效期永不删除案例）
        foreach (var stale in rows.Where(s => !guids.Contains(s.SyncGuid)))
            stale.Kind = "RetiredServerDefault";
        foreach (var item in catalog)
        {
            var guid = item.Id.ToString("D");
            // Lookup happens only in the rows loaded above; rows added inside this loop are not
            // searched, which is harmless because duplicate ids were rejected earlier.
            var row = rows.FirstOrDefault(s => s.SyncGuid == guid);
            var confidence = PromptConfidenceDefaults.FromNullable(item.Ai1MinConfidence,
                item.Ai2MinApproveConfidence, item.Ai3MinCloseConfidence);
            if (row is not null)
            {
                var existing = PromptConfidenceDefaults.FromNullable(row.Ai1MinConfidence,
                    row.Ai2MinApproveConfidence, row.Ai3MinCloseConfidence);
                // When the server omits thresholds but the row already has them, the stored values
                // are kept; otherwise the change is passed to ValidateChange before being written.
                if (confidence is null && existing is not null) confidence = existing;
                else PromptConfidenceDefaults.ValidateChange(existing, confidence);
            }
            if (row is null)
            {
                row = new PromptSetRow { AccountKey = catalogKey, SyncGuid = guid, Kind = "ServerDefault" };
                ctx.PromptSets.Add(row);
            }
            row.Name = item.Name;
            // Resets Kind even on matched rows, so a RetiredServerDefault row returns to
            // ServerDefault.
            row.Kind = "ServerDefault";
            row.Timeframes = item.Timeframes;
            row.SortOrder = item.SortOrder;
            // Bodies are stored after conversion, unlike Custom rows, which go through the
            // migration path.
            row.Analysis = BarDataPromptConverter.Convert(item.Analysis);
            row.Risk = BarDataPromptConverter.Convert(item.Risk);
            row.Monitor = BarDataPromptConverter.Convert(item.Monitor);
            row.Ai1MinConfidence = confidence?.Ai1;
            row.Ai2MinApproveConfidence = confidence?.Ai2;
            row.Ai3MinCloseConfidence = confidence?.Ai3;
            row.UpdatedAt = DateTime.UtcNow;
        }
        ctx.SaveChanges();
        // Changed is raised only after commit; if any step above throws, the
        // undisposed-but-uncommitted transaction rolls back and no event fires.
        tx.Commit();
        RaiseChanged();
    }

    /// <summary>服务端已退役（删除/停用）的旧默认：退役行直接 FK 查询，不参与 ListAvailable（保持隐藏）。</summary>
    public bool IsRetiredDefault(string catalogKey, int id)
    {
        using var ctx = NewCtx();
        // Only retired rows filed under the catalog key match, so an active default or a Custom
        // row with the same id returns false.
        return ctx.PromptSets.Any(s => s.AccountKey == catalogKey && s.Id == id &&
                                       s.Kind == "RetiredServerDefault");
    }

    public AnalysisPromptSnapshot FreezeAvailable(string accountKey, string catalogKey, int selectedId)
    {
        using var ctx = NewCtx();
        using var tx = ctx.Database.BeginTransaction();
        // The selected id must be in the Available set; a retired default or another account's
        // Custom row makes this throw.
        var row = Available(ctx, accountKey, catalogKey)
            .FirstOrDefault(s => s.Id == selectedId) ??
            throw new InvalidOperationException("请先更新提示词或选择可用的自定义提示词，才能开始分析。");
        // Normalized timeframes from the validator go into the snapshot in place of the raw stored
        // string.
        if (!TimeframePresets.IsValidCustom(row.Timeframes, out var normalized))
            throw new InvalidOperationException("当前提示词集的周期无效，不能开始分析。");
        // Only Custom rows are normalized and saved, within the same transaction as the read.
        if (row.Kind == "Custom" && BarDataPromptMigration.Normalize(ctx, row, requireContract: true))
            ctx.SaveChanges();
        // Commit comes after the snapshot is built, so if ToBarData throws for an empty role, the
        // normalization saved above is rolled back.
        var snapshot = new AnalysisPromptSnapshot(
            row.Id,
            normalized,
            ToBarData(row.Analysis, "分析"),
            ToBarData(row.Risk, "风控"),
            ToBarData(row.Monitor, "监控"),
            Kind: Enum.Parse<PromptSetKind>(row.Kind));
        tx.Commit();
        return snapshot;
    }

    internal static string ToBarData(string? body, string role)
    {
        // A null body and a body that converts to blank text both fall through to the exception,
        // and the role label names which prompt is missing.
        var converted = body is null ? null : BarDataPromptConverter.Convert(body);
        if (!string.IsNullOrWhiteSpace(converted)) return converted;
        throw new InvalidOperationException($"当前提示词集的{role}提示词为空，请补全后再开始分析。");
    }

    public void MoveAccountIfEmpty(string sourceKey, string targetKey)
    {
        // Moving onto the same key is a no-op.
        if (sourceKey == targetKey) return;
        using var ctx = NewCtx();
        using var tx = ctx.Database.BeginTransaction();
        // Returns while the transaction is uncommitted when the target already holds any row, so
        // nothing moves and Changed is not raised.
        if (ctx.PromptSets.Any(s => s.AccountKey == targetKey)) return;
        // Every row of the source key moves, whatever its Kind.
        foreach (var row in ctx.PromptSets.Where(s => s.AccountKey == sourceKey))
            row.AccountKey = targetKey;
        ctx.SaveChanges();
        tx.Commit();
        RaiseChanged();
    }

    // ---------------- 服务端同步用 ----------------

    /// <summary>SyncGuid 为空时（旧行/无服务端），对时间框架 slug 做确定性 GUID，保证全账户一致。</summary>
    public static string StableGuid(string slug)
    {
        // The same slug always yields the same GUID across accounts and runs; the slug is
        // lowercased, so "1H" and "1h" match, and a null slug hashes like "".
        using var md5 = System.Security.Cryptography.MD5.Create();
        var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("aitrader.promptset:" + (slug ?? "").ToLowerInvariant()));
        // MD5 yields exactly 16 bytes, the length the Guid byte constructor needs.
        return new Guid(hash).ToString("D");
    }

    public static string SlugFromTimeframes(string? timeframes)
        => string.IsNullOrWhiteSpace(timeframes) ? "base" : timeframes!.Trim().ToLowerInvariant().Replace(',', '-');

    public void MigrateToBarData(string accountKey)
    {
        using var ctx = NewCtx();
        using var tx = ctx.Database.BeginTransaction();
        var changed = false;
        // The |= operator on bool does not short-circuit, so Normalize runs for every Custom row
        // even after one has reported a change.
        foreach (var row in ctx.PromptSets.Where(s => s.AccountKey == accountKey && s.Kind == "Custom").ToList())
            changed |= BarDataPromptMigration.Normalize(ctx, row);
        if (changed) ctx.SaveChanges();
        // Commit runs even when nothing changed; the save and the event happen only when some row
        // was normalized.
        tx.Commit();
        if (changed) RaiseChanged();
    }

    /// <summary>启动分析前冻结当前快照；内容有变化时先备份原文再写回。</summary>
    public AnalysisPromptSnapshot FreezeForAnalysis(string accountKey, int selectedId, string presetCsv,
        Func<string, PromptRole, string?> defaults)
    {
        using var ctx = NewCtx();
        ctx.ChangeTracker.Clear();
        using var tx = ctx.Database.BeginTransaction();
        // Every account row is loaded whatever its Kind, unlike FreezeAvailable, so Base and
        // Builtin rows can be selected here.
        var sets = ctx.PromptSets.Where(s => s.AccountKey == accountKey).ToList();
        // Falls back to the lowest-id Base row when the id is not found, and throws only when the
        // account has neither.
        var row = sets.FirstOrDefault(s => s.Id == selectedId)
            ?? sets.Where(s => s.Kind == "Base").OrderBy(s => s.Id).FirstOrDefault()
            ?? throw new InvalidOperationException("未找到可用提示词集，不能开始自动分析。");
        // A row with blank timeframes, such as the seeded Base row, is validated against presetCsv
        // instead.
        if (!TimeframePresets.IsValidCustom(string.IsNullOrWhiteSpace(row.Timeframes) ? presetCsv : row.Timeframes,
            out var normalized))
            throw new InvalidOperationException("活动提示词集的周期无效，不能开始自动分析。");
        // 仅 Custom 是账户缓存；Base/内置不得物化为账户行（可用集合会因此混入）
        var changed = row.Kind == "Custom" && BarDataPromptMigration.Normalize(ctx, row, requireContract: true);
        string ConvertOrDefault(string? body, PromptRole role)
        {
            // A blank stored body is replaced by the caller's default for the normalized
            // timeframes; if that is also blank, the run stops with the role name in the message.
            // Example: Analysis null and a default of "X" give Convert("X").
            var raw = string.IsNullOrWhiteSpace(body) ? defaults(normalized, role) : body;
            if (string.IsNullOrWhiteSpace(raw)) throw new InvalidOperationException($"{role} 提示词为空，不能开始自动分析。");
            return BarDataPromptConverter.Convert(raw);
        }
        var analysis = ConvertOrDefault(row.Analysis, PromptRole.Analysis);
        var risk = ConvertOrDefault(row.Risk, PromptRole.Risk);
        var monitor = ConvertOrDefault(row.Monitor, PromptRole.Monitor);
        // A backup is taken before any role is overwritten, and only when at least one converted
        // body differs from what is stored.
        if (row.Analysis != analysis || row.Risk != risk || row.Monitor != monitor)
            BarDataPromptMigration.Backup(ctx, row);
        changed |= row.Analysis != analysis || row.Risk != risk || row.Monitor != monitor;
        row.Analysis = analysis; row.Risk = risk; row.Monitor = monitor;
        // UpdatedAt and the save happen only on change, so repeated freezes of an already
        // converted row write nothing.
        if (changed) { row.UpdatedAt = DateTime.UtcNow; ctx.SaveChanges(); }
        tx.Commit();
        if (changed) RaiseChanged();
        return new AnalysisPromptSnapshot(row.Id, normalized, analysis, risk, monitor,
            Kind: Enum.Parse<PromptSetKind>(row.Kind));
    }

    public List<PromptSetRow> ListSets(string accountKey)
    {
        MigrateToBarData(accountKey);
        using var ctx = NewCtx();
        // Returns all Kinds for the account ordered by SortOrder then Id, with no body conversion,
        // unlike ListAvailable.
        return ctx.PromptSets.Where(s => s.AccountKey == accountKey)
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToList();
    }

    public PromptSetRow? GetById(string accountKey, int id)
    {
        // Non-positive ids return null before any migration or query.
        if (id <= 0) return null;
        MigrateToBarData(accountKey);
        using var ctx = NewCtx();
        return ctx.PromptSets.FirstOrDefault(s => s.AccountKey == accountKey && s.Id == id);
    }

    public PromptSetRow? GetBase(string accountKey)
    {
        MigrateToBarData(accountKey);
        using var ctx = NewCtx();
        // When several Base rows exist, the lowest Id wins, matching the fallback in
        // FreezeForAnalysis.
        return ctx.PromptSets.Where(s => s.AccountKey == accountKey && s.Kind == "Base")
            .OrderBy(s => s.Id).FirstOrDefault();
    }

    public PromptSetRow? GetByGuid(string accountKey, string? syncGuid)
    {
        // A blank guid returns null without touching the database.
        if (string.IsNullOrWhiteSpace(syncGuid)) return null;
        MigrateToBarData(accountKey);
        using var ctx = NewCtx();
        return ctx.PromptSets.FirstOrDefault(s => s.AccountKey == accountKey && s.SyncGuid == syncGuid);
    }

    /// <summary>按 id 解析，未找到时回退到基础集。</summary>
    public PromptSetRow? Resolve(string accountKey, int promptSetId)
        => GetById(accountKey, promptSetId) ?? GetBase(accountKey);

    public int CreateCustom(string accountKey, string timeframesCsv, string name, string template = "",
        bool isCloneAnalyst = false, PromptConfidenceDefaults? confidence = null)
    {
        if (!TimeframePresets.IsValidCustom(timeframesCsv, out var normalized))
            throw new InvalidOperationException("时间框架组合格式非法");
        using var ctx = NewCtx();
        // The new row goes after the account's current maximum SortOrder: a maximum of 7 gives 8,
        // and an empty account gives 0 + 1 = 1.
        var sort = ctx.PromptSets.Where(s => s.AccountKey == accountKey).Max(s => (int?)s.SortOrder) ?? 0;
        var row = new PromptSetRow
        {
            AccountKey = accountKey,
            SyncGuid = Guid.NewGuid().ToString("D"),
            Name = string.IsNullOrWhiteSpace(name) ? normalized! : name.Trim(),
            Timeframes = normalized!,
            Template = template?.Trim() ?? "",
            Kind = "Custom",
            IsCloneAnalyst = isCloneAnalyst,
            Ai1MinConfidence = confidence?.Ai1,
            Ai2MinApproveConfidence = confidence?.Ai2,
            Ai3MinCloseConfidence = confidence?.Ai3,
            SortOrder = sort + 1,
            UpdatedAt = DateTime.UtcNow,
        };
        ctx.PromptSets.Add(row);
        ctx.SaveChanges();
        RaiseChanged();
        // SaveChanges has filled in the database-generated Id by this point.
        return row.Id;
    }

    public void SaveRoles(string accountKey, int id, string? analysis, string? risk, string? monitor,
        PromptConfidenceDefaults? confidence = null, bool updateConfidence = false)
    {
        using var ctx = NewCtx();
        using var tx = ctx.Database.BeginTransaction();
        var row = ctx.PromptSets.FirstOrDefault(s => s.AccountKey == accountKey && s.Id == id);
        // A missing row is ignored silently, while a non-Custom row throws in RequireCustom.
        if (row is null) return;
        RequireCustom(row);
        BarDataPromptMigration.Normalize(ctx, row); // 同批次写入前先保存原文（下方直接整体覆盖 BarData）
        // Blank bodies are stored as null, so FreezeForAnalysis later treats them as missing and
        // asks for defaults.
        row.Analysis = NullIfBlank(analysis);
        row.Risk = NullIfBlank(risk);
        row.Monitor = NullIfBlank(monitor);
        // Thresholds change only when requested; passing updateConfidence with a null confidence
        // clears all three values after ValidateChange accepts it.
        if (updateConfidence)
        {
            PromptConfidenceDefaults.ValidateChange(PromptConfidenceDefaults.FromNullable(
                    row.Ai1MinConfidence, row.Ai2MinApproveConfidence, row.Ai3MinCloseConfidence),
                confidence);
            row.Ai1MinConfidence = confidence?.Ai1;
            row.Ai2MinApproveConfidence = confidence?.Ai2;
            row.Ai3MinCloseConfidence = confidence?.Ai3;
        }
        row.UpdatedAt = DateTime.UtcNow;
        // A second normalization runs on the newly written bodies inside the same transaction
        // before the save.
        BarDataPromptMigration.Normalize(ctx, row);
        ctx.SaveChanges();
        tx.Commit();
        RaiseChanged();
    }

    public void SetTemplate(string accountKey, int id, string template)
    {
        using var ctx = NewCtx();
        var row = ctx.PromptSets.FirstOrDefault(s => s.AccountKey == accountKey && s.Id == id);
        if (row is null) return;
        RequireCustom(row);
        // A null template is stored as an empty string.
        row.Template = template?.Trim() ?? "";
        row.UpdatedAt = DateTime.UtcNow;
        ctx.SaveChanges();
        RaiseChanged();
    }

    public void Rename(string accountKey, int id, string name)
    {
        // A blank name is ignored rather than rejected.
        if (string.IsNullOrWhiteSpace(name)) return;
        using var ctx = NewCtx();
        var row = ctx.PromptSets.FirstOrDefault(s => s.AccountKey == accountKey && s.Id == id);
        if (row is null) return;
        RequireCustom(row);
        row.Name = name.Trim();
        row.UpdatedAt = DateTime.UtcNow;
        ctx.SaveChanges();
        RaiseChanged();
    }

    /// <summary>删除自定义集（Kind=Custom），旧账户的内置/基础集不删；调用方需先清选中态引用。</summary>
    public bool Delete(string accountKey, int id)
    {
        using var ctx = NewCtx();
        var row = ctx.PromptSets.FirstOrDefault(s => s.AccountKey == accountKey && s.Id == id);
        // Returns false for a missing id and for every Kind other than Custom, so Base, Builtin
        // and default rows survive.
        if (row is null || row.Kind != "Custom") return false;
        ctx.PromptSets.Remove(row);
        ctx.SaveChanges();
        RaiseChanged();
        return true;
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private static void RequireCustom(PromptSetRow row)
    {
        if (row.Kind != "Custom")
            throw new InvalidOperationException("默认提示词由后台管理，客户端只能修改自定义提示词。");
    }

    public void EnsureSeeded(string accountKey, Func<string?, PromptRole, string?>? defaultsForTimeframes = null)
    {
        MigrateToBarData(accountKey);
        using var ctx = NewCtx();
        using var tx = ctx.Database.BeginTransaction();
        var existing = ctx.PromptSets.Where(s => s.AccountKey == accountKey).ToList();
        var changed = false;
        // New rows go after the current maximum SortOrder; an empty account starts at 0.
        var sort = existing.Count == 0 ? 0 : existing.Max(s => s.SortOrder) + 1;
        // Blank defaults turn into null, which is the same empty marker SaveRoles stores.
        string? Defaults(string? timeframes, PromptRole role) => NullIfBlank(defaultsForTimeframes?.Invoke(timeframes, role));
        // A Base row is added only when the account has none, using the "base" StableGuid.
        if (!existing.Any(s => s.Kind == "Base"))
        {
            ctx.PromptSets.Add(new PromptSetRow
            {
                AccountKey = accountKey,
                SyncGuid = StableGuid("base"),
                Name = "默认（无匹配周期时使用）",
                Timeframes = "",
                Kind = "Base",
                SortOrder = sort++,
                Analysis = Defaults("", PromptRole.Analysis),
                Risk = Defaults("", PromptRole.Risk),
                Monitor = Defaults("", PromptRole.Monitor),
                UpdatedAt = DateTime.UtcNow,
            });
            changed = true;
        }
        foreach (var (csv, label) in TimeframePresets.Presets)
        {
            var guid = StableGuid(SlugFromTimeframes(csv));
            // A preset is skipped when any row of the account already carries its stable GUID,
            // whatever that row's Kind, so reseeding never duplicates.
            if (existing.Any(s => s.SyncGuid == guid)) continue;
            ctx.PromptSets.Add(new PromptSetRow
            {
                AccountKey = accountKey,
                SyncGuid = guid,
                Name = label,
                Timeframes = csv,
                Kind = "Builtin",
                SortOrder = sort++,
                Analysis = Defaults(csv, PromptRole.Analysis),
                Risk = Defaults(csv, PromptRole.Risk),
                Monitor = Defaults(csv, PromptRole.Monitor),
                UpdatedAt = DateTime.UtcNow,
            });
            changed = true;
        }
        // Returns with the transaction uncommitted when nothing was added, skipping the
        // normalization pass and the event.
        if (!changed) return;
        // Saved first so the query below, which reads from the database, returns the newly added
        // rows along with the existing ones.
        ctx.SaveChanges();
        foreach (var row in ctx.PromptSets.Where(s => s.AccountKey == accountKey).ToList())
            BarDataPromptMigration.Normalize(ctx, row);
        ctx.SaveChanges();
        tx.Commit();
        RaiseChanged();
    }

    public Dictionary<int, int> MergeDuplicateCustoms(string accountKey)
    {
        var remap = new Dictionary<int, int>();
        using var ctx = NewCtx();
        foreach (var group in ctx.PromptSets.Where(s => s.AccountKey == accountKey && s.Kind == "Custom")
                     .ToList().GroupBy(s => (s.Name, Csv: s.Timeframes.ToLowerInvariant())))
        {
            // Clone-analyst rows are never merged or removed.
            var candidates = group.Where(s => !s.IsCloneAnalyst).ToList();
            if (candidates.Count < 2) continue;
            // Survivor is the most recently updated row, with the higher Id breaking ties.
            // Example: ids 3 (older), 5 and 9 (same newest time) keep 9 and map 3→9 and 5→9.
            var survivor = candidates
                .OrderByDescending(s => s.UpdatedAt).ThenByDescending(s => s.Id).First();
            foreach (var extra in candidates.Where(s => s.Id != survivor.Id))
            {
                remap[extra.Id] = survivor.Id;
                ctx.PromptSets.Remove(extra);
            }
        }
        // The returned map lets callers repoint stored ids to the survivor; an empty map means
        // nothing was saved or raised.
        if (remap.Count == 0) return remap;
        ctx.SaveChanges();
        RaiseChanged();
        return remap;
    }

    // ---------------- 保守旧版本导入 ----------------

    public bool HasAny(string accountKey)
    {
        using var ctx = NewCtx();
        return ctx.PromptSets.Any(s => s.AccountKey == accountKey);
    }

    /// <summary>账户已有提示词集时跳过；否则按顺序写入。返回 导入标识 → 本地主键。</summary>
    public Dictionary<string, int> ImportLegacy(string accountKey, IReadOnlyList<LegacySetImport> rows)
    {
        // The map is keyed by slug and ignores case.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (rows.Count == 0) return map;
        using var ctx = NewCtx();
        using var tx = ctx.Database.BeginTransaction();
        // Returns an empty map, importing nothing, when the account already has any row.
        if (ctx.PromptSets.Any(s => s.AccountKey == accountKey)) return map;
        var sort = 0;
        var inserted = new List<(string Slug, PromptSetRow Row)>(rows.Count);
        foreach (var r in rows)
        {
            // An unparseable Kind is imported as Custom.
            var kind = Enum.TryParse<PromptSetKind>(r.Kind, out var k) ? k : PromptSetKind.Custom;
            // The SyncGuid comes from the slug, or from the timeframes when the slug is blank, so
            // two inputs with the same slug get the same SyncGuid.
            var guid = StableGuid(string.IsNullOrWhiteSpace(r.Slug) ? SlugFromTimeframes(r.Timeframes) : r.Slug);
            var row = new PromptSetRow
            {
                AccountKey = accountKey,
                SyncGuid = guid,
                Name = r.Name,
                Timeframes = r.Timeframes,
                Template = r.Template,
                Kind = kind.ToString(),
                IsCloneAnalyst = r.IsCloneAnalyst,
                SortOrder = sort++,
                Analysis = NullIfBlank(r.Analysis),
                Risk = NullIfBlank(r.Risk),
                Monitor = NullIfBlank(r.Monitor),
                Ai1MinConfidence = r.Ai1MinConfidence,
                Ai2MinApproveConfidence = r.Ai2MinApproveConfidence,
                Ai3MinCloseConfidence = r.Ai3MinCloseConfidence,
                UpdatedAt = DateTime.UtcNow,
            };
            ctx.PromptSets.Add(row);
            inserted.Add((r.Slug, row));
        }
        // Rows must be saved once so they have keys before Normalize runs, and then again for what
        // Normalize changes.
        ctx.SaveChanges(); // 先分配主键
        foreach (var (_, row) in inserted)
        {
            BarDataPromptMigration.Normalize(ctx, row);
        }
        ctx.SaveChanges();
        tx.Commit();
        foreach (var (slug, row) in inserted)
            if (!string.IsNullOrWhiteSpace(slug)) map[slug] = row.Id;
        RaiseChanged();
        return map;
    }

    public void UpsertByGuid(string accountKey, IReadOnlyList<LegacySetImport> rows)
    {
        if (rows.Count == 0) return;
        using var ctx = NewCtx();
        using var tx = ctx.Database.BeginTransaction();
        var existing = ctx.PromptSets.Where(s => s.AccountKey == accountKey).ToList();
        var sort = 0;
        foreach (var r in rows)
        {
            // Only Custom inputs are processed, and skipped inputs do not use up a SortOrder
            // number.
            if (r.Kind != PromptSetKind.Custom.ToString()) continue; // 默认集/基础集由服务端权威导入路径维护，不走此 upsert
            var guid = string.IsNullOrWhiteSpace(r.SyncGuid) ? StableGuid(SlugFromTimeframes(r.Timeframes)) : r.SyncGuid!;
            var row = existing.FirstOrDefault(s => s.SyncGuid == guid);
            // An existing row with the same GUID but another Kind is left untouched, and the input
            // is dropped.
            if (row is not null && row.Kind != PromptSetKind.Custom.ToString()) continue;
            // A non-clone input with no GUID match may adopt a non-clone row of the same Kind with
            // an identical name and timeframes that differ only in case; clone inputs always need
            // a GUID match or get a new row.
            row ??= r.IsCloneAnalyst ? null
                : existing.FirstOrDefault(s => s.Kind == r.Kind && !s.IsCloneAnalyst && string.Equals(s.Name, r.Name, StringComparison.Ordinal)
                    && string.Equals(s.Timeframes, r.Timeframes, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                row = new PromptSetRow { AccountKey = accountKey, SyncGuid = guid };
                ctx.PromptSets.Add(row);
                // Added to the working list so later inputs with the same GUID or name update this
                // row instead of inserting another.
                existing.Add(row);
            }
            // Runs on the row as stored before the incoming fields overwrite it.
            BarDataPromptMigration.Normalize(ctx, row);
            row.SyncGuid = guid;
            row.Name = r.Name;
            row.Timeframes = r.Timeframes;
            row.Template = r.Template;
            row.Kind = r.Kind;
            // IsCloneAnalyst can only be switched on here, never cleared.
            row.IsCloneAnalyst |= r.IsCloneAnalyst;
            row.SortOrder = sort++;
            row.Analysis = NullIfBlank(r.Analysis);
            row.Risk = NullIfBlank(r.Risk);
            row.Monitor = NullIfBlank(r.Monitor);
            var incoming = PromptConfidenceDefaults.FromNullable(r.Ai1MinConfidence,
                r.Ai2MinApproveConfidence, r.Ai3MinCloseConfidence);
            var current = PromptConfidenceDefaults.FromNullable(row.Ai1MinConfidence,
                row.Ai2MinApproveConfidence, row.Ai3MinCloseConfidence);
            // Incoming thresholds overwrite stored ones; when the input has none but the row does,
            // the stored values are kept.
            if (incoming is not null || current is null)
            {
                row.Ai1MinConfidence = incoming?.Ai1;
                row.Ai2MinApproveConfidence = incoming?.Ai2;
                row.Ai3MinCloseConfidence = incoming?.Ai3;
            }
            row.UpdatedAt = DateTime.UtcNow;
        }
        ctx.SaveChanges();
        // The final pass normalizes every Custom row in the working list, both updated and
        // untouched rows, before the second save.
        foreach (var row in existing.Where(s => s.Kind == "Custom"))
            BarDataPromptMigration.Normalize(ctx, row);
        ctx.SaveChanges();
        tx.Commit();
        RaiseChanged();
    }
}
