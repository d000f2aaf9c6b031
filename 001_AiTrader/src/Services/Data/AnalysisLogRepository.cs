using System;
using System.Collections.Generic;
using System.Linq;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using Microsoft.EntityFrameworkCore;

namespace AiTrader.Services.Data;

public sealed class AnalysisLogRepository
{
    /// <summary>
    /// Raised only after a new run row has been saved by BeginRun, InsertManualRun, InsertLayoutRun
    /// or BeginMonitorRun, so handlers receive an entity that already has its database Id; a failed
    /// save raises Error instead.
    /// </summary>
    public event System.Action<AnalysisRun>? RunCreated;
    /// <summary>
    /// Raised only by Update after its SaveChanges succeeds, so UpdateScreenshotPath, SaveImagePath
    /// and MergeRun change runs without firing it.
    /// </summary>
    public event System.Action<AnalysisRun>? RunUpdated;
    /// <summary>
    /// Fired by MergeRun only when a pulled MANUAL run did not exist locally and was inserted;
    /// filling gaps in an existing row fires nothing.
    /// </summary>
    public event System.Action<AnalysisRun>? ManualRunMerged;
    /// <summary>
    /// Receives a prefixed message plus the exception text; the exceptions themselves are
    /// swallowed, so this is the only sign that a read or write failed.
    /// </summary>
    public event System.Action<string>? Error;

    /// <summary>启动时建表 + 补新分析列。</summary>
    public void EnsureCreated(string? dbPath = null)
    {
        // Any failure while creating or migrating is caught here, so startup goes on with a partly
        // migrated database and the problem only shows up through Error.
        try
        {
            // Only this method accepts a database path; every other method builds AppDbContext
            // with its parameterless constructor.
            using var ctx = dbPath == null ? new AppDbContext() : new AppDbContext(dbPath);
            ctx.Database.EnsureCreated();   // 建新表 TradeRecord/CloseRecord
            EnsureColumns(ctx);             // 老库 CREATE TABLE IF NOT EXISTS 不会补字段
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("AI 日志数据库启动失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Idempotent migration that runs on every start. For each table it reads the existing column
    /// names and adds only the missing ones, and it creates tables and indexes with IF NOT EXISTS.
    /// Tables are created before their column lists are read, so a table just created already has
    /// every column and its ALTER steps are skipped. The two backfills run only in the call that
    /// added their column.
    /// </summary>
    private static void EnsureColumns(AppDbContext ctx)
    {
        // 老库在新增列之前就建过表。
        var cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Uses the context's own connection, so these raw commands hit the same database file that
        // EF reads and writes.
        var conn = ctx.Database.GetDbConnection();

        // No transaction wraps these statements, so each one commits as it runs; if one throws,
        // the steps before it stay applied and the rest are skipped until the next start.
        void AddColumn(string ddl)
        {
            using var command = conn.CreateCommand();
            command.CommandText = ddl;
            command.ExecuteNonQuery();
        }

        void Exec(string sql)
        {
            using var command = conn.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        // Raw ADO.NET commands need an open connection; the check avoids reopening one that is
        // already open.
        if (conn.State != System.Data.ConnectionState.Open)
        {
            conn.Open();
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(analysis_runs);";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                cols.Add(r.GetString(1));
            }
        }
        if (!cols.Contains("RealizedProfit"))
        {
            AddColumn("ALTER TABLE analysis_runs ADD COLUMN RealizedProfit REAL NULL;");
        }
        if (!cols.Contains("CloseReason"))
        {
            AddColumn("ALTER TABLE analysis_runs ADD COLUMN CloseReason TEXT NULL;");
        }

        if (!cols.Contains("SupportLevels"))
        {
            AddColumn("ALTER TABLE analysis_runs ADD COLUMN SupportLevels TEXT NULL;");
        }

        if (!cols.Contains("ClientGuid"))
        {
            // SQLite only accepts ALTER ADD COLUMN with NOT NULL when a default is given, and
            // existing rows take that default ('' here, 0 for Uploaded).
            AddColumn("ALTER TABLE analysis_runs ADD COLUMN ClientGuid TEXT NOT NULL DEFAULT '';");
        }
        if (!cols.Contains("Uploaded"))
        {
            AddColumn("ALTER TABLE analysis_runs ADD COLUMN Uploaded INTEGER NOT NULL DEFAULT 0;");
        }

        // ---------- 新分析模块列（Migration） ----------
        if (!cols.Contains("Stage")) AddColumn("ALTER TABLE analysis_runs ADD COLUMN Stage TEXT NOT NULL DEFAULT 'AI1';");
        if (!cols.Contains("Mt5Account")) AddColumn("ALTER TABLE analysis_runs ADD COLUMN Mt5Account INTEGER NOT NULL DEFAULT 0;");
        if (!cols.Contains("PromptText")) AddColumn("ALTER TABLE analysis_runs ADD COLUMN PromptText TEXT NULL;");
        if (!cols.Contains("ResultText")) AddColumn("ALTER TABLE analysis_runs ADD COLUMN ResultText TEXT NULL;");
        if (!cols.Contains("ScreenshotPath")) AddColumn("ALTER TABLE analysis_runs ADD COLUMN ScreenshotPath TEXT NULL;");
        // Remembers whether the column was added in this pass; on later starts it already exists,
        // so the backfill below never runs again.
        bool addedConversationId = !cols.Contains("ConversationId");
        if (addedConversationId) AddColumn("ALTER TABLE analysis_runs ADD COLUMN ConversationId TEXT NULL;");
        if (!cols.Contains("TurnIndex")) AddColumn("ALTER TABLE analysis_runs ADD COLUMN TurnIndex INTEGER NOT NULL DEFAULT 0;");
        // Same one-time flag for TradeConfirmed. It keeps the confirmation backfill from
        // overriding later changes on a database that already had the column.
        bool addedTradeConfirmed = !cols.Contains("TradeConfirmed");
        if (addedTradeConfirmed) AddColumn("ALTER TABLE analysis_runs ADD COLUMN TradeConfirmed INTEGER NOT NULL DEFAULT 0;");

        // ---------- 监控/订单相关表（Migration） ----------
        Exec("CREATE TABLE IF NOT EXISTS analysis_inputs (\r\n"
            + "    RunClientGuid TEXT NOT NULL PRIMARY KEY,\r\n"
            + "    MarketJson TEXT NOT NULL,\r\n"
            + "    PromptsJson TEXT NOT NULL\r\n"
            + ");");
        // AnalysisGuid points at analysis_runs.ClientGuid and ClientGuid is what
        // close_records.TradeGuid points at. On an existing table this CREATE does nothing, which
        // is why the columns are checked below.
        Exec("CREATE TABLE IF NOT EXISTS trade_records (\r\n"
            + "    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n"
            + "    ClientGuid TEXT NOT NULL,\r\n"
            + "    Uploaded INTEGER NOT NULL DEFAULT 0,\r\n"
            + "    CreatedAtUtc TEXT NOT NULL,\r\n"
            + "    Mt5Account INTEGER NOT NULL,\r\n"
            + "    Symbol TEXT NOT NULL,\r\n"
            + "    Ticket INTEGER NOT NULL,\r\n"
            + "    Side TEXT NOT NULL,\r\n"
            + "    Volume REAL NOT NULL,\r\n"
            + "    OpenPrice REAL NOT NULL,\r\n"
            + "    Sl REAL NOT NULL,\r\n"
            + "    Tp REAL NOT NULL,\r\n"
            + "    OpenedAtUtc TEXT NOT NULL,\r\n"
            + "    AnalysisGuid TEXT NULL,\r\n"
            + "    Comment TEXT NULL,\r\n"
            + "    CopyLeaderCode TEXT NULL\r\n"
            + ");");
        // 老库 trade_records 没有这两列 → ALTER TABLE ADD COLUMN。
        var tradeCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Read after the CREATE, so a fresh table reports all its columns and the two ALTERs are
        // skipped.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(trade_records);";
            using var r = cmd.ExecuteReader();
            while (r.Read()) tradeCols.Add(r.GetString(1));
        }
        if (!tradeCols.Contains("Comment")) AddColumn("ALTER TABLE trade_records ADD COLUMN Comment TEXT NULL;");
        if (!tradeCols.Contains("CopyLeaderCode")) AddColumn("ALTER TABLE trade_records ADD COLUMN CopyLeaderCode TEXT NULL;");
        // These indexes back the Ticket lookups in UpsertTradeByTicket and InsertClose, the
        // Uploaded filter in UnuploadedTrades and the CopyLeaderCode filter in copy-order queries.
        Exec("CREATE INDEX IF NOT EXISTS IX_trade_records_Ticket ON trade_records (Ticket);");
        Exec("CREATE INDEX IF NOT EXISTS IX_trade_records_Uploaded ON trade_records (Uploaded);");
        Exec("CREATE INDEX IF NOT EXISTS IX_trade_records_CopyLeaderCode ON trade_records (CopyLeaderCode);");
        // TradeGuid joins to trade_records.ClientGuid in the closed-order queries. A ClosedVolume
        // of 0 is read there as "volume unknown", and the trade's own Volume is shown instead.
        Exec("CREATE TABLE IF NOT EXISTS close_records (\r\n"
            + "    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n"
            + "    ClientGuid TEXT NOT NULL,\r\n"
            + "    Uploaded INTEGER NOT NULL DEFAULT 0,\r\n"
            + "    CreatedAtUtc TEXT NOT NULL,\r\n"
            + "    Mt5Account INTEGER NOT NULL,\r\n"
            + "    Ticket INTEGER NOT NULL,\r\n"
            + "    TradeGuid TEXT NULL,\r\n"
            + "    CloseReason TEXT NULL,\r\n"
            + "    ClosePrice REAL NULL,\r\n"
            + "    RealizedProfit REAL NULL,\r\n"
            + "    ClosedVolume REAL NOT NULL DEFAULT 0,\r\n"
            + "    Status TEXT NOT NULL DEFAULT 'Closed',\r\n"
            + "    ClosedAtUtc TEXT NOT NULL\r\n"
            + ");");
        Exec("CREATE INDEX IF NOT EXISTS IX_close_records_TradeGuid ON close_records (TradeGuid);");
        Exec("CREATE INDEX IF NOT EXISTS IX_close_records_Uploaded ON close_records (Uploaded);");
        // Older close_records tables lack ClosedVolume and Status; their rows get 0 and 'Closed',
        // so they read as full closes whose volume comes from the trade row.
        var closeCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(close_records);";
            using var r = cmd.ExecuteReader();
            while (r.Read()) closeCols.Add(r.GetString(1));
        }
        if (!closeCols.Contains("ClosedVolume")) AddColumn("ALTER TABLE close_records ADD COLUMN ClosedVolume REAL NOT NULL DEFAULT 0;");
        if (!closeCols.Contains("Status")) AddColumn("ALTER TABLE close_records ADD COLUMN Status TEXT NOT NULL DEFAULT 'Closed';");
        Exec("CREATE TABLE IF NOT EXISTS analysis_images (\r\n"
            + "    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n"
            + "    RunClientGuid TEXT NOT NULL,\r\n"
            + "    ImageIndex INTEGER NOT NULL,\r\n"
            + "    Path TEXT NOT NULL\r\n"
            + ");");
        // At most one path per (run, image slot); SaveImagePath updates an existing slot instead
        // of inserting a second row.
        Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_analysis_images_Guid_Index ON analysis_images (RunClientGuid, ImageIndex);");

        // 升级回填（幂等）：老库 ALTER TABLE ADD COLUMN 后所有旧行被标为未确认 → 从未查过订单的旧记录看起来像"待确认"。
        // 不回填会让升级用户的 AI 交易日志一片"待确认"。
        // 把已有订单记录对应的 run 标为已确认 — 只在 TradeConfirmed 刚新增的这一刻跑，不会把用户后来驳回的记录重新确认。
        if (addedTradeConfirmed)
        {
            // Example: a run with ClientGuid X, plus a trade_records row whose AnalysisGuid is X,
            // becomes TradeConfirmed = 1. Runs still holding the '' default are excluded by the
            // ClientGuid guard.
            Exec("UPDATE analysis_runs SET TradeConfirmed = 1\r\n"
                + "WHERE TradeConfirmed = 0\r\n"
                + "  AND ClientGuid <> ''\r\n"
                + "  AND ClientGuid IN (\r\n"
                + "      SELECT AnalysisGuid FROM trade_records WHERE AnalysisGuid IS NOT NULL AND AnalysisGuid <> ''\r\n"
                + "  );");
        }
        // 老库 ALTER ADD ConversationId 后旧行为 NULL → 手动查询分组会全部落到"单轮"桶（每条一组）。
        // 回填：ConversationId=''/NULL 的旧行用 ClientGuid 兜底，幂等。
        if (addedConversationId)
        {
            // After this, every old row carries its own ClientGuid as conversation id, matching
            // what EffectiveConversationId and LoadConversation fall back to.
            Exec("UPDATE analysis_runs SET ConversationId = ClientGuid WHERE ConversationId IS NULL OR ConversationId = '';");
        }

        // ---------- 自定义提示词分析组（prompt_sets / Migration） ----------
        Exec("CREATE TABLE IF NOT EXISTS prompt_sets (\r\n"
            + "    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n"
            + "    AccountKey TEXT NOT NULL,\r\n"
            + "    SyncGuid TEXT NOT NULL,\r\n"
            + "    Name TEXT NOT NULL,\r\n"
            + "    Timeframes TEXT NOT NULL,\r\n"
            + "    Template TEXT NOT NULL,\r\n"
            + "    Kind TEXT NOT NULL,\r\n"
            + "    SortOrder INTEGER NOT NULL DEFAULT 0,\r\n"
            + "    Analysis TEXT NULL,\r\n"
            + "    Risk TEXT NULL,\r\n"
            + "    Monitor TEXT NULL,\r\n"
            + "    UpdatedAt TEXT NOT NULL\r\n"
            + ");");
        Exec("CREATE INDEX IF NOT EXISTS IX_prompt_sets_Account_Sort ON prompt_sets (AccountKey, SortOrder);");
        // A SyncGuid can appear only once per AccountKey, so syncing the same set twice cannot
        // create two rows.
        Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_prompt_sets_Account_Guid ON prompt_sets (AccountKey, SyncGuid);");
        // 老库增量列：三个阶段各自独立的最低信心度阈值，NULL = 没设过。
        var promptSetCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(prompt_sets);";
            using var r = cmd.ExecuteReader();
            while (r.Read()) promptSetCols.Add(r.GetString(1));
        }
        // Added after the fact on older tables; the three confidence columns are nullable, so old
        // rows read as having no threshold.
        if (!promptSetCols.Contains("IsCloneAnalyst")) AddColumn("ALTER TABLE prompt_sets ADD COLUMN IsCloneAnalyst INTEGER NOT NULL DEFAULT 0;");
        if (!promptSetCols.Contains("Ai1MinConfidence")) AddColumn("ALTER TABLE prompt_sets ADD COLUMN Ai1MinConfidence INTEGER NULL;");
        if (!promptSetCols.Contains("Ai2MinApproveConfidence")) AddColumn("ALTER TABLE prompt_sets ADD COLUMN Ai2MinApproveConfidence INTEGER NULL;");
        if (!promptSetCols.Contains("Ai3MinCloseConfidence")) AddColumn("ALTER TABLE prompt_sets ADD COLUMN Ai3MinCloseConfidence INTEGER NULL;");

        // 自定义指标（线段/趋势线）本地存储
        Exec("CREATE TABLE IF NOT EXISTS chart_indicators (\r\n"
            + "    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n"
            + "    AccountKey TEXT NOT NULL,\r\n"
            + "    Symbol TEXT NOT NULL,\r\n"
            + "    Name TEXT NOT NULL,\r\n"
            + "    ColorHex TEXT NOT NULL,\r\n"
            + "    IsVisible INTEGER NOT NULL DEFAULT 1,\r\n"
            + "    Seq INTEGER NOT NULL DEFAULT 0,\r\n"
            + "    GeometryJson TEXT NOT NULL,\r\n"
            + "    SyncGuid TEXT NOT NULL DEFAULT '',\r\n"
            + "    CreatedAt TEXT NOT NULL\r\n"
            + ");");
        // Indicators are always looked up by account and symbol together, which this composite
        // index covers.
        Exec("CREATE INDEX IF NOT EXISTS IX_chart_indicators_Scope ON chart_indicators (AccountKey, Symbol);");

        // 跟单账户：带单方订单 → 本地镜像单的映射，以及品种映射。
        Exec("CREATE TABLE IF NOT EXISTS copy_mirror_map (\r\n"
            + "    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n"
            + "    AccountKey TEXT NOT NULL,\r\n"
            + "    LeaderCustomerId INTEGER NOT NULL,\r\n"
            + "    LeaderTicket INTEGER NOT NULL,\r\n"
            + "    LeaderShareCode TEXT NOT NULL DEFAULT '',\r\n"
            + "    Symbol TEXT NOT NULL,\r\n"
            + "    Side TEXT NOT NULL,\r\n"
            + "    LocalMagic INTEGER NOT NULL,\r\n"
            + "    LocalTicket INTEGER NOT NULL DEFAULT 0,\r\n"
            + "    State INTEGER NOT NULL DEFAULT 0,\r\n"
            + "    SlTpApplied INTEGER NOT NULL DEFAULT 0,\r\n"
            + "    AppliedSl REAL NOT NULL DEFAULT 0,\r\n"
            + "    AppliedTp REAL NOT NULL DEFAULT 0,\r\n"
            + "    CreatedAtUtc TEXT NOT NULL,\r\n"
            + "    ClosedAtUtc TEXT NULL,\r\n"
            + "    LastError TEXT NULL,\r\n"
            + "    LastLeaderVolume REAL NOT NULL DEFAULT 0,\r\n"
            + "    FollowerTargetVolume REAL NOT NULL DEFAULT 0,\r\n"
            + "    PendingFollowerTargetVolume REAL NOT NULL DEFAULT 0,\r\n"
            + "    PendingLeaderVolume REAL NOT NULL DEFAULT 0,\r\n"
            + "    PendingFollowerTheoreticalTargetVolume REAL NOT NULL DEFAULT 0,\r\n"
            + "    PartialCloseBlocked INTEGER NOT NULL DEFAULT 0,\r\n"
            + "    PartialCloseBlockedFollowerVolume REAL NOT NULL DEFAULT 0,\r\n"
            + "    PartialCloseAtMinimum INTEGER NOT NULL DEFAULT 0\r\n"
            + ");");
        // At most one mirror row per leader order within an account, keyed on leader customer and
        // leader ticket.
        Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_copy_mirror_map_Scope_Ticket ON copy_mirror_map (AccountKey, LeaderCustomerId, LeaderTicket);");
        Exec("CREATE TABLE IF NOT EXISTS copy_symbol_map (\r\n"
            + "    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n"
            + "    AccountKey TEXT NOT NULL,\r\n"
            + "    LeaderSymbol TEXT NOT NULL,\r\n"
            + "    LeaderDisplay TEXT NOT NULL DEFAULT '',\r\n"
            + "    LocalSymbol TEXT NOT NULL,\r\n"
            + "    Confirmed INTEGER NOT NULL DEFAULT 1,\r\n"
            + "    Followed INTEGER NOT NULL DEFAULT 1,\r\n"
            + "    MaxDeviationPoints INTEGER NOT NULL DEFAULT 50,\r\n"
            + "    UpdatedAtUtc TEXT NOT NULL\r\n"
            + ");");
        // One symbol mapping per leader symbol per account.
        Exec("CREATE UNIQUE INDEX IF NOT EXISTS IX_copy_symbol_map_Scope_Symbol ON copy_symbol_map (AccountKey, LeaderSymbol);");

        // 品种手动跟随/偏差需要持久化，不能只存在于内存。
        var copySymbolCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(copy_symbol_map);";
            using var r = cmd.ExecuteReader();
            while (r.Read()) copySymbolCols.Add(r.GetString(1));
        }
        // These defaults match the CREATE TABLE defaults above, so old rows and newly created rows
        // read the same way.
        if (!copySymbolCols.Contains("Followed"))
            AddColumn("ALTER TABLE copy_symbol_map ADD COLUMN Followed INTEGER NOT NULL DEFAULT 1;");
        if (!copySymbolCols.Contains("MaxDeviationPoints"))
            AddColumn("ALTER TABLE copy_symbol_map ADD COLUMN MaxDeviationPoints INTEGER NOT NULL DEFAULT 50;");
        if (!copySymbolCols.Contains("LeaderDisplay"))
            AddColumn("ALTER TABLE copy_symbol_map ADD COLUMN LeaderDisplay TEXT NOT NULL DEFAULT '';");
        var copyMirrorCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(copy_mirror_map);";
            using var r = cmd.ExecuteReader();
            while (r.Read()) copyMirrorCols.Add(r.GetString(1));
        }
        // As with copy_symbol_map, each added column uses the same default as the CREATE TABLE, so
        // older mirror rows start with an empty share code and all volumes and flags at 0.
        if (!copyMirrorCols.Contains("LeaderShareCode"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN LeaderShareCode TEXT NOT NULL DEFAULT '';");
        if (!copyMirrorCols.Contains("LastLeaderVolume"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN LastLeaderVolume REAL NOT NULL DEFAULT 0;");
        if (!copyMirrorCols.Contains("FollowerTargetVolume"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN FollowerTargetVolume REAL NOT NULL DEFAULT 0;");
        if (!copyMirrorCols.Contains("PendingFollowerTargetVolume"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN PendingFollowerTargetVolume REAL NOT NULL DEFAULT 0;");
        if (!copyMirrorCols.Contains("PendingLeaderVolume"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN PendingLeaderVolume REAL NOT NULL DEFAULT 0;");
        if (!copyMirrorCols.Contains("PendingFollowerTheoreticalTargetVolume"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN PendingFollowerTheoreticalTargetVolume REAL NOT NULL DEFAULT 0;");
        if (!copyMirrorCols.Contains("PartialCloseBlocked"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN PartialCloseBlocked INTEGER NOT NULL DEFAULT 0;");
        if (!copyMirrorCols.Contains("PartialCloseBlockedFollowerVolume"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN PartialCloseBlockedFollowerVolume REAL NOT NULL DEFAULT 0;");
        if (!copyMirrorCols.Contains("PartialCloseAtMinimum"))
            AddColumn("ALTER TABLE copy_mirror_map ADD COLUMN PartialCloseAtMinimum INTEGER NOT NULL DEFAULT 0;");
    }

    /// <summary>把 AiDecision 转成 AnalysisRun 写库。返回写入行的 Id（提交成功时用于 AttachTrade 回填）。</summary>
    public int BeginRun(
        AiDecision d,
        string symbol,
        string modelName,
        long mt5Account,
        AnalysisInput? input = null)
    {
        // Reusing input.RunClientGuid lets the run and its stored input share one key; otherwise a
        // fresh 32-hex Guid (format "N", no hyphens) is used. The decision enum is stored as its
        // upper-cased name and Stage is fixed to AI1.
        var run = new AnalysisRun
        {
            StartedAt = d.AnalyzedAt,
            ClientGuid = input?.RunClientGuid ?? System.Guid.NewGuid().ToString("N"),
            Symbol = symbol,
            ModelName = modelName,
            Stage = "AI1",
            Mt5Account = mt5Account,
            AnalysisDecision = d.Decision.ToString().ToUpperInvariant(),
            AnalysisConfidence = d.Confidence,
            AnalysisSlPoints = d.StopLossPoints,
            AnalysisTpPoints = d.TakeProfitPoints,
            AnalysisMarketState = d.MarketState,
            SupportLevels = d.SupportLevels,
            AnalysisReason = d.Reason,
        };
        try
        {
            using var ctx = new AppDbContext();
            ctx.Runs.Add(run);
            if (input != null)
            {
                // Added to the same context, so the single SaveChanges writes the run and its
                // input together or not at all.
                AnalysisInputRepository.Add(ctx, run, input);
            }

            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写日志失败: " + ex.Message);
            // 0 means nothing was written. Update and GetRunGuid ignore Ids of 0 or below, so
            // passing this value on to the Attach* methods does nothing.
            return 0;
        }

        // run.Id was filled in by SaveChanges, so handlers see the real key.
        RunCreated?.Invoke(run);
        return run.Id;
    }

    // ---------- 手动查询面板 ----------

    /// <summary>写一条手动查询日志（截图 + AI 调用完成后调用）。</summary>
    public AnalysisRun? InsertManualRun(
        string symbol,
        long mt5Account,
        string promptText,
        string resultText,
        string screenshotPath,
        string conversationId,
        int turnIndex,
        string marketLabel = null)
    {
        // StartedAt uses local time. Stage MANUAL is what RecentManual and the conversation views
        // select on, and ConversationId plus TurnIndex decide where the row sits in a thread.
        var run = new AnalysisRun
        {
            StartedAt = System.DateTime.Now,
            Symbol = symbol,
            ModelName = "manual",
            Stage = "MANUAL",
            Mt5Account = mt5Account,
            AnalysisDecision = "",           // 手动查询无 APPROVE/REJECT 语义
            AnalysisMarketState = marketLabel ?? "",
            AnalysisReason = "",
            PromptText = promptText,
            ResultText = resultText,
            ScreenshotPath = screenshotPath,
            ConversationId = conversationId,
            TurnIndex = turnIndex,
        };
        try
        {
            using var ctx = new AppDbContext();
            ctx.Runs.Add(run);
            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写手动分析日志失败: " + ex.Message);
            return null;
        }

        // Returns the saved entity rather than an Id so the caller can read its generated values;
        // null means the insert failed.
        RunCreated?.Invoke(run);
        return run;
    }

    /// <summary>一键布局单独写入报告面板，避免普通/专家分析记录混入布局内容。</summary>
    public AnalysisRun? InsertLayoutRun(
        string symbol,
        long mt5Account,
        string promptText,
        string resultText,
        string decision,
        string reason,
        string marketLabel = null)
    {
        // Stage LAYOUT keeps these rows out of Recent and makes them visible only to RecentLayout.
        var run = new AnalysisRun
        {
            StartedAt = System.DateTime.Now,
            Symbol = symbol,
            ModelName = "layout",
            Stage = "LAYOUT",
            Mt5Account = mt5Account,
            AnalysisDecision = decision,
            AnalysisMarketState = marketLabel ?? "",
            AnalysisReason = reason,
            PromptText = promptText,
            ResultText = resultText,
        };
        try
        {
            using var ctx = new AppDbContext();
            ctx.Runs.Add(run);
            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写一键布局日志失败: " + ex.Message);
            return null;
        }
        RunCreated?.Invoke(run);
        return run;
    }

    /// <summary>
    /// Blank text is ignored, so an empty order never replaces the reason stored by
    /// InsertLayoutRun. Otherwise AnalysisReason is overwritten and the run is queued to upload
    /// again.
    /// </summary>
    public void UpdateLayoutOrder(
        int runId,
        string orderText)
    {
        if (string.IsNullOrWhiteSpace(orderText))
        {
            return;
        }

        Update(runId, run =>
        {
            run.AnalysisReason = orderText;
            run.Uploaded = false;
        });
    }

    /// <summary>截图落盘后回填 ScreenshotPath（用 ClientGuid 定位）。</summary>
    public void UpdateScreenshotPath(string clientGuid, string path)
    {
        try
        {
            using var ctx = new AppDbContext();
            // The first run with this guid is updated; if none exists the call does nothing, and
            // RunUpdated is not raised either way.
            var r = System.Linq.Queryable.FirstOrDefault(ctx.Runs, x => x.ClientGuid == clientGuid);
            if (r != null)
            {
                r.ScreenshotPath = path;
                r.Uploaded = false;       // guid 不变，让它重传更新图片
                ctx.SaveChanges();
            }
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("回填截图路径失败: " + ex.Message);
        }
    }

    /// <summary>写一条多图 run 的图片索引（同 guid + index 已有则更新路径）。</summary>
    public void SaveImagePath(
        string clientGuid,
        int index,
        string path,
        bool markDirty = true)
    {
        // A blank guid or path does nothing, so no image row is ever keyed on an empty run guid.
        if (string.IsNullOrWhiteSpace(clientGuid) || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            using var ctx = new AppDbContext();
            // Looks up the same pair the unique index guards. Example: saving index 2 twice
            // changes the path of the one row instead of inserting a duplicate.
            var img = ctx.AnalysisImages.FirstOrDefault(i => i.RunClientGuid == clientGuid && i.ImageIndex == index);
            if (img == null)
            {
                ctx.AnalysisImages.Add(new AnalysisImage
                {
                    RunClientGuid = clientGuid,
                    ImageIndex = index,
                    Path = path,
                });
            }
            else
            {
                img.Path = path;
            }

            // Only the parent run is re-queued for upload; with markDirty false the image path is
            // stored without touching the run.
            if (markDirty)
            {
                var run = ctx.Runs.FirstOrDefault(r => r.ClientGuid == clientGuid);
                if (run != null) run.Uploaded = false;
            }
            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写截图路径失败: " + ex.Message);
        }
    }

    public IReadOnlyList<string> LoadImagePaths(string clientGuid)
    {
        if (string.IsNullOrWhiteSpace(clientGuid))
        {
            return System.Array.Empty<string>();
        }

        try
        {
            using var ctx = new AppDbContext();
            // Paths come back ordered by ImageIndex; gaps in the indexes are not filled.
            return ctx.AnalysisImages
                .AsNoTracking()
                .Where(i => i.RunClientGuid == clientGuid)
                .OrderBy(i => i.ImageIndex)
                .Select(i => i.Path)
                .ToList();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("读取截图路径失败: " + ex.Message);
            return System.Array.Empty<string>();
        }
    }

    public IReadOnlyList<(int Index, string Path)> LoadImageEntries(string clientGuid)
    {
        if (string.IsNullOrWhiteSpace(clientGuid))
        {
            return System.Array.Empty<(int, string)>();
        }

        try
        {
            using var ctx = new AppDbContext();
            // The query first builds an anonymous type, then the tuples are built in memory after
            // ToList rather than inside the database query.
            return ctx.AnalysisImages
                .AsNoTracking()
                .Where(i => i.RunClientGuid == clientGuid)
                .OrderBy(i => i.ImageIndex)
                .Select(i => new { i.ImageIndex, i.Path })
                .ToList()
                .Select(x => (x.ImageIndex, x.Path))
                .ToList();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("读取截图路径失败: " + ex.Message);
            return System.Array.Empty<(int, string)>();
        }
    }

    /// <summary>
    /// Prefers image rows; a run with none but a ScreenshotPath yields that path as index 0, and a
    /// run with neither yields an empty list.
    /// </summary>
    public IReadOnlyList<(int Index, string Path)> LoadImageEntriesFor(AnalysisRun run)
    {
        var entries = LoadImageEntries(run.ClientGuid);
        if (entries.Count > 0)
        {
            return entries;
        }
        if (!string.IsNullOrEmpty(run.ScreenshotPath))
        {
            return new[] { (0, run.ScreenshotPath) };
        }
        return System.Array.Empty<(int, string)>();
    }

    // ---------- Server AI 链路 ----------

    public void AttachRisk(int runId, RiskReview r)
        => Update(runId, run =>
        {
            // Any verdict other than Approve is stored as REJECT. When Reason is blank the reason
            // list matching the verdict is stored instead.
            run.RiskVerdict = r.Verdict == RiskVerdict.Approve ? "APPROVE" : "REJECT";
            run.RiskLevel = r.RiskLevel;
            run.RiskReason = string.IsNullOrWhiteSpace(r.Reason)
                ? (r.Verdict == RiskVerdict.Approve ? r.ApproveReasons : r.RejectReasons)
                : r.Reason;
            // The run may have gone up before AI-2 answered, so it is re-queued with the verdict.
            run.Uploaded = false;
        });

    /// <summary>跳过 AI2 时填 "SKIPPED"。</summary>
    public void AttachRiskSkipped(int runId, string reason)
        => Update(runId, run =>
        {
            // RiskLevel is left untouched, so a skipped review keeps any level written earlier.
            run.RiskVerdict = "SKIPPED";
            run.RiskReason = reason;
            run.Uploaded = false;
        });

    public void AttachMonitor(int runId, MonitorAction a)
        => Update(runId, run =>
        {
            // Unlike AttachRisk and AttachError, this leaves Uploaded as it was.
            run.MonitorAction = a.Verdict.ToString().ToUpperInvariant();
            run.MonitorConfidence = a.Confidence;
            run.MonitorNewSlPoints = a.NewSlPoints;
            run.MonitorReason = a.Reason;
        });

    // ---------- 监控轮：立即落 AI3 结果 ----------

    /// <summary>
    /// 监控轮拿到 AI3 结果后独立写一行 run（Stage="AI3"）。
    /// 不关联 AiDecision，AnalysisDecision 留空，靠 Mt5Account 区分账号。
    /// </summary>
    public int BeginMonitorRun(MonitorAction a, string symbol, long mt5Account, AnalysisInput? input = null)
    {
        // Built like BeginRun but stored as a separate AI3 row with an empty AnalysisDecision, and
        // it shares a ClientGuid with its input when one is given.
        var run = new AnalysisRun
        {
            StartedAt = a.AnalyzedAt,
            ClientGuid = input?.RunClientGuid ?? System.Guid.NewGuid().ToString("N"),
            Symbol = symbol,
            ModelName = "server-issued",
            Stage = "AI3",
            Mt5Account = mt5Account,
            AnalysisDecision = "",
            MonitorAction = a.Verdict.ToString().ToUpperInvariant(),
            MonitorConfidence = a.Confidence,
            MonitorNewSlPoints = a.NewSlPoints,
            MonitorReason = a.Reason,
        };
        try
        {
            using var ctx = new AppDbContext();
            ctx.Runs.Add(run);
            if (input != null)
            {
                AnalysisInputRepository.Add(ctx, run, input);
            }

            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写监控日志失败: " + ex.Message);
            // Same 0-on-failure contract as BeginRun, which the Attach* methods turn into a no-op.
            return 0;
        }
        RunCreated?.Invoke(run);
        return run.Id;
    }

    /// <summary>按 Id 取 ClientGuid；拿不到/查询失败返回 null。</summary>
    public string? GetRunGuid(int runId)
    {
        // Ids of 0 or below return null without a query; a failed query also returns null and,
        // unlike most methods here, raises no Error.
        if (runId <= 0) return null;
        try
        {
            using var ctx = new AppDbContext();
            return ctx.Runs.AsNoTracking()
                .Where(r => r.Id == runId)
                .Select(r => r.ClientGuid)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>跳过 AI3 时填 "SKIPPED"。</summary>
    public void AttachMonitorSkipped(int runId, string reason)
        => Update(runId, run =>
        {
            // Only the action and reason change; the confidence and new SL fields keep any earlier
            // values.
            run.MonitorAction = "SKIPPED";
            run.MonitorReason = reason;
        });

    public void AttachTrade(int runId, TradeCommand cmd)
        => Update(runId, run =>
        {
            // TradeSentAt uses local time, which is the clock SumRealizedProfitToday uses for its
            // day bounds.
            run.TradeSentAction = cmd.Action;
            run.TradeSentVolume = cmd.Volume;
            run.TradeSentAt = System.DateTime.Now;
        });

    /// <summary>订单确认：TradeConfirmed=1。</summary>
    public void ConfirmTrade(int runId)
        => Update(runId, run => run.TradeConfirmed = true);

    /// <summary>
    /// Re-queued for upload so the error reaches the server even if the run had already been sent.
    /// </summary>
    public void AttachError(int runId, string msg)
        => Update(runId, run => { run.ErrorMessage = msg; run.Uploaded = false; });

    /// <summary>写入真实平仓结果。</summary>
    public void AttachClose(int runId, double realizedProfit, string reason)
        => Update(runId, run =>
        {
            // Does not reset Uploaded, so an already uploaded run keeps its flag after the close
            // result is written.
            run.RealizedProfit = realizedProfit;
            run.CloseReason = reason;
        });

    /// <summary>当日（按 TradeSentAt）已实现盈亏合计。</summary>
    public double SumRealizedProfitToday()
    {
        try
        {
            using var ctx = new AppDbContext();
            // The day runs from local midnight to the next midnight, half-open. Example: a trade
            // sent at 23:59 yesterday and closed today is not counted.
            var today = System.DateTime.Today;
            var tomorrow = today.AddDays(1);
            return ctx.Runs.AsNoTracking()
                .Where(r => r.RealizedProfit != null && r.TradeSentAt != null
                    && r.TradeSentAt >= today && r.TradeSentAt < tomorrow)
                .Sum(r => r.RealizedProfit ?? 0);
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("汇总今日已实现盈亏失败: " + ex.Message);
            return 0;
        }
    }

    /// <summary>最近 N 条（分析历史面板），不含布局记录。</summary>
    public IReadOnlyList<AnalysisRun> Recent(int limit, AnalysisRun? before = null)
    {
        try
        {
            using var ctx = new AppDbContext();
            // Keyset paging. Passing the last row of the previous page continues strictly after
            // it. Example: with before at 10:00 and Id 50, rows from before 10:00 come back, plus
            // rows at exactly 10:00 with Id below 50, so ties on StartedAt neither repeat nor drop
            // a row.
            return ctx.Runs.AsNoTracking()
                .Where(r => r.Stage != "LAYOUT")
                .Where(r => before == null || r.StartedAt < before.StartedAt
                    || (r.StartedAt == before.StartedAt && r.Id < before.Id))
                .OrderByDescending(r => r.StartedAt)
                .ThenByDescending(r => r.Id)
                .Take(limit)
                .ToList();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("读取日志失败: " + ex.Message);
            return System.Array.Empty<AnalysisRun>();
        }
    }

    /// <summary>手动查询记录（Stage="MANUAL"）。</summary>
    public IReadOnlyList<AnalysisRun> RecentManual()
    {
        try
        {
            using var ctx = new AppDbContext();
            // No limit: every manual run is loaded, newest first, and RecentConversations groups
            // all of them.
            return ctx.Runs.AsNoTracking()
                .Where(r => r.Stage == "MANUAL")
                .OrderByDescending(r => r.StartedAt)
                .ToList();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("读取分析报告失败: " + ex.Message);
            return System.Array.Empty<AnalysisRun>();
        }
    }

    public IReadOnlyList<AnalysisRun> RecentLayout(int limit, AnalysisRun? before = null)
    {
        try
        {
            using var ctx = new AppDbContext();
            // Same keyset rule as Recent, limited to LAYOUT rows.
            return ctx.Runs.AsNoTracking()
                .Where(r => r.Stage == "LAYOUT")
                .Where(r => before == null || r.StartedAt < before.StartedAt
                    || (r.StartedAt == before.StartedAt && r.Id < before.Id))
                .OrderByDescending(r => r.StartedAt)
                .ThenByDescending(r => r.Id)
                .Take(limit)
                .ToList();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("读取一键布局日志失败: " + ex.Message);
            return System.Array.Empty<AnalysisRun>();
        }
    }

    /// <summary>加载一条会话（按轮次、时间正序返回）。</summary>
    public IReadOnlyList<AnalysisRun> LoadConversation(string conversationId)
    {
        if (string.IsNullOrWhiteSpace(conversationId))
        {
            return System.Array.Empty<AnalysisRun>();
        }
        try
        {
            using var ctx = new AppDbContext();
            // Matches rows tagged with this id plus older rows with no id whose ClientGuid equals
            // it. This is the same rule as EffectiveConversationId, so any group key from
            // RecentConversations reopens its thread.
            return ctx.Runs.AsNoTracking()
                .Where(r => r.ConversationId == conversationId
                    || ((r.ConversationId == null || r.ConversationId == "") && r.ClientGuid == conversationId))
                .OrderBy(r => r.TurnIndex)
                .ThenBy(r => r.StartedAt)
                .ToList();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("读取对话失败: " + ex.Message);
            return System.Array.Empty<AnalysisRun>();
        }
    }

    /// <summary>
    /// Grouping happens in memory over the full manual list.
    /// </summary>
    public IReadOnlyList<ConversationGroup> RecentConversations()
        => GroupIntoConversations(RecentManual());

    /// <summary>删除一条报告，连同其图片索引与输入记录。</summary>
    public bool DeleteRun(string clientGuid)
    {
        if (string.IsNullOrWhiteSpace(clientGuid))
        {
            return false;
        }
        try
        {
            using var ctx = new AppDbContext();
            // Images, input and run are removed in one SaveChanges, so a failure leaves all three
            // in place.
            var imgs = ctx.AnalysisImages
                .Where(i => i.RunClientGuid == clientGuid)
                .ToList();
            if (imgs.Count > 0)
            {
                ctx.AnalysisImages.RemoveRange(imgs);
            }
            // Find uses the primary key, which for analysis_inputs is RunClientGuid.
            var input = ctx.AnalysisInputs.Find(clientGuid);
            if (input != null)
            {
                ctx.AnalysisInputs.Remove(input);
            }

            var r = System.Linq.Queryable.FirstOrDefault(ctx.Runs, x => x.ClientGuid == clientGuid);
            if (r == null)
            {
                // Still saves the removals queued above and reports success even when no run row
                // had that guid.
                ctx.SaveChanges();
                return true;
            }
            ctx.Runs.Remove(r);
            ctx.SaveChanges();
            return true;
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("删除分析记录失败: " + ex.Message);
            return false;
        }
    }

    /// <summary>订单查询实时页：可按订单来源过滤。</summary>
    public (IReadOnlyList<ClosedOrderRow> Rows, int TotalCount) QueryRealtimeClosedOrders(
        long mt5Account,
        System.DateTime? fromUtc,
        System.DateTime? toUtc,
        int page,
        int pageSize,
        OrderSource source = OrderSource.All)
    {
        // No leader code is passed, so copy orders are filtered only by the source classification.
        return QueryClosedOrdersCore(mt5Account, fromUtc, toUtc, page, pageSize, null, source);
    }

    /// <summary>跟单区第二层订单表：只查询真实成交里带精确跟单账号代码的历史单。</summary>
    public (IReadOnlyList<ClosedOrderRow> Rows, int TotalCount) QueryCopyClosedOrders(
        long mt5Account,
        System.DateTime? fromUtc,
        System.DateTime? toUtc,
        int page,
        int pageSize,
        string copyLeaderCode)
    {
        // An empty code must not reach the core method, where it would mean "no leader filter" and
        // return every order.
        if (string.IsNullOrWhiteSpace(copyLeaderCode))
        {
            return (System.Array.Empty<ClosedOrderRow>(), 0);
        }
        return QueryClosedOrdersCore(mt5Account, fromUtc, toUtc, page, pageSize, copyLeaderCode, OrderSource.All);
    }

    /// <summary>订单查询面板：按时间倒序分页。</summary>
    public (IReadOnlyList<ClosedOrderRow> Rows, int TotalCount) QueryClosedOrders(
        long mt5Account,
        System.DateTime? fromUtc,
        System.DateTime? toUtc,
        int page,
        int pageSize,
        string copyLeaderCode = null)
    {
        // Uses the default source All, so only the optional leader code narrows the rows.
        return QueryClosedOrdersCore(mt5Account, fromUtc, toUtc, page, pageSize, copyLeaderCode);
    }

    private (IReadOnlyList<ClosedOrderRow> Rows, int TotalCount) QueryClosedOrdersCore(
        long mt5Account,
        System.DateTime? fromUtc,
        System.DateTime? toUtc,
        int page,
        int pageSize,
        string copyLeaderCode,
        OrderSource source = OrderSource.All)
    {
        // Out-of-range paging is clamped rather than rejected. Example: page 0 with pageSize 0
        // becomes page 1 with size 1.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 1;
        try
        {
            using var ctx = new AppDbContext();
            var closes = ctx.CloseRecords.AsNoTracking().Where(c => c.Mt5Account == mt5Account);
            if (fromUtc.HasValue)
            {
                // mhc-* 的平仓时间戳是 MT5 服务器本地时间按 UTC 存储，与 UTC 瞬时比较前先换算。
                var f = fromUtc.Value;
                // Converts the bound to the machine's local time but keeps it tagged as UTC.
                // Example: on a UTC+8 machine a bound of 00:00 UTC becomes 08:00 for mhc- rows.
                var brokerFrom = System.DateTime.SpecifyKind(f.ToLocalTime(), System.DateTimeKind.Utc);
                // The bound is chosen per row: mhc- rows are compared with the shifted value and
                // all others with the raw UTC value.
                closes = closes.Where(c => c.ClosedAtUtc >= (c.ClientGuid.StartsWith("mhc-") ? brokerFrom : f));
            }
            if (toUtc.HasValue)
            {
                var t = toUtc.Value;
                var brokerTo = System.DateTime.SpecifyKind(t.ToLocalTime(), System.DateTimeKind.Utc);
                closes = closes.Where(c => c.ClosedAtUtc < (c.ClientGuid.StartsWith("mhc-") ? brokerTo : t));
            }

            var byLeader = !string.IsNullOrEmpty(copyLeaderCode);
            // Inner join on TradeGuid = trade ClientGuid, so a close with no matching trade row
            // never appears. The trade must also belong to the same account.
            var query = closes
                .Join(
                    ctx.TradeRecords.AsNoTracking(),
                    c => c.TradeGuid,
                    t => t.ClientGuid,
                    (c, t) => new { c, t })
                .Where(x => x.t.Mt5Account == mt5Account && (!byLeader || x.t.CopyLeaderCode == copyLeaderCode))
                .OrderByDescending(x => x.c.ClosedAtUtc)
                .ThenByDescending(x => x.c.Id);
            // ClosedVolume falls back to the trade's Volume when it is 0. Example: a 0.3 partial
            // close of a 1.0 trade shows 0.3, while an older row with 0 shows 1.0.
            var projected = query.Select(x => new ClosedOrderRow(
                    x.c.ClosedAtUtc,
                    x.c.Mt5Account,
                    x.t.Ticket,
                    (System.DateTime?)x.t.OpenedAtUtc,
                    x.t.Symbol,
                    x.t.Side,
                    x.c.ClosedVolume > 0 ? x.c.ClosedVolume : x.t.Volume,
                    x.t.OpenPrice,
                    x.c.ClosePrice,
                    x.c.RealizedProfit,
                    x.t.Comment,
                    x.t.ClientGuid,
                    x.t.AnalysisGuid,
                    x.t.CopyLeaderCode,
                    x.c.ClientGuid.StartsWith("mhc-"),
                    x.c.Status,
                    x.c.CloseReason));
            // The classifier runs in memory, so every matching row for the account and date range
            // is loaded before paging. Here the total counts only rows of the requested source.
            if (source != OrderSource.All)
            {
                var all = projected.AsEnumerable()
                    .Where(r => OrderSourceClassifier.Classify(r.TradeGuid, r.Comment, r.AnalysisGuid, r.CopyLeaderCode) == source)
                    .ToList();
                var total = all.Count;
                var rows = all.Skip((page - 1) * pageSize).Take(pageSize).ToList();
                return (rows, total);
            }

            // Without a source filter, counting and paging both run in SQL as two separate
            // queries.
            var totalCount = projected.Count();
            var pageRows = projected.Skip((page - 1) * pageSize).Take(pageSize)
                .ToList();
            return (pageRows, totalCount);
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("读取历史订单失败: " + ex.Message);
            return (System.Array.Empty<ClosedOrderRow>(), 0);
        }
    }

    /// <summary>历史订单筛选的账号下拉数据源：只来自真实平仓账号，避免会话/快照账号污染。</summary>
    public IReadOnlyList<long> ListClosedOrderMt5Accounts()
    {
        try
        {
            using var ctx = new AppDbContext();
            // Lists only positive account numbers on which the close row and its joined trade
            // agree, with duplicates removed and in ascending order.
            return ctx.CloseRecords.AsNoTracking()
                .Join(
                    ctx.TradeRecords.AsNoTracking(),
                    c => c.TradeGuid,
                    t => t.ClientGuid,
                    (c, t) => new { c, t })
                .Where(x => x.c.Mt5Account > 0 && x.t.Mt5Account == x.c.Mt5Account)
                .Select(x => x.c.Mt5Account)
                .Distinct()
                .OrderBy(a => a)
                .ToList();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("读取历史订单账号失败: " + ex.Message);
            return System.Array.Empty<long>();
        }
    }

    // ---------- 监控/订单：trade_records / close_records ----------

    /// <summary>记录一次开仓。返回插入后的 TradeRecord（含 Id，便于后续关联）。</summary>
    public TradeRecord InsertTrade(TradeRecord rec)
    {
        // 把传入的 TradeRecord 整行透传进库——所有字段由调用方负责填好，repo 不替换默认值
        try
        {
            // The caller always gets back the same instance; its Id is filled in only when the
            // save succeeded, and a failure is reported only through Error.
            using var ctx = new AppDbContext();
            ctx.TradeRecords.Add(rec);
            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写交易记录失败: " + ex.Message);
        }
        return rec;
    }

    /// <summary>
    /// 按 (Ticket, Mt5Account) 升级已有 TradeRecord 或新建一条。
    /// <list type="bullet">
    ///   <item>已存在同 (Ticket, Mt5Account) 且已有 mhc-* 平仓记录 → 不动</item>
    ///   <item>已存在但没有 → 用传入的非空字段覆盖，AnalysisGuid 只在缺失时补上</item>
    ///   <item>没有 → insert 新行</item>
    /// </list>
    /// </summary>
    public string UpsertTradeByTicket(TradeRecord rec)
    {
        // Tickets of 0 or below skip the matching step, so each such record becomes its own row.
        if (rec.Ticket <= 0)
        {
            // ticket=0 是失败占位（没有票号），同账号多个占位会互相吞掉，退化为普通 insert。
            InsertTrade(rec);
            return rec.ClientGuid;
        }
        try
        {
            using var ctx = new AppDbContext();
            // An account of 0 on either side matches any account, and the newest row wins.
            // Example: rec for account 123 matches an existing row stored with account 0, which
            // then takes 123 below.
            var existing = ctx.TradeRecords
                .Where(t => t.Ticket == rec.Ticket
                    && (rec.Mt5Account == 0 || t.Mt5Account == 0 || t.Mt5Account == rec.Mt5Account))
                .OrderByDescending(t => t.Id)
                .FirstOrDefault();
            if (existing == null)
            {
                ctx.TradeRecords.Add(rec);
                ctx.SaveChanges();
                return rec.ClientGuid;
            }
            // 已有 mhc-* 平仓记录则不动
            if (ctx.CloseRecords.Any(c =>
                    c.Mt5Account == existing.Mt5Account
                    && c.Ticket == existing.Ticket
                    && c.ClientGuid.StartsWith("mhc-")))
            {
                return existing.ClientGuid;
            }
            // Only positive numbers, non-blank strings and dates later than MinValue overwrite, so
            // a sparse update never blanks out data that is already stored.
            if (rec.Mt5Account != 0) existing.Mt5Account = rec.Mt5Account;
            if (!string.IsNullOrWhiteSpace(rec.Symbol)) existing.Symbol = rec.Symbol;
            if (!string.IsNullOrWhiteSpace(rec.Side)) existing.Side = rec.Side;
            if (rec.Volume > 0) existing.Volume = rec.Volume;
            if (rec.OpenPrice > 0) existing.OpenPrice = rec.OpenPrice;
            if (rec.Sl > 0) existing.Sl = rec.Sl;
            if (rec.Tp > 0) existing.Tp = rec.Tp;
            if (rec.OpenedAtUtc > System.DateTime.MinValue)
                existing.OpenedAtUtc = rec.OpenedAtUtc;
            if (!string.IsNullOrWhiteSpace(rec.Comment)) existing.Comment = rec.Comment;
            if (!string.IsNullOrWhiteSpace(rec.CopyLeaderCode))
                existing.CopyLeaderCode = rec.CopyLeaderCode;
            // AnalysisGuid 不存在 → 补上
            if (string.IsNullOrEmpty(existing.AnalysisGuid) && !string.IsNullOrEmpty(rec.AnalysisGuid))
                existing.AnalysisGuid = rec.AnalysisGuid;
            // Any accepted change queues the row to upload again under its unchanged ClientGuid.
            existing.Uploaded = false;
            ctx.SaveChanges();
            return existing.ClientGuid;
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写交易记录失败: " + ex.Message);
            // On failure the incoming guid is returned even though nothing may have been saved.
            return rec.ClientGuid;
        }
    }

    /// <summary>记录一次平仓（与开仓按 Mt5Account + Ticket 关联）。返回插入或更新后的 CloseRecord。</summary>
    public CloseRecord InsertClose(CloseRecord rec)
    {
        try
        {
            using var ctx = new AppDbContext();
            using var tx = ctx.Database.BeginTransaction();
            // SQLite 没有 R/W 分离，同一个事务会一直持有写锁直到 COMMIT。
            // 为了保证「修改 trade_records 必须拿到写锁」的并发不变量，先用空操作显式获取 reserved 写锁。
            ctx.Database.ExecuteSqlRaw(
                "UPDATE trade_records SET Uploaded = Uploaded WHERE Id = -1");
            // A full close with no volume takes the newest matching trade's Volume, or 0 if no
            // trade row exists.
            if (rec.Status == CloseRecordStatus.Closed && rec.ClosedVolume <= 0)
            {
                rec.ClosedVolume = ctx.TradeRecords
                    .Where(t => t.Mt5Account == rec.Mt5Account && t.Ticket == rec.Ticket)
                    .OrderByDescending(t => t.Id)
                    .Select(t => t.Volume)
                    .FirstOrDefault();
            }
            // Matches the same account and ticket when either the TradeGuid agrees or the row is a
            // mhc- row, so local updates fold into a server-pushed close instead of adding a
            // second row.
            var existing = ctx.CloseRecords.FirstOrDefault(c =>
                c.Mt5Account == rec.Mt5Account
                && c.Ticket == rec.Ticket
                && (c.TradeGuid == rec.TradeGuid || c.ClientGuid.StartsWith("mhc-")));
            // The condition reads as (existing Closed and incoming PartiallyClosed) or (incoming
            // volume smaller than existing by more than 1e-9). Example: existing 1.0 with incoming
            // 0.5 is ignored, so the closed volume never shrinks.
            if (existing != null)
            {
                // 权威 Closed 是终态；PartiallyClosed 不能把一笔完整平仓打回半成品。
                if (existing.Status == CloseRecordStatus.Closed
                    && rec.Status == CloseRecordStatus.PartiallyClosed
                    || rec.ClosedVolume > 0 && existing.ClosedVolume > rec.ClosedVolume + 1e-9)
                {
                    // Returns without Commit; disposing the transaction rolls back, which only
                    // discards the no-op lock update.
                    return existing;
                }

                // An incoming volume of 0 keeps the stored one. Status may move from
                // PartiallyClosed to Closed, and the guard above blocks the reverse.
                existing.ClosedVolume = rec.ClosedVolume > 0 ? rec.ClosedVolume : existing.ClosedVolume;
                existing.Status = rec.Status;
                // ClosePrice changes only to a positive value, while RealizedProfit takes any
                // non-null value, including 0 or a loss.
                if (rec.ClosePrice is > 0)
                {
                    existing.ClosePrice = rec.ClosePrice;
                }

                if (rec.RealizedProfit != null)
                {
                    existing.RealizedProfit = rec.RealizedProfit;
                }

                // The close time only moves later, so an older partial report cannot pull it back.
                if (rec.ClosedAtUtc > existing.ClosedAtUtc)
                {
                    existing.ClosedAtUtc = rec.ClosedAtUtc;
                }

                if (!string.IsNullOrWhiteSpace(rec.CloseReason))
                {
                    existing.CloseReason = rec.CloseReason;
                }

                existing.Uploaded = false;
                ctx.SaveChanges();
                tx.Commit();
                return existing;
            }

            // A new close is stored as given, keeping whatever Status and volume the caller set.
            ctx.CloseRecords.Add(rec);
            ctx.SaveChanges();
            tx.Commit();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写平仓记录失败: " + ex.Message);
        }
        // Returns the incoming record both after an insert and after a failure; only the update
        // path returns the stored row.
        return rec;
    }

    /// <summary>回填开仓时真实的开仓时间/入场价。</summary>
    public void UpdateTradeOpenInfo(string tradeGuid, System.DateTime? openedAtUtc, double? openPrice)
    {
        // Missing guids, unknown trades, MinValue dates and non-positive prices are ignored.
        // Uploaded is not reset, so the new values are not re-queued for upload.
        if (string.IsNullOrEmpty(tradeGuid)) return;
        try
        {
            using var ctx = new AppDbContext();
            var t = ctx.TradeRecords.FirstOrDefault(x => x.ClientGuid == tradeGuid);
            if (t == null) return;
            if (openedAtUtc.HasValue && openedAtUtc.Value > System.DateTime.MinValue)
                t.OpenedAtUtc = openedAtUtc.Value;
            if (openPrice.HasValue && openPrice.Value > 0)
                t.OpenPrice = openPrice.Value;
            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("回填开仓信息失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 按 Ticket + Mt5Account 查回 TradeRecord.ClientGuid（用于聚合视图把平仓关联回分析）。
    /// </summary>
    public string? FindTradeGuidByTicket(long ticket, long? account = null)
    {
        try
        {
            using var ctx = new AppDbContext();
            // A null account matches any account; with several rows for the ticket, the newest Id
            // wins.
            return ctx.TradeRecords.AsNoTracking()
                .Where(t => t.Ticket == ticket && (account == null || t.Mt5Account == account))
                .OrderByDescending(t => t.Id)
                .Select(t => t.ClientGuid)
                .FirstOrDefault();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("查交易记录失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>按账号+票号找原始开仓量。PARTIAL 的 Remaining 必须用这个，不能把增量当总量。</summary>
    public double FindOriginalVolume(long ticket, long account)
    {
        // No try/catch here, so database errors reach the caller; when no trade matches, the
        // result is 0.
        using var ctx = new AppDbContext();
        return ctx.TradeRecords.AsNoTracking()
            .Where(t => t.Ticket == ticket && t.Mt5Account == account)
            .OrderByDescending(t => t.Id)
            .Select(t => t.Volume)
            .FirstOrDefault();
    }

    /// <summary>已开仓但还没有 Closed 平仓记录的订单（按 Mt5Account 过滤）。</summary>
    public IReadOnlyList<TradeRecord> OpenTradesWithoutClose(long mt5Account)
    {
        try
        {
            using var ctx = new AppDbContext();
            // A trade is excluded when either its guid or its ticket has a Closed close on this
            // account; partial closes do not exclude it.
            var closedGuids = ctx.CloseRecords.AsNoTracking()
                .Where(c => c.Mt5Account == mt5Account && c.Status == CloseRecordStatus.Closed && c.TradeGuid != null)
                .Select(c => c.TradeGuid!)
                .ToHashSet();
            var closedTickets = ctx.CloseRecords.AsNoTracking()
                .Where(c => c.Mt5Account == mt5Account && c.Status == CloseRecordStatus.Closed)
                .Select(c => c.Ticket)
                .ToHashSet();
            // All trades for the account are loaded first, and the two sets are applied in memory,
            // newest first.
            return ctx.TradeRecords.AsNoTracking()
                .Where(t => t.Mt5Account == mt5Account)
                .OrderByDescending(t => t.Id)
                .ToList()
                .Where(t => !closedGuids.Contains(t.ClientGuid) && !closedTickets.Contains(t.Ticket))
                .ToList();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("查未平仓交易失败: " + ex.Message);
            return System.Array.Empty<TradeRecord>();
        }
    }

    // ---------- Sync Pull 待上传辅助 ----------

    public IReadOnlyList<AnalysisRun> UnuploadedRuns(int limit)
        => Query(ctx => ctx.Runs.AsNoTracking().Where(r => !r.Uploaded).OrderBy(r => r.Id).Take(limit).ToList());

    /// <summary>
    /// Skips mht- trades and trades whose account and ticket already have a mhc- close, so only
    /// locally created records go up.
    /// </summary>
    public IReadOnlyList<TradeRecord> UnuploadedTrades(int limit)
        => Query(ctx => ctx.TradeRecords.AsNoTracking()
            // 已有 mhc-* 平仓记录的同账号同票号开仓不再上传
            .Where(r => !r.Uploaded && !r.ClientGuid.StartsWith("mht-")
                && !ctx.CloseRecords.Any(c => c.Mt5Account == r.Mt5Account && c.Ticket == r.Ticket && c.ClientGuid.StartsWith("mhc-")))
            .OrderBy(r => r.Id).Take(limit).ToList());

    /// <summary>
    /// Oldest first by Id, capped at limit, in the same pattern as the other two Unuploaded
    /// readers.
    /// </summary>
    public IReadOnlyList<CloseRecord> UnuploadedCloses(int limit)
        => Query(ctx => ctx.CloseRecords.AsNoTracking()
            // mhc-* 由服务端推送入库，客户端不回传。
            .Where(r => !r.Uploaded && !r.ClientGuid.StartsWith("mhc-"))
            .OrderBy(r => r.Id).Take(limit).ToList());

    /// <summary>
    /// Rows whose guid is not in the list are left alone; unknown guids are ignored.
    /// </summary>
    public void MarkRunsUploaded(System.Collections.Generic.IEnumerable<string> guids)
        => SetUploaded(ctx => ctx.Runs.Where(r => guids.Contains(r.ClientGuid)));

    public void MarkTradesUploaded(System.Collections.Generic.IEnumerable<string> guids)
        => SetUploaded(ctx => ctx.TradeRecords.Where(r => guids.Contains(r.ClientGuid)));

    public void MarkClosesUploaded(System.Collections.Generic.IEnumerable<string> guids)
        => SetUploaded(ctx => ctx.CloseRecords.Where(r => guids.Contains(r.ClientGuid)));

    /// <summary>
    /// Gives the query a fresh context and returns an empty list on failure, so callers cannot tell
    /// "nothing pending" from "read failed" except through Error.
    /// </summary>
    private System.Collections.Generic.List<T> Query<T>(System.Func<AppDbContext, System.Collections.Generic.List<T>> q)
    {
        try { using var ctx = new AppDbContext(); return q(ctx); }
        catch (System.Exception ex) { Error?.Invoke("读取待上传失败: " + ex.Message); return new System.Collections.Generic.List<T>(); }
    }

    /// <summary>
    /// Entities are loaded with tracking and flagged in memory, then one SaveChanges writes every
    /// flag, so the batch succeeds or fails as a whole.
    /// </summary>
    private void SetUploaded<T>(System.Func<AppDbContext, System.Linq.IQueryable<T>> q)
        where T : class, IUploadable
    {
        try
        {
            using var ctx = new AppDbContext();
            foreach (var it in q(ctx).ToList())
            {
                it.Uploaded = true;
            }

            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("标记已上传失败: " + ex.Message);
        }
    }

    /// <summary>合并一条从服务器拉下来的 run（ClientGuid 幂等）：本地已有则补齐缺失字段，没有则 Uploaded=true 插入。</summary>
    public void MergeRun(AnalysisRun incoming)
    {
        try
        {
            using var ctx = new AppDbContext();
            // ClientGuid is the merge key, so pulling the same run twice only fills gaps the
            // second time.
            var local = ctx.Runs.FirstOrDefault(r => r.ClientGuid == incoming.ClientGuid);
            if (local == null)
            {
                // Marked uploaded so the pulled row is not sent straight back to the server.
                incoming.Uploaded = true;
                ctx.Runs.Add(incoming);
                ctx.SaveChanges();
                if (string.Equals(incoming.Stage, "MANUAL", System.StringComparison.OrdinalIgnoreCase))
                {
                    ManualRunMerged?.Invoke(incoming);
                }
                return;
            }
            // Fill-only merge: local values win whenever present. Example: a local SL of 0 with an
            // incoming SL of 150 becomes 150, while a local 120 stays 120.
            if (local.AnalysisSlPoints <= 0 && incoming.AnalysisSlPoints > 0) local.AnalysisSlPoints = incoming.AnalysisSlPoints;
            if (local.AnalysisTpPoints <= 0 && incoming.AnalysisTpPoints > 0) local.AnalysisTpPoints = incoming.AnalysisTpPoints;
            if (string.IsNullOrEmpty(local.RiskVerdict) && !string.IsNullOrEmpty(incoming.RiskVerdict)) local.RiskVerdict = incoming.RiskVerdict;
            if (string.IsNullOrEmpty(local.RiskReason) && !string.IsNullOrEmpty(incoming.RiskReason)) local.RiskReason = incoming.RiskReason;
            if (string.IsNullOrEmpty(local.RiskLevel) && !string.IsNullOrEmpty(incoming.RiskLevel)) local.RiskLevel = incoming.RiskLevel;
            if (!local.RealizedProfit.HasValue && incoming.RealizedProfit.HasValue) local.RealizedProfit = incoming.RealizedProfit;
            if (string.IsNullOrEmpty(local.PromptText) && !string.IsNullOrEmpty(incoming.PromptText)) local.PromptText = incoming.PromptText;
            if (string.IsNullOrEmpty(local.ResultText) && !string.IsNullOrEmpty(incoming.ResultText)) local.ResultText = incoming.ResultText;
            if (string.IsNullOrEmpty(local.ScreenshotPath) && !string.IsNullOrEmpty(incoming.ScreenshotPath)) local.ScreenshotPath = incoming.ScreenshotPath;
            ctx.SaveChanges();
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("合并分析记录失败: " + ex.Message);
        }
    }

    /// <summary>合并一条同步下来的 trade_record（交给 Mt5HistoryRepository 处理）。</summary>
    public void MergeTrade(TradeRecord incoming, string? user = null)
    {
        try
        {
            // Only the error handling lives here; matching and storing are done by
            // Mt5HistoryRepository.
            Mt5HistoryRepository.MergeDownloadedTrade(incoming, user);
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("合并交易记录失败: " + ex.Message);
        }
    }

    /// <summary>同上，合并远端拉下来的 close_record。</summary>
    public void MergeClose(CloseRecord incoming, string? user = null)
    {
        try
        {
            // As with MergeTrade, a failure raises Error and the close is skipped.
            Mt5HistoryRepository.MergeDownloadedClose(incoming, user);
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("合并平仓记录失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 左栏会话按标识归并；没有会话标识的旧行以自身 ClientGuid 成组，绝不再混成“单轮”单例。
    /// </summary>
    public static string EffectiveConversationId(AnalysisRun run)
    {
        // An empty string counts as missing, so the key is never empty as long as ClientGuid is
        // set.
        if (!string.IsNullOrEmpty(run.ConversationId))
            return run.ConversationId;
        return run.ClientGuid;
    }

    public static IReadOnlyList<ConversationGroup> GroupIntoConversations(IEnumerable<AnalysisRun> runs)
    {
        // FirstPrompt comes from the lowest TurnIndex (earliest StartedAt on ties), LastStartedAt
        // is the latest turn, and groups are ordered newest first.
        return runs
            .GroupBy(EffectiveConversationId)
            .Select(g =>
            {
                var sorted = g.OrderBy(r => r.TurnIndex).ThenBy(r => r.StartedAt).ToList();
                var first = sorted.First();
                return new ConversationGroup
                {
                    ConversationId = g.Key,
                    FirstPrompt = first.PromptText ?? "",
                    TurnCount = sorted.Count,
                    LastStartedAt = g.Max(r => r.StartedAt),
                };
            })
            .OrderByDescending(c => c.LastStartedAt)
            .ToList();
    }

    /// <summary>
    /// Shared by the Attach* methods: it loads the run by Id, applies the mutation and saves. Ids
    /// of 0 or below and unknown Ids return quietly.
    /// </summary>
    private void Update(int runId, System.Action<AnalysisRun> mutate)
    {
        if (runId <= 0) return;
        AnalysisRun? updated = null;
        try
        {
            using var ctx = new AppDbContext();
            var r = System.Linq.Queryable.FirstOrDefault(ctx.Runs, x => x.Id == runId);
            if (r == null) return;
            mutate(r);
            ctx.SaveChanges();
            updated = r;
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("更新日志失败: " + ex.Message);
            return;
        }

        if (updated != null)
        {
            // Raised outside the try, so an exception from a handler reaches the caller instead of
            // being reported as a save failure.
            RunUpdated?.Invoke(updated);
        }
    }
}
