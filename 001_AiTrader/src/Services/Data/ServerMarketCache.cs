/*
 * Caches market snapshots in a SQLite file and in two in-memory dictionaries, all keyed by the
 * trimmed requested symbol. Save checks a snapshot and upserts its trading-hours rules. It then
 * either clears that symbol's latest batch or writes the batch's bars and latest row in one
 * transaction; memory is refreshed and BatchAccepted is raised only after the stored latest row is
 * confirmed to be this batch. ReadBatch, ReadHours and GetBars try memory first where it exists,
 * fall back to SQL, and filter by the optional expected-source delegate. History pages and
 * coverage ranges are written separately and are skipped when a local session no longer matches
 * the stored latest batch. Bar writes prune rows more than 180 days behind the newest bar but keep
 * at least 5000 rows per timeframe.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using AiTrader.Models;
using AiTrader.Protocol;
using Microsoft.Data.Sqlite;

namespace AiTrader.Services.Data;

/// <summary>
/// Persisted cache of exact-close OHLC snapshots published by authenticated Server EAs.
/// It stores only external market data, never an MT5 credential or account secret.
/// </summary>
public sealed class ServerMarketCache
{
    /// <summary>
    /// Prune sets its cutoff this many days before the newest OpenTime in the incoming frame. The
    /// cutoff is converted with TotalSeconds, so OpenTime is treated as seconds: 180 days is
    /// 15,552,000.
    /// </summary>
    private const int RetentionDays = 180;
    /// <summary>
    /// Rows kept per source/symbol/timeframe whatever their age. Prune passes this minus one as an
    /// OFFSET, so the 5000th-newest row marks the boundary.
    /// </summary>
    private const int RetentionRowFloor = 5000;
    /// <summary>
    /// The same options serialize and deserialize every PayloadJson. SaveBatch compares stored and
    /// new JSON as strings, so they must serialize the same way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _databasePath;
    /// <summary>
    /// Maps a trimmed requested symbol to the source id the caller expects. A null delegate or a
    /// null result accepts any source.
    /// </summary>
    private readonly Func<string, string?>? _expectedSourceId;
    /// <summary>
    /// Latest accepted batch per requested symbol. It is case-insensitive to match the NOCASE
    /// primary key in server_market_latest, and ReadBatchCore checks it before the database.
    /// </summary>
    private readonly ConcurrentDictionary<string, MarketBarBatchDto> _memoryBatches =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bars per (symbol, timeframe) using the default tuple comparer, so lookups are case-sensitive
    /// on both parts. Save's clear path scans these keys case-insensitively instead.
    /// </summary>
    private readonly ConcurrentDictionary<(string Symbol, string Timeframe), IReadOnlyList<Bar>> _memoryBars = new();
    /// <summary>
    /// Raised synchronously on the Save caller's thread, after both the database and memory hold
    /// the batch. Handlers receive the copy with the trimmed Symbol.
    /// </summary>
    public event Action<MarketBarBatchDto>? BatchAccepted;

    public ServerMarketCache(string? databasePath = null, Func<string, string?>? expectedSourceId = null)
    {
        _databasePath = databasePath ?? AppPaths.BarsDbPath;
        _expectedSourceId = expectedSourceId;
        // GetFullPath resolves a bare file name against the current directory before the directory
        // is taken. SQLite creates a missing file under ReadWriteCreate but not missing
        // directories.
        var directory = Path.GetDirectoryName(Path.GetFullPath(_databasePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Migration and CREATE TABLE IF NOT EXISTS both do nothing on an up-to-date file, so
        // constructing against an existing database is repeatable.
        EnsureCreated();
    }

    public void Save(
        MarketDataSnapshotDto snapshot,
        DateTime receivedAtUtc,
        string? requestedSymbol = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Hours are checked before any write, so a snapshot with invalid hours leaves the database
        // untouched.
        MarketHours.Validate(snapshot.Hours);
        // Unspecified kinds are treated as UTC, not converted, so the stored ticks match the value
        // the caller passed.
        var receivedUtc = NormalizeUtc(receivedAtUtc);
        // Precedence: the explicit argument, then snapshot.RequestedSymbol, then the batch's own
        // Symbol, else an empty string. The result is always trimmed.
        var cacheSymbol = ResolveRequestedSymbol(snapshot, requestedSymbol);

        // Wall-clock rules are current for the symbol that triggered this read
        // even when the sibling M1 file still has its previous batch.
        SaveHours(cacheSymbol, snapshot.Hours, receivedUtc);

        // A snapshot without a batch clears the cached latest batch and every in-memory timeframe
        // for the symbol, but keeps its bars and hours in the database. The database delete runs
        // whenever a symbol resolves; the memory caches are cleared regardless.
        if (snapshot.Batch is null)
        {
            if (!string.IsNullOrWhiteSpace(cacheSymbol))
            {
                using var connection = OpenConnection();
                using var clear = connection.CreateCommand();
                clear.CommandText = "DELETE FROM server_market_latest WHERE RequestedSymbol = $symbol COLLATE NOCASE;";
                clear.Parameters.AddWithValue("$symbol", cacheSymbol);
                clear.ExecuteNonQuery();
            }
            _memoryBatches.TryRemove(cacheSymbol, out _);
            // The keys are copied to an array before removal. The case-insensitive match also
            // catches entries stored under a differently-cased symbol.
            foreach (var key in _memoryBars.Keys
                .Where(k => string.Equals(k.Symbol, cacheSymbol, StringComparison.OrdinalIgnoreCase))
                .ToArray())
            {
                _memoryBars.TryRemove(key, out _);
            }
            return;
        }

        // Batch validation runs before the source check, so malformed batches throw here whatever
        // their source.
        MarketBarBatchValidation.Validate(snapshot.Batch);
        // The expected source is looked up by the requested symbol, not by the batch's own Symbol,
        // because the two can differ.
        var expectedSource = _expectedSourceId?.Invoke(cacheSymbol);
        if (expectedSource is not null && snapshot.Batch.SourceId != expectedSource)
        {
            // Rejection throws after the hours upsert has already committed; no bars, latest row,
            // memory or event are touched.
            throw new InvalidDataException("行情来源与当前品种不匹配，丢弃本轮 K 线批次");
        }
        // The database write comes before the memory update and the event, so a failed or rejected
        // write never exposes the batch in memory. SaveBatch may return early on a stale batch, so
        // memory is updated only when the stored latest row is this batch.
        SaveBatch(cacheSymbol, snapshot.Batch);
        // This separate read detects every early return inside SaveBatch (duplicate id,
        // equal-or-older capture). In those cases the stored SourceId/BatchId differ or stay at
        // the previous batch, and memory is left alone.
        using (var checkConnection = OpenConnection())
        using (var stored = checkConnection.CreateCommand())
        {
            stored.CommandText = "SELECT SourceId, BatchId FROM server_market_latest WHERE RequestedSymbol = $symbol COLLATE NOCASE;";
            stored.Parameters.AddWithValue("$symbol", cacheSymbol);
            using var storedReader = stored.ExecuteReader();
            if (!storedReader.Read()
                || !string.Equals(storedReader.GetString(0), snapshot.Batch.SourceId, StringComparison.Ordinal)
                || !string.Equals(storedReader.GetString(1), snapshot.Batch.BatchId, StringComparison.Ordinal))
            {
                return;
            }
        }
        // The with-expression copies the record with a trimmed Symbol, matching the payload
        // SaveBatch serialized.
        var cachedBatch = snapshot.Batch with { Symbol = CacheSymbol(snapshot.Batch.Symbol) };
        _memoryBatches[cacheSymbol] = cachedBatch;
        // Only the timeframes present in this batch are replaced. Timeframes missing from it keep
        // their previous memory lists.
        foreach (var frame in cachedBatch.Timeframes)
        {
            _memoryBars[(cacheSymbol, frame.Timeframe)] = frame.Bars
                .Select(b => new Bar(b.OpenTime, b.Open, b.High, b.Low, b.Close, b.TickVolume))
                .ToArray();
        }
        BatchAccepted?.Invoke(cachedBatch);
    }

    /// <summary>
    /// Skips memory and returns the stored latest row with the greatest CapturedToUtcTicks across
    /// all requested symbols.
    /// </summary>
    public MarketBarBatchDto? ReadBatch() => ReadBatchCore(null);

    /// <summary>
    /// Returns the coverage row with From raised to the oldest stored bar, because pruning can
    /// remove bars inside the recorded range. Example: coverage 1000–5000 with the oldest stored
    /// bar at 3000 gives (3000, 5000). With no bars, COALESCE keeps 1000. With no coverage row, the
    /// result is null.
    /// </summary>
    public (long From, long Through)? ReadHistoryCoverage(MarketBarBatchDto source, string timeframe)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT MAX(FromOpenTime, COALESCE((SELECT MIN(OpenTime) FROM server_market_bars\r\n" +
            "    WHERE SourceId = $source AND Symbol = $symbol AND Timeframe = $tf), FromOpenTime)), ThroughOpenTime\r\n" +
            "FROM server_market_history_coverage WHERE SourceId = $source AND Symbol = $symbol AND Timeframe = $tf;";
        command.Parameters.AddWithValue("$source", source.SourceId);
        command.Parameters.AddWithValue("$symbol", CacheSymbol(source.Symbol));
        command.Parameters.AddWithValue("$tf", timeframe);
        using var reader = command.ExecuteReader();
        return reader.Read() ? (reader.GetInt64(0), reader.GetInt64(1)) : null;
    }

    /// <summary>
    /// BETWEEN includes both ends. The rows are keyed by the batch's SourceId and trimmed batch
    /// Symbol, not by a requested symbol.
    /// </summary>
    public long CountHistory(MarketBarBatchDto source, string timeframe, long from, long through)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM server_market_bars\r\n" +
            "WHERE SourceId = $source AND Symbol = $symbol AND Timeframe = $tf AND OpenTime BETWEEN $from AND $through;";
        command.Parameters.AddWithValue("$source", source.SourceId);
        command.Parameters.AddWithValue("$symbol", CacheSymbol(source.Symbol));
        command.Parameters.AddWithValue("$tf", timeframe);
        command.Parameters.AddWithValue("$from", from);
        command.Parameters.AddWithValue("$through", through);
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Older bars are inserted with INSERT OR IGNORE, so rows already written from batches keep
    /// their values. Validation runs before any connection is opened, so an invalid page writes
    /// nothing.
    /// </summary>
    public void SaveHistoryPage(MarketBarHistoryPageDto page, MarketBarBatchDto source)
    {
        MarketBarHistoryValidation.Validate(page, source, page.Timeframe, page.BeforeOpenTime, MarketBarHistoryValidation.MaximumPageSize);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Returning without Commit lets disposal roll back the transaction; a page from a
        // superseded local session writes nothing.
        if (!IsCurrentLocalSession(connection, transaction, source)) { return; }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT OR IGNORE INTO server_market_bars\r\n" +
            "    (SourceId, Symbol, Timeframe, OpenTime, Open, High, Low, Close, Volume)\r\n" +
            "VALUES ($source, $symbol, $tf, $time, $open, $high, $low, $close, $volume);";
        command.Parameters.AddWithValue("$source", source.SourceId);
        command.Parameters.AddWithValue("$symbol", CacheSymbol(source.Symbol));
        command.Parameters.AddWithValue("$tf", page.Timeframe);
        // Typed parameters are created once and only their values change per bar, which avoids
        // rebuilding the parameter list for each row.
        foreach (var name in new[] { "$time", "$open", "$high", "$low", "$close", "$volume" })
        {
            command.Parameters.Add(new SqliteParameter(name,
                name is "$time" or "$volume" ? SqliteType.Integer : SqliteType.Real));
        }
        foreach (var bar in page.Bars)
        {
            command.Parameters["$time"].Value = bar.OpenTime;
            command.Parameters["$open"].Value = bar.Open;
            command.Parameters["$high"].Value = bar.High;
            command.Parameters["$low"].Value = bar.Low;
            command.Parameters["$close"].Value = bar.Close;
            command.Parameters["$volume"].Value = bar.TickVolume;
            command.ExecuteNonQuery();
        }
        // Single throws if the source batch lacks this timeframe or repeats it. The prune cutoff
        // comes from the newest bar in the source batch's frame, not from the page.
        Prune(connection, transaction, source.SourceId, CacheSymbol(source.Symbol), source.Timeframes.Single(f => f.Timeframe == page.Timeframe));
        transaction.Commit();
        // Evicts the memory list after commit so the next GetBars reads SQL and sees the newly
        // added older bars. The key uses the source batch's trimmed Symbol.
        _memoryBars.TryRemove((CacheSymbol(source.Symbol), page.Timeframe), out _);
    }

    /// <summary>
    /// The upsert replaces both bounds with the given values rather than merging with the stored
    /// range. It uses the same local-session guard as SaveHistoryPage.
    /// </summary>
    public void SaveHistoryCoverage(MarketBarBatchDto source, string timeframe, long from, long through)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        if (!IsCurrentLocalSession(connection, transaction, source)) { return; }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO server_market_history_coverage (SourceId, Symbol, Timeframe, FromOpenTime, ThroughOpenTime)\r\n" +
            "VALUES ($source, $symbol, $tf, $from, $through)\r\n" +
            "ON CONFLICT(SourceId, Symbol, Timeframe) DO UPDATE SET\r\n" +
            "    FromOpenTime = excluded.FromOpenTime, ThroughOpenTime = excluded.ThroughOpenTime;";
        command.Parameters.AddWithValue("$source", source.SourceId);
        command.Parameters.AddWithValue("$symbol", CacheSymbol(source.Symbol));
        command.Parameters.AddWithValue("$tf", timeframe);
        command.Parameters.AddWithValue("$from", from);
        command.Parameters.AddWithValue("$through", through);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Returns the BatchId text before its last colon, only for the "mcp-local" source. Example:
    /// "abc:def:7" gives "abc:def". No colon, a colon at index 0, or any other source gives null.
    /// </summary>
    internal static string? LocalSession(MarketBarBatchDto batch)
    {
        var separator = batch.BatchId.LastIndexOf(':');
        return batch.SourceId == "mcp-local" && separator > 0
            ? batch.BatchId[..separator] : null;
    }

    /// <summary>
    /// Non-local sources always pass. A local source fails when there is no latest row for its
    /// symbol, when the payload does not deserialize, or when the stored batch's session prefix
    /// differs.
    /// </summary>
    private static bool IsCurrentLocalSession(
        SqliteConnection connection, SqliteTransaction transaction, MarketBarBatchDto source)
    {
        var session = LocalSession(source);
        if (session is null) { return true; }
        using var readLatest = connection.CreateCommand();
        readLatest.Transaction = transaction;
        readLatest.CommandText = "SELECT PayloadJson FROM server_market_latest WHERE RequestedSymbol = $symbol COLLATE NOCASE;";
        // The batch's trimmed Symbol is used as the RequestedSymbol key here.
        readLatest.Parameters.AddWithValue("$symbol", CacheSymbol(source.Symbol));
        if (readLatest.ExecuteScalar() is string json
            && JsonSerializer.Deserialize<MarketBarBatchDto>(json, JsonOptions) is MarketBarBatchDto existing)
        {
            return LocalSession(existing) == session;
        }
        return false;
    }

    public MarketBarBatchDto? ReadBatch(string requestedSymbol) =>
        string.IsNullOrWhiteSpace(requestedSymbol) ? null : ReadBatchCore(CacheSymbol(requestedSymbol));

    /// <summary>
    /// A memory hit returns without the expected-source check. The database path filters by source
    /// in SQL for a named symbol, and after reading when no symbol is given.
    /// </summary>
    private MarketBarBatchDto? ReadBatchCore(string? requestedSymbol)
    {
        if (requestedSymbol is not null &&
            _memoryBatches.TryGetValue(requestedSymbol, out var memory))
        {
            return memory;
        }
        var expectedSource = requestedSymbol is null ? null : _expectedSourceId?.Invoke(requestedSymbol);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = requestedSymbol is null
            ? "SELECT PayloadJson FROM server_market_latest ORDER BY CapturedToUtcTicks DESC LIMIT 1;"
            : "SELECT PayloadJson FROM server_market_latest WHERE RequestedSymbol = $requested COLLATE NOCASE AND ($source IS NULL OR SourceId = $source);";
        if (requestedSymbol is not null)
        {
            command.Parameters.AddWithValue("$requested", requestedSymbol);
            command.Parameters.AddWithValue("$source", (object?)expectedSource ?? DBNull.Value);
        }
        // ExecuteScalar yields null when there is no row, which fails the string pattern and
        // returns null.
        if (command.ExecuteScalar() is not string json)
        {
            return null;
        }

        var batch = JsonSerializer.Deserialize<MarketBarBatchDto>(json, JsonOptions)
            ?? throw new InvalidDataException("Cached market-bar batch is empty.");
        // Stored payloads are checked again on read, so a corrupted row throws instead of
        // returning a bad batch.
        MarketBarBatchValidation.Validate(batch);
        if (requestedSymbol is null)
        {
            // With no requested symbol, the expected source is looked up by the batch's own
            // Symbol, because no requested key is known.
            var batchExpectedSource = _expectedSourceId?.Invoke(batch.Symbol);
            if (batchExpectedSource is not null && batch.SourceId != batchExpectedSource)
            {
                return null;
            }
        }
        return batch;
    }

    public (MarketHoursDto Hours, DateTime ReceivedAtUtc)? ReadHours() => ReadHoursCore(null);

    public (MarketHoursDto Hours, DateTime ReceivedAtUtc)? ReadHours(string requestedSymbol) =>
        string.IsNullOrWhiteSpace(requestedSymbol) ? null : ReadHoursCore(CacheSymbol(requestedSymbol));

    /// <summary>
    /// With no symbol, the hours row with the most recent ReceivedAtUtcTicks is returned, whichever
    /// symbol it belongs to.
    /// </summary>
    private (MarketHoursDto Hours, DateTime ReceivedAtUtc)? ReadHoursCore(string? requestedSymbol)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = requestedSymbol is null
            ? "SELECT PayloadJson, ReceivedAtUtcTicks FROM server_market_hours ORDER BY ReceivedAtUtcTicks DESC LIMIT 1;"
            : "SELECT PayloadJson, ReceivedAtUtcTicks FROM server_market_hours WHERE RequestedSymbol = $requested COLLATE NOCASE;";
        if (requestedSymbol is not null)
        {
            command.Parameters.AddWithValue("$requested", requestedSymbol);
        }
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var hours = JsonSerializer.Deserialize<MarketHoursDto>(reader.GetString(0), JsonOptions)
            ?? throw new InvalidDataException("Cached market-hours rules are empty.");
        MarketHours.Validate(hours);
        // The ticks were stored from a NormalizeUtc result, so tagging them as Utc restores the
        // original instant.
        return (hours, new DateTime(reader.GetInt64(1), DateTimeKind.Utc));
    }

    /// <summary>
    /// Returns up to limit bars, oldest first. Memory is used only when it holds at least limit
    /// bars. Example: 300 cached with limit 100 gives the last 100; limit 500 goes to SQL.
    /// </summary>
    public IReadOnlyList<Bar> GetBars(string symbol, string timeframe, int limit)
    {
        if (limit <= 0 || string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(timeframe))
        {
            return Array.Empty<Bar>();
        }

        if (_memoryBars.TryGetValue((CacheSymbol(symbol), timeframe), out var memory) &&
            memory.Count >= limit)
        {
            return memory.Count == limit ? memory : memory.TakeLast(limit).ToArray();
        }

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The join keeps only bars from the source and symbol of the current latest batch for this
        // requested symbol. M1 rows are returned only for the mcp-local source. DESC with LIMIT
        // selects the newest rows.
        command.CommandText =
            "SELECT b.OpenTime, b.Open, b.High, b.Low, b.Close, b.Volume\r\n" +
            "  FROM server_market_bars b\r\n" +
            "  JOIN server_market_latest l\r\n" +
            "    ON l.RequestedSymbol = $symbol COLLATE NOCASE\r\n" +
            "   AND l.SourceId = b.SourceId AND l.Symbol = b.Symbol\r\n" +
            " WHERE b.Timeframe = $timeframe COLLATE NOCASE\r\n" +
            "   AND (b.Timeframe != 'M1' OR l.SourceId = 'mcp-local')\r\n" +
            "   AND ($source IS NULL OR l.SourceId = $source)\r\n" +
            " ORDER BY b.OpenTime DESC\r\n" +
            " LIMIT $limit;";
        command.Parameters.AddWithValue("$symbol", CacheSymbol(symbol));
        var expectedSource = _expectedSourceId?.Invoke(symbol);
        // A null expected source is bound as DBNull, so the "$source IS NULL" branch accepts any
        // source.
        command.Parameters.AddWithValue("$source", (object?)expectedSource ?? DBNull.Value);
        command.Parameters.AddWithValue("$timeframe", timeframe);
        command.Parameters.AddWithValue("$limit", limit);

        using var reader = command.ExecuteReader();
        var bars = new List<Bar>();
        while (reader.Read())
        {
            bars.Add(new Bar(
                reader.GetInt64(0),
                reader.GetDouble(1),
                reader.GetDouble(2),
                reader.GetDouble(3),
                reader.GetDouble(4),
                reader.GetInt64(5)));
        }

        // Rows came back newest-first for the LIMIT, so reversing them restores ascending OpenTime
        // order.
        bars.Reverse();
        return bars;
    }

    /// <summary>
    /// Upserts one hours row per requested symbol. Each call overwrites the payload and received
    /// time.
    /// </summary>
    private void SaveHours(string requestedSymbol, MarketHoursDto hours, DateTime receivedAtUtc)
    {
        var json = JsonSerializer.Serialize(hours, JsonOptions);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "INSERT INTO server_market_hours (RequestedSymbol, PayloadJson, ReceivedAtUtcTicks)\r\n" +
            "VALUES ($requested, $json, $received)\r\n" +
            "ON CONFLICT(RequestedSymbol) DO UPDATE SET\r\n" +
            "    PayloadJson = excluded.PayloadJson,\r\n" +
            "    ReceivedAtUtcTicks = excluded.ReceivedAtUtcTicks;";
        command.Parameters.AddWithValue("$json", json);
        command.Parameters.AddWithValue("$received", receivedAtUtc.Ticks);
        command.Parameters.AddWithValue("$requested", requestedSymbol);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Opens the connection and transaction that the static overload needs. An exception or early
    /// return inside it skips Commit, so nothing is written.
    /// </summary>
    private void SaveBatch(string requestedSymbol, MarketBarBatchDto batch)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        SaveBatch(connection, transaction, requestedSymbol, batch);
        transaction.Commit();
    }

    private static void SaveBatch(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string requestedSymbol,
        MarketBarBatchDto batch)
    {
        // Trims Symbol before serializing, so the stored JSON, bar rows and latest row all use the
        // same symbol text.
        batch = batch with { Symbol = CacheSymbol(batch.Symbol) };
        var json = JsonSerializer.Serialize(batch, JsonOptions);
        Dictionary<string, Dictionary<long, MarketCandleDto>>? previousMap = null;
        // Means "rows from another local session may exist and must be deleted". It starts true
        // only for local-session batches and stays true when no latest row exists yet. Because it
        // starts false for other sources, they never trigger that delete.
        var previousKnown = LocalSession(batch) is not null;
        using (var readLatest = connection.CreateCommand())
        {
            readLatest.Transaction = transaction;
            readLatest.CommandText =
                "SELECT SourceId, Symbol, BatchId, PayloadJson, CapturedToUtcTicks\r\n" +
                "  FROM server_market_latest\r\n" +
                " WHERE RequestedSymbol = $requested COLLATE NOCASE;";
            readLatest.Parameters.AddWithValue("$requested", requestedSymbol);
            using var reader = readLatest.ExecuteReader();
            if (reader.Read())
            {
                // Same stream means an exact SourceId match and a case-insensitive Symbol match.
                var sameStream = string.Equals(reader.GetString(0), batch.SourceId, StringComparison.Ordinal)
                    && string.Equals(reader.GetString(1), batch.Symbol, StringComparison.OrdinalIgnoreCase);
                var existingBatchId = reader.GetString(2);
                var existingJson = reader.GetString(3);
                var existingCaptured = reader.GetInt64(4);
                if (previousKnown)
                {
                    // For local batches, the stream also counts as the same only when the session
                    // prefix matches. A different session leaves previousKnown true, so the old
                    // rows get deleted.
                    sameStream = sameStream
                        && JsonSerializer.Deserialize<MarketBarBatchDto>(existingJson, JsonOptions)
                            is MarketBarBatchDto existingBatch
                        && LocalSession(existingBatch) == LocalSession(batch);
                    previousKnown = !sameStream;
                }
                // A repeated batch id with identical JSON is a no-op. Different JSON throws, and
                // the uncommitted transaction rolls back.
                if (sameStream && string.Equals(existingBatchId, batch.BatchId, StringComparison.Ordinal))
                {
                    if (!string.Equals(existingJson, json, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException("A market-bar batch id cannot be reused with different data.");
                    }
                    return;
                }
                // Same-stream batches captured no later than the stored one are ignored, so late
                // deliveries cannot replace newer data.
                if (sameStream && existingCaptured >= batch.CapturedToUtc.Ticks)
                {
                    return;
                }
                // For mcp-local, the previous payload is indexed by timeframe and open time so
                // unchanged candles can skip their write below.
                if (sameStream && batch.SourceId == "mcp-local")
                {
                    previousMap = JsonSerializer.Deserialize<MarketBarBatchDto>(existingJson, JsonOptions)?
                        .Timeframes.ToDictionary(
                            frame => frame.Timeframe,
                            frame => frame.Bars.ToDictionary(bar => bar.OpenTime));
                }
            }
        }

        // A new local MT5 login/server/account can restart report time below
        // the previous cache.  The old session must not win that >=-captured
        // comparison or the charts and mapped symbol disagree.
        if (previousKnown)
        {
            // Deletes every timeframe's bars and the coverage for this source and symbol in the
            // same transaction, before the new rows are inserted.
            using var deleteStale = connection.CreateCommand();
            deleteStale.Transaction = transaction;
            deleteStale.CommandText = "DELETE FROM server_market_bars WHERE SourceId = $source AND Symbol = $symbol; DELETE FROM server_market_history_coverage WHERE SourceId = $source AND Symbol = $symbol;";
            deleteStale.Parameters.AddWithValue("$source", batch.SourceId);
            deleteStale.Parameters.AddWithValue("$symbol", batch.Symbol);
            deleteStale.ExecuteNonQuery();
        }

        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // The upsert overwrites OHLCV for an existing open time, so a reworked candle replaces
            // its earlier values.
            insert.CommandText =
                "INSERT INTO server_market_bars\r\n" +
                "    (SourceId, Symbol, Timeframe, OpenTime, Open, High, Low, Close, Volume)\r\n" +
                "VALUES ($source, $symbol, $timeframe, $time, $open, $high, $low, $close, $volume)\r\n" +
                "ON CONFLICT(SourceId, Symbol, Timeframe, OpenTime) DO UPDATE SET\r\n" +
                "    Open = excluded.Open,\r\n" +
                "    High = excluded.High,\r\n" +
                "    Low = excluded.Low,\r\n" +
                "    Close = excluded.Close,\r\n" +
                "    Volume = excluded.Volume;";
            var sourceParameter = insert.Parameters.Add("$source", SqliteType.Text);
            var symbolParameter = insert.Parameters.Add("$symbol", SqliteType.Text);
            var timeframeParameter = insert.Parameters.Add("$timeframe", SqliteType.Text);
            var timeParameter = insert.Parameters.Add("$time", SqliteType.Integer);
            var openParameter = insert.Parameters.Add("$open", SqliteType.Real);
            var highParameter = insert.Parameters.Add("$high", SqliteType.Real);
            var lowParameter = insert.Parameters.Add("$low", SqliteType.Real);
            var closeParameter = insert.Parameters.Add("$close", SqliteType.Real);
            var volumeParameter = insert.Parameters.Add("$volume", SqliteType.Integer);
            sourceParameter.Value = batch.SourceId;
            symbolParameter.Value = batch.Symbol;
            foreach (var frame in batch.Timeframes)
            {
                timeframeParameter.Value = frame.Timeframe;
                foreach (var bar in frame.Bars)
                {
                    // Skips a candle only when the previous payload had one at the same open time
                    // and == reports the two equal. Without a previousMap, every candle is
                    // written.
                    if (previousMap is not null
                        && previousMap.TryGetValue(frame.Timeframe, out var previousFrame)
                        && previousFrame.TryGetValue(bar.OpenTime, out var old)
                        && old == bar)
                    {
                        continue;
                    }
                    timeParameter.Value = bar.OpenTime;
                    openParameter.Value = bar.Open;
                    highParameter.Value = bar.High;
                    lowParameter.Value = bar.Low;
                    closeParameter.Value = bar.Close;
                    volumeParameter.Value = bar.TickVolume;
                    insert.ExecuteNonQuery();
                }
            }
        }

        using (var latest = connection.CreateCommand())
        {
            latest.Transaction = transaction;
            // One latest row per requested symbol is replaced in full. Save's later check reads
            // back its SourceId and BatchId.
            latest.CommandText =
                "INSERT INTO server_market_latest\r\n" +
                "    (RequestedSymbol, Version, SourceId, BatchId, Symbol, Digits, TimeBasis,\r\n" +
                "     CapturedFromUtcTicks, CapturedToUtcTicks, PayloadJson)\r\n" +
                "VALUES\r\n" +
                "    ($requested, $version, $source, $batch, $symbol, $digits, $basis,\r\n" +
                "     $capturedFrom, $capturedTo, $json)\r\n" +
                "ON CONFLICT(RequestedSymbol) DO UPDATE SET\r\n" +
                "    Version = excluded.Version,\r\n" +
                "    SourceId = excluded.SourceId,\r\n" +
                "    BatchId = excluded.BatchId,\r\n" +
                "    Symbol = excluded.Symbol,\r\n" +
                "    Digits = excluded.Digits,\r\n" +
                "    TimeBasis = excluded.TimeBasis,\r\n" +
                "    CapturedFromUtcTicks = excluded.CapturedFromUtcTicks,\r\n" +
                "    CapturedToUtcTicks = excluded.CapturedToUtcTicks,\r\n" +
                "    PayloadJson = excluded.PayloadJson;";
            latest.Parameters.AddWithValue("$version", batch.Version);
            latest.Parameters.AddWithValue("$requested", requestedSymbol);
            latest.Parameters.AddWithValue("$source", batch.SourceId);
            latest.Parameters.AddWithValue("$batch", batch.BatchId);
            latest.Parameters.AddWithValue("$symbol", batch.Symbol);
            latest.Parameters.AddWithValue("$digits", batch.Digits);
            latest.Parameters.AddWithValue("$basis", batch.TimeBasis);
            latest.Parameters.AddWithValue("$capturedFrom", batch.CapturedFromUtc.Ticks);
            latest.Parameters.AddWithValue("$capturedTo", batch.CapturedToUtc.Ticks);
            latest.Parameters.AddWithValue("$json", json);
            latest.ExecuteNonQuery();
        }

        // Pruning runs after the inserts, so each frame's newest bar sets the cutoff and the new
        // rows count toward the 5000-row floor.
        foreach (var frame in batch.Timeframes)
        {
            Prune(connection, transaction, batch.SourceId, batch.Symbol, frame);
        }
    }

    /// <summary>
    /// Example: newest 1,700,000,000 gives cutoff 1,684,448,000. A row is deleted only if it is
    /// older than the cutoff and also older than the 5000th-newest row. With fewer than 5000 rows
    /// the subquery is NULL and nothing is deleted. An empty frame makes Max throw.
    /// </summary>
    private static void Prune(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sourceId,
        string symbol,
        MarketBarFrameDto frame)
    {
        var newest = frame.Bars.Max(bar => bar.OpenTime);
        var cutoff = newest - (long)TimeSpan.FromDays(RetentionDays).TotalSeconds;
        using var prune = connection.CreateCommand();
        prune.Transaction = transaction;
        prune.CommandText =
            "DELETE FROM server_market_bars\r\n" +
            " WHERE SourceId = $source AND Symbol = $symbol AND Timeframe = $timeframe\r\n" +
            "   AND OpenTime < $cutoff\r\n" +
            "   AND OpenTime < (\r\n" +
            "        SELECT OpenTime FROM server_market_bars\r\n" +
            "         WHERE SourceId = $source AND Symbol = $symbol AND Timeframe = $timeframe\r\n" +
            "         ORDER BY OpenTime DESC\r\n" +
            "         LIMIT 1 OFFSET $floor);";
        prune.Parameters.AddWithValue("$source", sourceId);
        prune.Parameters.AddWithValue("$symbol", symbol);
        prune.Parameters.AddWithValue("$timeframe", frame.Timeframe);
        prune.Parameters.AddWithValue("$cutoff", cutoff);
        prune.Parameters.AddWithValue("$floor", RetentionRowFloor - 1);
        prune.ExecuteNonQuery();
    }

    private void EnsureCreated()
    {
        using var connection = OpenConnection();
        // Migration runs first. Otherwise CREATE TABLE IF NOT EXISTS would find the old
        // single-symbol tables and leave their layout in place.
        MigrateSingleSymbolTables(connection);
        using var command = connection.CreateCommand();
        command.CommandText =
            "CREATE TABLE IF NOT EXISTS server_market_latest (\r\n" +
            "    RequestedSymbol TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,\r\n" +
            "    Version INTEGER NOT NULL,\r\n" +
            "    SourceId TEXT NOT NULL,\r\n" +
            "    BatchId TEXT NOT NULL,\r\n" +
            "    Symbol TEXT NOT NULL,\r\n" +
            "    Digits INTEGER NOT NULL,\r\n" +
            "    TimeBasis TEXT NOT NULL,\r\n" +
            "    CapturedFromUtcTicks INTEGER NOT NULL,\r\n" +
            "    CapturedToUtcTicks INTEGER NOT NULL,\r\n" +
            "    PayloadJson TEXT NOT NULL);\r\n\r\n" +
            "CREATE TABLE IF NOT EXISTS server_market_hours (\r\n" +
            "    RequestedSymbol TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,\r\n" +
            "    PayloadJson TEXT NOT NULL,\r\n" +
            "    ReceivedAtUtcTicks INTEGER NOT NULL);\r\n\r\n" +
            "CREATE TABLE IF NOT EXISTS server_market_bars (\r\n" +
            "    SourceId TEXT NOT NULL,\r\n" +
            "    Symbol TEXT NOT NULL,\r\n" +
            "    Timeframe TEXT NOT NULL,\r\n" +
            "    OpenTime INTEGER NOT NULL,\r\n" +
            "    Open REAL NOT NULL,\r\n" +
            "    High REAL NOT NULL,\r\n" +
            "    Low REAL NOT NULL,\r\n" +
            "    Close REAL NOT NULL,\r\n" +
            "    Volume INTEGER NOT NULL,\r\n" +
            "    PRIMARY KEY (SourceId, Symbol, Timeframe, OpenTime));\r\n\r\n" +
            "CREATE TABLE IF NOT EXISTS server_market_history_coverage (\r\n" +
            "    SourceId TEXT NOT NULL, Symbol TEXT NOT NULL, Timeframe TEXT NOT NULL,\r\n" +
            "    FromOpenTime INTEGER NOT NULL, ThroughOpenTime INTEGER NOT NULL,\r\n" +
            "    PRIMARY KEY (SourceId, Symbol, Timeframe));";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs only when server_market_latest exists without a RequestedSymbol column. Each old row's
    /// Symbol becomes its RequestedSymbol. The old hours rows take the first old latest row's
    /// Symbol, or an empty string, as their key. The renames, copies and drops commit together or
    /// not at all.
    /// </summary>
    private static void MigrateSingleSymbolTables(SqliteConnection connection)
    {
        if (!TableExists(connection, "server_market_latest") ||
            ColumnExists(connection, "server_market_latest", "RequestedSymbol"))
        {
            return;
        }
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "ALTER TABLE server_market_latest RENAME TO server_market_latest_legacy;\r\n" +
            "ALTER TABLE server_market_hours RENAME TO server_market_hours_legacy;\r\n\r\n" +
            "CREATE TABLE server_market_latest (\r\n" +
            "    RequestedSymbol TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,\r\n" +
            "    Version INTEGER NOT NULL, SourceId TEXT NOT NULL, BatchId TEXT NOT NULL,\r\n" +
            "    Symbol TEXT NOT NULL, Digits INTEGER NOT NULL, TimeBasis TEXT NOT NULL,\r\n" +
            "    CapturedFromUtcTicks INTEGER NOT NULL, CapturedToUtcTicks INTEGER NOT NULL,\r\n" +
            "    PayloadJson TEXT NOT NULL);\r\n" +
            "CREATE TABLE server_market_hours (\r\n" +
            "    RequestedSymbol TEXT NOT NULL PRIMARY KEY COLLATE NOCASE,\r\n" +
            "    PayloadJson TEXT NOT NULL, ReceivedAtUtcTicks INTEGER NOT NULL);\r\n\r\n" +
            "INSERT INTO server_market_latest\r\n" +
            "    (RequestedSymbol, Version, SourceId, BatchId, Symbol, Digits, TimeBasis,\r\n" +
            "     CapturedFromUtcTicks, CapturedToUtcTicks, PayloadJson)\r\n" +
            "SELECT Symbol, Version, SourceId, BatchId, Symbol, Digits, TimeBasis,\r\n" +
            "       CapturedFromUtcTicks, CapturedToUtcTicks, PayloadJson\r\n" +
            "  FROM server_market_latest_legacy;\r\n" +
            "INSERT INTO server_market_hours (RequestedSymbol, PayloadJson, ReceivedAtUtcTicks)\r\n" +
            "SELECT COALESCE((SELECT Symbol FROM server_market_latest_legacy LIMIT 1), ''),\r\n" +
            "       PayloadJson, ReceivedAtUtcTicks\r\n" +
            "  FROM server_market_hours_legacy;\r\n\r\n" +
            "DROP TABLE server_market_latest_legacy;\r\n" +
            "DROP TABLE server_market_hours_legacy;";
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    private static bool TableExists(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        // ExecuteScalar returns null when no sqlite_master row matches, which maps to false.
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name;";
        command.Parameters.AddWithValue("$name", table);
        return command.ExecuteScalar() is not null;
    }

    private static bool ColumnExists(SqliteConnection connection, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(" + table + ");";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase)) { return true; }
        }
        return false;
    }

    private static string ResolveRequestedSymbol(MarketDataSnapshotDto snapshot, string? requestedSymbol)
    {
        var value = string.IsNullOrWhiteSpace(requestedSymbol)
            ? string.IsNullOrWhiteSpace(snapshot.RequestedSymbol)
                ? snapshot.Batch?.Symbol
                : snapshot.RequestedSymbol
            : requestedSymbol;
        return CacheSymbol(value ?? string.Empty);
    }

    /// <summary>
    /// Only trims; case is kept, and the case-insensitive matching is done by NOCASE in SQL or by
    /// the dictionary comparers.
    /// </summary>
    private static string CacheSymbol(string symbol) => symbol.Trim();

    private SqliteConnection OpenConnection()
    {
        // Each call opens a new connection, which callers dispose. The shared cache mode lets
        // these connections share one cache, and DefaultTimeout sets a 5-second default command
        // timeout.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            DefaultTimeout = 5
        };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
