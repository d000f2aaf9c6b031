/*
 * Checks market-bar batches, merges incremental market-data updates into an earlier snapshot, and
 * checks history pages against the batch they were requested from. MarketDataUpdateMerge.Apply
 * either accepts a full snapshot or applies a delta on top of the previous snapshot. A delta is
 * accepted only when the caller's generation and revision match the update's Generation and
 * FromRevision. For a delta, changed timeframes are overlaid on the earlier bars and then trimmed
 * to the update's frame counts. Either result is then re-checked through MarketBarBatchValidation
 * and MarketHours, and every failure throws InvalidDataException.
 */
namespace AiTrader.Protocol;

/// <summary>
/// Validates market-bar batch invariants.
/// </summary>
public static class MarketBarBatchValidation
{
    public static void Validate(MarketBarBatchDto batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // Only version 1 is accepted, so any other version is rejected before any other field is
        // looked at.
        if (batch.Version != 1) throw new InvalidDataException("Unsupported market-bar batch version.");
        if (string.IsNullOrWhiteSpace(batch.SourceId) || string.IsNullOrWhiteSpace(batch.BatchId))
            throw new InvalidDataException("Market-bar batch identity is required.");
        // The symbol must be non-blank, at most 128 characters long, and free of control
        // characters.
        if (string.IsNullOrWhiteSpace(batch.Symbol) || batch.Symbol.Length > 128 || batch.Symbol.Any(char.IsControl))
            throw new InvalidDataException("A valid market-bar symbol is required.");
        // Digits must lie in the inclusive range 0 to 10.
        if (batch.Digits is < 0 or > 10)
            throw new InvalidDataException("Market-bar digits are invalid.");
        if (batch.Quote is not null && !batch.Quote.IsValid)
            throw new InvalidDataException("Published market quote is invalid.");
        if (!string.Equals(batch.TimeBasis, "broker_server_time", StringComparison.Ordinal))
            throw new InvalidDataException("Unsupported market-bar time basis.");
        // Both bounds must be tagged UTC. Equal bounds are allowed, so a zero-length capture range
        // passes.
        if (batch.CapturedFromUtc.Kind != DateTimeKind.Utc ||
            batch.CapturedToUtc.Kind != DateTimeKind.Utc ||
            batch.CapturedToUtc < batch.CapturedFromUtc)
            throw new InvalidDataException("Market-bar capture range must be ordered UTC timestamps.");

        // An "ea-local" source must supply every timeframe in All, while any other source need
        // only cover the Server set.
        var expected = batch.SourceId == "ea-local"
            ? MarketBarTimeframes.All
            : MarketBarTimeframes.Server;
        // The count is bounded by the expected set below and by All above. Exact coverage is
        // checked afterwards.
        if (batch.Timeframes is null ||
            batch.Timeframes.Count < expected.Count ||
            batch.Timeframes.Count > MarketBarTimeframes.All.Count)
            throw new InvalidDataException("A market-bar batch must contain every required timeframe exactly once.");

        // The ordinal dictionary makes TryAdd fail on a repeated timeframe name. Any name outside
        // All is rejected in the same test.
        var frames = new Dictionary<string, MarketBarFrameDto>(StringComparer.Ordinal);
        foreach (var frame in batch.Timeframes)
        {
            if (frame is null ||
                string.IsNullOrWhiteSpace(frame.Timeframe) ||
                !MarketBarTimeframes.All.Contains(frame.Timeframe) ||
                !frames.TryAdd(frame.Timeframe, frame))
                throw new InvalidDataException("Market-bar timeframes must be present and unique.");
        }

        // For a non-local source, extra timeframes from All beyond the Server set are allowed, as
        // long as none of the required ones is missing.
        if (expected.Any(timeframe => !frames.ContainsKey(timeframe)))
            throw new InvalidDataException("A market-bar batch is missing a required timeframe.");
        foreach (var timeframe in frames.Keys)
        {
            // Each frame must carry at least the bar count that RequiredCount gives for its
            // timeframe.
            if (!frames.TryGetValue(timeframe, out var frame) ||
                frame.Bars is null ||
                frame.Bars.Count < MarketBarTimeframes.RequiredCount(timeframe))
                throw new InvalidDataException($"Market-bar timeframe {timeframe} is incomplete.");

            // Starting from 0 means the first OpenTime must be positive. Every later one must be
            // strictly greater, so 100 followed by 100 fails.
            long previous = 0;
            foreach (var candle in frame.Bars)
            {
                // The range must contain both open and close. For example, open 1.2, close 1.1 and
                // low 1.15 fails because the low is above the close.
                if (candle is null ||
                    candle.OpenTime <= previous ||
                    !double.IsFinite(candle.Open) || !double.IsFinite(candle.High) ||
                    !double.IsFinite(candle.Low) || !double.IsFinite(candle.Close) ||
                    candle.TickVolume < 0 ||
                    candle.Low > Math.Min(candle.Open, candle.Close) ||
                    candle.High < Math.Max(candle.Open, candle.Close) ||
                    candle.Low > candle.High)
                    throw new InvalidDataException($"Market-bar timeframe {timeframe} contains an invalid candle.");
                previous = candle.OpenTime;
            }
        }
    }
}

public sealed record MarketDataFrameUpdateDto(
    string Timeframe,
    IReadOnlyList<MarketCandleDto> Bars);

/// <summary>
/// Generation and the FromRevision/Revision pair identify where this update sits in a chain.
/// FrameCounts gives the bar count each timeframe should keep after merging.
/// </summary>
public sealed record MarketDataUpdateDto(
    string Kind,
    string Generation,
    long FromRevision,
    long Revision,
    MarketDataSnapshotDto Snapshot,
    IReadOnlyDictionary<string, int> FrameCounts,
    IReadOnlyList<MarketDataFrameUpdateDto>? Changes = null,
    string? RequestedSymbol = null)
{
    /// <summary>Anything but a delta asks the client to fetch a full snapshot again.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Resync => !string.Equals(Kind, "delta", StringComparison.OrdinalIgnoreCase);
}

public static class MarketDataUpdateMerge
{
    public static MarketDataSnapshotDto Apply(
        MarketDataSnapshotDto? previous,
        string? generation,
        long revision,
        MarketDataUpdateDto update)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (update.Snapshot is null ||
            string.IsNullOrWhiteSpace(update.Generation) ||
            update.Revision < 0)
            throw new InvalidDataException("Invalid market update.");
        // A snapshot replaces whatever came before, whatever generation or revision the caller
        // holds.
        if (string.Equals(update.Kind, "snapshot", StringComparison.OrdinalIgnoreCase))
            return Validate(update.Snapshot, update.Revision);
        // A delta must extend exactly what the caller holds. For example, a caller at revision 5
        // accepts FromRevision 5 with Revision 6, but rejects FromRevision 4. A Revision equal to
        // FromRevision is allowed.
        if (!string.Equals(update.Kind, "delta", StringComparison.OrdinalIgnoreCase) ||
            previous is null ||
            !string.Equals(generation, update.Generation, StringComparison.Ordinal) ||
            revision != update.FromRevision ||
            update.Revision < revision)
            throw new InvalidDataException("Market update requires a matching snapshot.");
        if (previous.Batch is null || update.Snapshot.Batch is null)
            throw new InvalidDataException("Market update batch is missing.");

        // The merge starts from the previous bars, keyed by timeframe.
        var map = previous.Batch.Timeframes.ToDictionary(
            x => x.Timeframe,
            x => x.Bars,
            StringComparer.Ordinal);
        // Each change replaces a frame's whole bar list rather than appending to it. A later
        // change for the same timeframe wins.
        foreach (var change in update.Changes ?? [])
            map[change.Timeframe] = change.Bars;
        // A frame is trimmed to its newest bars, but never padded. For example, 505 bars with a
        // count of 500 drops the oldest 5.
        foreach (var count in update.FrameCounts)
            if (map.TryGetValue(count.Key, out var bars) && bars.Count > count.Value)
                map[count.Key] = [.. bars.Skip(bars.Count - count.Value)];

        // The frame set and order come from the update's snapshot. A frame absent from the merged
        // map keeps the update's own bars.
        var timeframes = update.Snapshot.Batch.Timeframes
            .Select(f => new MarketBarFrameDto(
                f.Timeframe,
                map.TryGetValue(f.Timeframe, out var bars) ? bars : f.Bars))
            .ToArray();
        return Validate(update.Snapshot with
        {
            Batch = update.Snapshot.Batch with { Timeframes = timeframes }
        }, update.Revision);
    }

    /// <summary>
    /// The batch is checked only when present, so a snapshot-kind update with no batch still passes
    /// here.
    /// </summary>
    private static MarketDataSnapshotDto Validate(MarketDataSnapshotDto value, long revision)
    {
        if (value.Batch is not null) MarketBarBatchValidation.Validate(value.Batch);
        MarketHours.Validate(value.Hours);
        return value;
    }
}

public sealed record MarketBarHistoryPageDto(
    string SourceId,
    string Symbol,
    string Timeframe,
    int Digits,
    string TimeBasis,
    long BeforeOpenTime,
    IReadOnlyList<MarketCandleDto> Bars,
    bool HasMore);

public static class MarketBarHistoryValidation
{
    public const int MaximumPageSize = 2000;

    /// <summary>
    /// The page must echo the source's identity and the requested timeframe and cursor, and hold at
    /// most limit bars. A page that claims HasMore must hold at least one bar.
    /// </summary>
    public static void Validate(
        MarketBarHistoryPageDto page,
        MarketBarBatchDto source,
        string timeframe,
        long before,
        int limit)
    {
        if (page.SourceId != source.SourceId ||
            page.Symbol != source.Symbol ||
            page.Digits != source.Digits ||
            page.TimeBasis != source.TimeBasis ||
            page.Timeframe != timeframe ||
            page.BeforeOpenTime != before ||
            page.Bars is null ||
            page.Bars.Count > limit ||
            (page.HasMore && page.Bars.Count == 0))
            throw new InvalidDataException("Historical market data does not match the requested source or cursor.");

        long previous = 0;
        foreach (var candle in page.Bars)
        {
            // Bars must be strictly increasing and lie strictly before the cursor. For example,
            // with before set to 1000, a bar opening at 1000 is rejected.
            if (candle.OpenTime <= previous ||
                candle.OpenTime >= before ||
                candle.TickVolume < 0 ||
                !double.IsFinite(candle.Open) || !double.IsFinite(candle.High) ||
                !double.IsFinite(candle.Low) || !double.IsFinite(candle.Close) ||
                candle.Low > Math.Min(candle.Open, candle.Close) ||
                candle.High < Math.Max(candle.Open, candle.Close) ||
                candle.Low > candle.High)
                throw new InvalidDataException("Historical market data contains an invalid candle.");
            previous = candle.OpenTime;
        }
    }
}
