using AiTrader.Models;
using System.Text.Json;
using AiTrader.Models.Logs;
using Microsoft.EntityFrameworkCore;

namespace AiTrader.Services.Data;

/// <summary>Stores and restores exactly the immutable input used by one AI run.
/// The snapshot is the replay source; current database rows remain provenance only.</summary>
public sealed class AnalysisInputRepository
{
    private readonly string? _dbPath;
    public AnalysisInputRepository(string? dbPath = null) => _dbPath = dbPath;

    public static void Add(AppDbContext ctx, AnalysisRun run, AnalysisInput input) => ctx.AnalysisInputs.Add(new AnalysisInputRecord
    {
        RunClientGuid = run.ClientGuid,
        MarketJson = input.Market.ToJson(),
        PromptsJson = JsonSerializer.Serialize(input.Prompts)
    });

    private static readonly JsonSerializerOptions MarketOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public async Task<AnalysisInput?> LoadAsync(string runClientGuid, CancellationToken ct = default)
    {
        using var ctx = _dbPath is null ? new AppDbContext() : new AppDbContext(_dbPath);
        // SingleOrDefault throws if more than one row shares the GUID, so each run is expected to
        // have at most one snapshot.
        var row = await ctx.AnalysisInputs.AsNoTracking()
            .SingleOrDefaultAsync(x => x.RunClientGuid == runClientGuid, ct).ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }
        // The market JSON is read with snake_case names, while the prompts use the serializer's
        // default naming on both write and read.
        var market = JsonSerializer.Deserialize<AnalysisMarketSnapshot>(row.MarketJson, MarketOptions)
            ?? throw new InvalidDataException("本轮 K 线数据无法读取");
        var prompts = JsonSerializer.Deserialize<AnalysisPromptSnapshot>(row.PromptsJson)
            ?? throw new InvalidDataException("本轮提示词无法读取");
        // The run GUID is set here because the stored JSON columns do not contain it.
        return new AnalysisInput(market, prompts) { RunClientGuid = runClientGuid };
    }

    // ----- Sync support (additive-only) -----
    // Raw JSON of the frozen input, for syncing an ORPHANED run (decision landed
    // but the loop stopped before the AINotes row) so the decision stays auditable.
    public (string MarketJson, string PromptsJson)? ReadRaw(string runClientGuid)
    {
        using var ctx = _dbPath is null ? new AppDbContext() : new AppDbContext(_dbPath);
        var row = ctx.AnalysisInputs.AsNoTracking().SingleOrDefault(x => x.RunClientGuid == runClientGuid);
        return row is null ? null : (row.MarketJson, row.PromptsJson);
    }

    // Persisting the frozen input is the last atomic step of a run, so `exists`
    // means the run completed at least that far. We insert only when missing;
    // when present we keep it untouched (additive, never overwrite audited data).
    public void MergeFromSync(string runClientGuid, string marketJson, string promptsJson)
    {
        using var ctx = _dbPath is null ? new AppDbContext() : new AppDbContext(_dbPath);
        // An existing row wins, so syncing the same run twice leaves the first stored copy
        // unchanged.
        if (ctx.AnalysisInputs.Any(x => x.RunClientGuid == runClientGuid)) return;   // already have it (even from orphan-sync)
        // Validate the payload BEFORE persisting it. Without this, a corrupt
        // snapshot would be stored and then fail only later at trusted replay
        // time.
        AnalysisMarketSnapshot.FromJson(marketJson); // throws if unreadable/incompatible
        if (JsonSerializer.Deserialize<AnalysisPromptSnapshot>(promptsJson) is null)
            throw new InvalidDataException("同步提示词快照为空");
        ctx.AnalysisInputs.Add(new AnalysisInputRecord
        {
            RunClientGuid = runClientGuid,
            MarketJson = marketJson,    // raw replay snapshot — must NOT be re-serialized
            PromptsJson = promptsJson
        });
        // Nothing is written if validation throws, because the add happens only after both checks
        // pass.
        ctx.SaveChanges();
    }
}
