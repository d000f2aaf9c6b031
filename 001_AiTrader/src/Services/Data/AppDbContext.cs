/*
 * Entity Framework Core context over a SQLite file holding the analysis log tables: runs with
 * their inputs and images, trade and close records, prompt sets, chart indicator templates, and
 * the copy mirror and symbol maps. The parameterless constructor uses the default log database
 * path, while the string constructor points a separate instance at another file. The path is
 * resolved when the context configures itself. Model setup adds explicitly named indexes and one
 * string conversion on top of the entity classes' own mapping.
 */
using AiTrader.Models.Logs;
using Microsoft.EntityFrameworkCore;

namespace AiTrader.Services.Data;

public sealed class AppDbContext : DbContext
{
    public DbSet<AnalysisRun>       Runs           => Set<AnalysisRun>();
    public DbSet<AnalysisInputRecord> AnalysisInputs => Set<AnalysisInputRecord>();
    public DbSet<TradeRecord>       TradeRecords   => Set<TradeRecord>();
    public DbSet<CloseRecord>       CloseRecords    => Set<CloseRecord>();
    public DbSet<AnalysisImage>     AnalysisImages => Set<AnalysisImage>();
    public DbSet<PromptSetRow>      PromptSets => Set<PromptSetRow>();
    public DbSet<ChartIndicatorRow> ChartIndicators => Set<ChartIndicatorRow>();
    public DbSet<CopyMirrorRow>     CopyMirrorMap => Set<CopyMirrorRow>();
    public DbSet<CopySymbolMapRow>  CopySymbolMap => Set<CopySymbolMapRow>();

    /// <summary>默认数据库（解释日志）。各业务可传自身路径创建独立上下文。</summary>
    public AppDbContext() { }

    /// <summary>指定数据库路径。</summary>
    public AppDbContext(string dbPath) => _dbPath = dbPath;

    /// <summary>
    /// Null when the parameterless constructor was used, which makes OnConfiguring fall back to the
    /// default log database path.
    /// </summary>
    private readonly string? _dbPath;

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        var path = _dbPath ?? AppPaths.AiLogsDbPath;
        options.UseSqlite($"Data Source={path}");
    }

    protected override void OnModelCreating(ModelBuilder mb)
    {
        mb.Entity<AnalysisRun>(e => e.HasIndex(x => x.StartedAt).HasDatabaseName("IX_analysis_runs_StartedAt"));
        mb.Entity<TradeRecord>(e =>
        {
            e.HasIndex(x => x.Ticket).HasDatabaseName("IX_trade_records_Ticket");
            e.HasIndex(x => x.Uploaded).HasDatabaseName("IX_trade_records_Uploaded");
        });
        mb.Entity<CloseRecord>(e =>
        {
            // Status is stored in its column as text rather than as a number, so raw SQL against
            // the table sees text values.
            e.Property(x => x.Status).HasConversion<string>();
            e.HasIndex(x => x.TradeGuid).HasDatabaseName("IX_close_records_TradeGuid");
            e.HasIndex(x => x.Uploaded).HasDatabaseName("IX_close_records_Uploaded");
        });
        // Unique, so saving a second image with the same run GUID and image index fails instead of
        // adding a duplicate row.
        mb.Entity<AnalysisImage>(e =>
            e.HasIndex(x => new { x.RunClientGuid, x.ImageIndex })
             .IsUnique().HasDatabaseName("IX_analysis_images_Guid_Index"));
        mb.Entity<PromptSetRow>(e =>
        {
            e.HasIndex(x => new { x.AccountKey, x.SortOrder }).HasDatabaseName("IX_prompt_sets_Account_Sort");
            // 同一账户内 SyncGuid 唯一。
            e.HasIndex(x => new { x.AccountKey, x.SyncGuid }).IsUnique().HasDatabaseName("IX_prompt_sets_Account_Guid");
        });
        // 指标区颜色与排版模板：按 (账户, 品种) 索引。
        mb.Entity<ChartIndicatorRow>(e =>
            e.HasIndex(x => new { x.AccountKey, x.Symbol }).HasDatabaseName("IX_chart_indicators_Scope"));
    }
}
