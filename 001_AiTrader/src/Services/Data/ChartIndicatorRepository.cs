using System.Linq;
using System.Text.Json;
using AiTrader.Models.Logs;
using AiTrader.Views.Controls;

namespace AiTrader.Services.Data;

/// <summary>
/// Persists the user-saved manual chart indicator sets (AI画图) per account+symbol, capped at <see cref="MaxPerSymbol"/>. The
/// <c>GeometryJson</c> column stores a <c>IndicatorGeometryDto</c> (lines as time+price anchors so
/// drag/zoom survive restarts). Read/write go through <see cref="AppDbContext"/>.
/// </summary>
public sealed class ChartIndicatorRepository
{
    private readonly string? _dbPath;
    public ChartIndicatorRepository(string? dbPath = null) => _dbPath = dbPath;
    private AppDbContext NewCtx() => _dbPath is null ? new AppDbContext() : new AppDbContext(_dbPath);

    public const int MaxPerSymbol = 20;

    /// <summary>8-color fixed palette; a new indicator takes the color at its <see cref="ChartIndicatorRow.Seq"/> index, so colors differ too.</summary>
    public static readonly string[] Palette = { "#FFA78BFA", "#FFF472B6", "#FF2DD4BF", "#FFFB923C", "#FF94A3B8", "#FFA3E635", "#FF22D3EE", "#FFD97706" };
    /// <summary>
    /// The double modulo maps any int, including negatives, into 0..7; for example seq -1 gives
    /// ((-1 % 8) + 8) % 8 = 7, the last colour.
    /// </summary>
    public static string ColorForSeq(int seq) => Palette[((seq % Palette.Length) + Palette.Length) % Palette.Length];
    /// <summary>
    /// Raised only after SaveChanges succeeds, and never for calls that find no row or are
    /// rejected.
    /// </summary>
    public event Action? Changed;

    /// <summary>Why the most recent <see cref="Save"/> returned <c>null</c> (e.g. duplicate / cap reached), so the UI could warn. Empty when it succeeded.</summary>
    public string LastRejectReason { get; private set; } = "";

    public List<ChartIndicatorRow> List(string accountKey, string symbol)
    {
        // Each call opens and disposes its own context, so rows returned here are detached and
        // editing them is not persisted.
        using var ctx = NewCtx();
        return ctx.ChartIndicators.Where(x => x.AccountKey == accountKey && x.Symbol == symbol)
                  .OrderBy(x => x.Seq).ThenBy(x => x.Id).ToList();
    }

    /// <summary>Persists the geometry, or returns <c>null</c> (with <see cref="LastRejectReason"/> set) if it duplicates an existing one or the symbol is at the cap.</summary>
    public ChartIndicatorRow? Save(string accountKey, string symbol, IndicatorGeometryDto geometry)
    {
        // A null or lineless geometry returns null without changing LastRejectReason, so the
        // reason may still describe an earlier call.
        if (geometry is null || geometry.Lines.Count == 0) return null;
        using var ctx = NewCtx();
        var existing = ctx.ChartIndicators.Where(x => x.AccountKey == accountKey && x.Symbol == symbol).ToList();
        // Reject re-saving exactly the same geometry (e.g. double-click or an accidental second tap).
        if (existing.Any(x => SameGeometry(Deserialize(x.GeometryJson), geometry)))
        {
            LastRejectReason = "该指标已保存过";
            return null;
        }
        // The duplicate check runs first, so an identical geometry reports the duplicate reason
        // even when the symbol is also at the cap.
        if (existing.Count >= MaxPerSymbol)
        {
            LastRejectReason = $"该品种已保存 {MaxPerSymbol} 个指标，请先删除一些";
            return null;
        }
        LastRejectReason = "";
        // Max+1 keeps ordering stable across deletes (a count-based seq would collide after one).
        int nextSeq = existing.Count == 0 ? 1 : existing.Max(x => x.Seq) + 1;
        var row = new ChartIndicatorRow
        {
            AccountKey = accountKey,
            Symbol = symbol,
            Name = UniqueDefaultName(existing.Select(x => x.Name), nextSeq),
            ColorHex = ColorForSeq(nextSeq - 1), // seq is 1-based → Palette[0..]; distinct per indicator
            IsVisible = true,
            Seq = nextSeq,
            GeometryJson = JsonSerializer.Serialize(geometry),
            SyncGuid = Guid.NewGuid().ToString("D"),
            CreatedAt = DateTime.UtcNow,
        };
        ctx.ChartIndicators.Add(row);
        ctx.SaveChanges();
        Changed?.Invoke();
        return row;
    }

    /// <summary>First "指标{n}" (from <paramref name="seq"/> on) not already used among this symbol's names, so adding after a delete can't collide.</summary>
    internal static string UniqueDefaultName(IEnumerable<string> existing, int seq)
    {
        var used = new HashSet<string>(existing, StringComparer.Ordinal);
        // The loop ends because the set is finite; with names 指标3 and 指标4 taken and seq 3, it
        // returns 指标5. A seq below 1 starts at 1.
        for (int n = Math.Max(1, seq); ; n++)
        {
            string candidate = $"指标{n}";
            if (!used.Contains(candidate)) return candidate;
        }
    }

    public void Rename(int id, string name)
    {
        using var ctx = NewCtx();
        var row = ctx.ChartIndicators.FirstOrDefault(x => x.Id == id);
        if (row is null) return;
        // A blank or null name is stored as an empty string rather than being rejected or falling
        // back to a default.
        row.Name = (name ?? "").Trim();
        ctx.SaveChanges();
        Changed?.Invoke();
    }

    public void SetColor(int id, string colorHex)
    {
        using var ctx = NewCtx();
        var row = ctx.ChartIndicators.FirstOrDefault(x => x.Id == id);
        if (row is null) return;
        row.ColorHex = colorHex ?? "";
        ctx.SaveChanges();
        Changed?.Invoke();
    }

    public void SetVisible(int id, bool visible)
    {
        using var ctx = NewCtx();
        var row = ctx.ChartIndicators.FirstOrDefault(x => x.Id == id);
        if (row is null) return;
        row.IsVisible = visible;
        ctx.SaveChanges();
        Changed?.Invoke();
    }

    public void Delete(int id)
    {
        using var ctx = NewCtx();
        var row = ctx.ChartIndicators.FirstOrDefault(x => x.Id == id);
        if (row is null) return;
        ctx.ChartIndicators.Remove(row);
        ctx.SaveChanges();
        Changed?.Invoke();
    }

    public static IndicatorGeometryDto Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new IndicatorGeometryDto();
        // Corrupt or null JSON yields an empty geometry, which SameGeometry only matches against
        // another zero-line geometry, so Save never rejects because of it.
        try { return JsonSerializer.Deserialize<IndicatorGeometryDto>(json) ?? new IndicatorGeometryDto(); }
        catch (JsonException) { return new IndicatorGeometryDto(); }
    }

    /// <summary>
    /// Prices within this tolerance count as equal, which absorbs floating-point noise from the
    /// JSON round trip; anchor times must match exactly.
    /// </summary>
    private const double PriceEpsilon = 1e-9;

    /// <summary>Same lines (anchor times + prices + resistance flag, in order) and same pattern window.</summary>
    internal static bool SameGeometry(IndicatorGeometryDto a, IndicatorGeometryDto b)
    {
        if (a.Lines.Count != b.Lines.Count) return false;
        // Two saves with identical lines but different pattern windows are kept as separate
        // indicators.
        if (a.PatternStartTime != b.PatternStartTime || a.PatternEndTime != b.PatternEndTime) return false;
        for (int i = 0; i < a.Lines.Count; i++)
        {
            var l = a.Lines[i]; var m = b.Lines[i];
            if (l.StartTime != m.StartTime || l.EndTime != m.EndTime) return false;
            if (l.IsResistance != m.IsResistance) return false;
            if (Math.Abs(l.StartPrice - m.StartPrice) > PriceEpsilon) return false;
            if (Math.Abs(l.EndPrice - m.EndPrice) > PriceEpsilon) return false;
        }
        return true;
    }
}
