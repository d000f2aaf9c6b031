/*
 * Stores each destination account's follow settings and its paper and live run snapshots in a
 * SQLite file. Every public method does its work on the thread pool through Task.Run and opens its
 * own connection through Open. Open creates any missing tables and adds any missing settings
 * columns before returning, so no separate setup call is needed. Rows are keyed by web server,
 * customer id, MT5 server, MT5 login and published symbol, and BindAccount and BindKey supply
 * these parameters. Settings are kept as typed columns, while runs are kept as JSON snapshots of
 * CalendarFollowPaperRun in two tables of the same shape.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AiTrader.Services.Data;

/// <summary>One destination account's persisted configuration for one Web symbol.</summary>
internal sealed record CalendarFollowSavedSettings(
    string Symbol,
    string Mt5Symbol,
    long StrategyId,
    decimal Volume,
    int? SingleLossPoints,
    int? TotalLossPoints,
    int MaxPositions,
    int TakeProfitPoints = 0,
    bool TrailingEnabled = false,
    int TrailingTriggerPoints = 300,
    bool TrailingPartialCloseEnabled = false);

/// <summary>
/// The path is used as the SQLite data source, and each operation opens and disposes a fresh
/// connection to it.
/// </summary>
internal sealed class CalendarFollowSettingsStore(string path)
{
    internal Task<CalendarFollowSavedSettings?> LoadAsync(CalendarFollowAccountKey account, string symbol)
    {
        return Task.Run(() =>
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // The reader indices below follow this SELECT column order, so changing the column
            // list means changing the indices too.
            command.CommandText = """
SELECT Mt5Symbol, StrategyId, Volume, PositionLossPoints, RunLossPoints, MaxOpenPositions,
    TakeProfitPoints, TrailingEnabled, TrailingTriggerPoints, TrailingPartialCloseEnabled
FROM calendar_follow_settings
WHERE WebServer = $web AND CustomerId = $customer AND Mt5Server = $server AND Mt5Login = $login
    AND PublishedSymbol = $symbol
""";
            BindKey(command, account, symbol);
            using var reader = command.ExecuteReader();
            // With no matching row, Read returns false and the result is null. Volume is stored as
            // invariant-culture text and parsed back the same way, so a value such as 0.10 keeps
            // its decimal point and digits whatever the machine culture is.
            return reader.Read()
                ? new CalendarFollowSavedSettings(
                    symbol, reader.GetString(0), reader.GetInt64(1),
                    decimal.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                    Nullable(3), Nullable(4), reader.GetInt32(5), reader.GetInt32(6),
                    reader.GetBoolean(7), reader.GetInt32(8), reader.GetBoolean(9))
                : null;

            // A SQL NULL becomes a null int, mirroring how SaveAsync writes null loss points as
            // DBNull.
            int? Nullable(int index) => reader.IsDBNull(index) ? null : reader.GetInt32(index);
        });
    }

    /// <summary>Saves only when the destination MT5 symbol is not already used by another row.</summary>
    internal Task<bool> SaveAsync(CalendarFollowAccountKey account, CalendarFollowSavedSettings settings)
    {
        return Task.Run(() =>
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // PositionLossLimit and RunLossLimit are NOT NULL but nothing here reads them, so they
            // are filled with '0'. On a key conflict only the listed columns are overwritten,
            // which leaves the row's Id and key columns untouched.
            command.CommandText = """
INSERT INTO calendar_follow_settings
    (WebServer, CustomerId, Mt5Server, Mt5Login, PublishedSymbol, Mt5Symbol, StrategyId,
     Volume, PositionLossLimit, RunLossLimit, MaxOpenPositions, UpdatedAtUtc, PositionLossPoints, RunLossPoints,
     TakeProfitPoints, TrailingEnabled, TrailingTriggerPoints, TrailingPartialCloseEnabled)
VALUES ($web, $customer, $server, $login, $symbol, $mt5, $strategy,
        $volume, '0', '0', $max, $updated, $single, $total, $takeProfit, $trailing, $trigger, $partialClose)
ON CONFLICT (WebServer, CustomerId, Mt5Server, Mt5Login, PublishedSymbol) DO UPDATE SET
    Mt5Symbol = excluded.Mt5Symbol, StrategyId = excluded.StrategyId,
    Volume = excluded.Volume, PositionLossPoints = excluded.PositionLossPoints,
    RunLossPoints = excluded.RunLossPoints, MaxOpenPositions = excluded.MaxOpenPositions,
    TakeProfitPoints = excluded.TakeProfitPoints, TrailingEnabled = excluded.TrailingEnabled,
    TrailingTriggerPoints = excluded.TrailingTriggerPoints,
    TrailingPartialCloseEnabled = excluded.TrailingPartialCloseEnabled, UpdatedAtUtc = excluded.UpdatedAtUtc
""";
            BindKey(command, account, settings.Symbol);
            command.Parameters.AddWithValue("$mt5", settings.Mt5Symbol);
            command.Parameters.AddWithValue("$strategy", settings.StrategyId);
            command.Parameters.AddWithValue(
                "$volume", settings.Volume.ToString(CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$single", settings.SingleLossPoints ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$total", settings.TotalLossPoints ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$max", settings.MaxPositions);
            command.Parameters.AddWithValue("$takeProfit", settings.TakeProfitPoints);
            command.Parameters.AddWithValue("$trailing", settings.TrailingEnabled);
            command.Parameters.AddWithValue("$trigger", settings.TrailingTriggerPoints);
            command.Parameters.AddWithValue("$partialClose", settings.TrailingPartialCloseEnabled);
            command.Parameters.AddWithValue(
                "$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            // The upsert handles only the published-symbol unique key. The second unique key, on
            // Mt5Symbol, is compared without case and still raises SQLite's unique-constraint code
            // 2067. For example, if symbol A already maps to EURUSD, saving symbol B with eurusd
            // returns false and changes nothing. Any other SqliteException propagates to the
            // caller.
            try { return command.ExecuteNonQuery() == 1; }
            catch (SqliteException exception) when (exception.SqliteExtendedErrorCode == 2067)
            {
                // Another row already owns this MT5 symbol on the destination account.
                return false;
            }
        });
    }

    internal Task<CalendarFollowPaperRun[]> LoadPaperRunsAsync(CalendarFollowAccountKey account) =>
        LoadRunsAsync(account, false);

    internal Task<CalendarFollowPaperRun[]> LoadLiveRunsAsync(CalendarFollowAccountKey account) =>
        LoadRunsAsync(account, true);

    private Task<CalendarFollowPaperRun[]> LoadRunsAsync(
        CalendarFollowAccountKey account, bool live) =>
        Task.Run(() =>
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            // The table name comes from one of two fixed literals chosen by the flag, which is why
            // it can be interpolated into the SQL.
            var table = live ? "calendar_follow_live_runs" : "calendar_follow_paper_runs";
            command.CommandText = $"""
SELECT Snapshot FROM {table}
WHERE WebServer = $web AND CustomerId = $customer AND Mt5Server = $server AND Mt5Login = $login
""";
            BindAccount(command, account);
            using var reader = command.ExecuteReader();
            var runs = new List<CalendarFollowPaperRun>();
            while (reader.Read())
            {
                // A snapshot that deserializes to null, such as the JSON text null, stops the
                // whole load with an exception rather than being skipped.
                var loaded = JsonSerializer.Deserialize<CalendarFollowPaperRun>(reader.GetString(0))
                    ?? throw new InvalidOperationException("无法读取跟单快照。");
                // Paper runs are always returned with Running set to false, while live runs keep
                // the flag exactly as stored.
                runs.Add(live ? loaded : loaded with { Running = false });
            }
            return runs.ToArray();
        });

    internal Task SavePaperRunAsync(
        CalendarFollowAccountKey account, CalendarFollowPaperRun run) =>
        SaveRunAsync(account, run, false);

    internal Task SaveLiveRunAsync(
        CalendarFollowAccountKey account, CalendarFollowPaperRun run) =>
        SaveRunAsync(account, run, true);

    private Task SaveRunAsync(
        CalendarFollowAccountKey account, CalendarFollowPaperRun run, bool live) =>
        Task.Run(() =>
        {
            using var connection = Open();
            using var command = connection.CreateCommand();
            var table = live ? "calendar_follow_live_runs" : "calendar_follow_paper_runs";
            command.CommandText = $"""
INSERT INTO {table} (WebServer, CustomerId, Mt5Server, Mt5Login, PublishedSymbol, Snapshot)
VALUES ($web, $customer, $server, $login, $symbol, $snapshot)
ON CONFLICT (WebServer, CustomerId, Mt5Server, Mt5Login, PublishedSymbol) DO UPDATE SET
    Snapshot = excluded.Snapshot
""";
            // run.Symbol supplies the key, so saving the same symbol again replaces the stored
            // snapshot as a whole.
            BindKey(command, account, run.Symbol);
            command.Parameters.AddWithValue("$snapshot", JsonSerializer.Serialize(run));
            command.ExecuteNonQuery();
        });

    /// <summary>
    /// The caller owns and must dispose the returned connection. If any step fails, the connection
    /// is disposed here and the exception is rethrown.
    /// </summary>
    private SqliteConnection Open()
    {
        // DefaultTimeout is in seconds and applies to commands run on this connection.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            DefaultTimeout = 5,
            Pooling = false
        }.ToString());
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The settings table is created with only its base columns. The loop below adds the
            // remaining columns, so a file whose table was created without them gains them on
            // open.
            command.CommandText = """
CREATE TABLE IF NOT EXISTS calendar_follow_settings (
    Id INTEGER PRIMARY KEY,
    WebServer TEXT NOT NULL,
    CustomerId INTEGER NOT NULL,
    Mt5Server TEXT NOT NULL,
    Mt5Login INTEGER NOT NULL,
    PublishedSymbol TEXT COLLATE NOCASE NOT NULL,
    Mt5Symbol TEXT COLLATE NOCASE NOT NULL,
    StrategyId INTEGER NOT NULL,
    Volume TEXT NOT NULL,
    PositionLossLimit TEXT NOT NULL,
    RunLossLimit TEXT NOT NULL,
    MaxOpenPositions INTEGER NOT NULL,
    UpdatedAtUtc TEXT NOT NULL,
    UNIQUE (WebServer, CustomerId, Mt5Server, Mt5Login, PublishedSymbol),
    UNIQUE (WebServer, CustomerId, Mt5Server, Mt5Login, Mt5Symbol)
);
CREATE TABLE IF NOT EXISTS calendar_follow_live_runs (
    WebServer TEXT NOT NULL,
    CustomerId INTEGER NOT NULL,
    Mt5Server TEXT NOT NULL,
    Mt5Login INTEGER NOT NULL,
    PublishedSymbol TEXT COLLATE NOCASE NOT NULL,
    Snapshot TEXT NOT NULL,
    PRIMARY KEY (WebServer, CustomerId, Mt5Server, Mt5Login, PublishedSymbol)
);
CREATE TABLE IF NOT EXISTS calendar_follow_paper_runs (
    WebServer TEXT NOT NULL,
    CustomerId INTEGER NOT NULL,
    Mt5Server TEXT NOT NULL,
    Mt5Login INTEGER NOT NULL,
    PublishedSymbol TEXT COLLATE NOCASE NOT NULL,
    Snapshot TEXT NOT NULL,
    PRIMARY KEY (WebServer, CustomerId, Mt5Server, Mt5Login, PublishedSymbol)
);
""";
            command.ExecuteNonQuery();
            // The column check and any ALTER statements run in one transaction and are committed
            // together.
            using var transaction = connection.BeginTransaction();
            command.Transaction = transaction;
            command.CommandText = "PRAGMA table_info(calendar_follow_settings)";
            // Column names are compared without case, so an existing column that differs only in
            // case is not added a second time.
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = command.ExecuteReader())
                while (reader.Read()) columns.Add(reader.GetString(1));
            foreach (var (name, type) in new[]
            {
                ("PositionLossPoints", "INTEGER"),
                ("RunLossPoints", "INTEGER"),
                ("TakeProfitPoints", "INTEGER NOT NULL DEFAULT 0"),
                ("TrailingEnabled", "INTEGER NOT NULL DEFAULT 0"),
                ("TrailingTriggerPoints", "INTEGER NOT NULL DEFAULT 300"),
                ("TrailingPartialCloseEnabled", "INTEGER NOT NULL DEFAULT 0")
            })
            {
                // Columns that already exist are skipped, so every open after the first performs
                // no ALTER at all.
                if (columns.Contains(name)) continue;
                // NOT NULL columns carry a DEFAULT, which lets SQLite add them to a table that
                // already has rows. For example, existing rows get 300 for TrailingTriggerPoints.
                command.CommandText =
                    $"ALTER TABLE calendar_follow_settings ADD COLUMN {name} {type}";
                command.ExecuteNonQuery();
            }
            transaction.Commit();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Adds $symbol on top of the account parameters to form the full five-part row key.
    /// </summary>
    private static void BindKey(
        SqliteCommand command, CalendarFollowAccountKey account, string symbol)
    {
        BindAccount(command, account);
        command.Parameters.AddWithValue("$symbol", symbol);
    }

    /// <summary>
    /// Binds the four account parameters that every statement in this class filters or inserts by.
    /// </summary>
    private static void BindAccount(
        SqliteCommand command, CalendarFollowAccountKey account)
    {
        command.Parameters.AddWithValue("$web", account.WebServer);
        command.Parameters.AddWithValue("$customer", account.CustomerId);
        command.Parameters.AddWithValue("$server", account.Mt5Server);
        command.Parameters.AddWithValue("$login", account.Mt5Login);
    }
}
