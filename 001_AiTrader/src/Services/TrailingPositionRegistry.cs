/*
 * Keeps an in-memory set of positions per trading account that are enabled for trailing stops,
 * backed by a SQLite table. LoadAsync reads one account's rows into the set once, EnableAsync
 * inserts a row, and MarkPartialClosedAsync sets the row's flag and swaps the in-memory key. Loads
 * and writes run under a single-slot semaphore, and each opens a new connection through OpenAsync.
 * The flag is part of each key, so lookups check both forms.
 */
using AiTrader.Models;
using Microsoft.Data.Sqlite;

namespace AiTrader.Services;

public sealed class TrailingPositionRegistry
{
    private readonly string _databasePath;
    private readonly HashSet<PositionKey> _positions = [];
    /// <summary>
    /// Lists accounts already read from the database. LoadAsync skips these, so each account's rows
    /// are read at most once per instance.
    /// </summary>
    private readonly HashSet<long> _loadedAccounts = [];
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TrailingPositionRegistry(string? databasePath = null)
        => _databasePath = databasePath ?? AppPaths.AiLogsDbPath;

    /// <summary>
    /// Checks the unflagged key first and then the flagged one, so a position counts as tracked
    /// whether or not it has been partially closed.
    /// </summary>
    public bool Contains(long account, PositionInfo position)
        => _positions.Contains(Key(account, position)) || IsPartialClosed(account, position);

    /// <summary>
    /// This match is looser than Contains. It ignores OpenTime, PriceOpen and the flag, and
    /// compares Symbol without regard to case.
    /// </summary>
    public bool IsKnown(long account, PositionInfo position)
        => _positions.Any(x => x.Account == account && x.Ticket == position.Ticket && x.Symbol.Equals(position.Symbol, StringComparison.OrdinalIgnoreCase));

    public async Task LoadAsync(long account)
    {
        if (account <= 0) return;
        await _gate.WaitAsync();
        try
        {
            // The check sits inside the gate, so two concurrent first calls for one account read
            // the table only once.
            if (_loadedAccounts.Contains(account)) return;
            await using var connection = await OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT Ticket, Symbol, OpenTime, PriceOpen, PartialClosed FROM trailing_positions WHERE Account = $account";
            command.Parameters.AddWithValue("$account", account);
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                _positions.Add(new PositionKey(account, reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2), reader.GetDouble(3), reader.GetInt64(4) != 0));
            _loadedAccounts.Add(account);
        }
        finally { _gate.Release(); }
    }

    public async Task EnableAsync(long account, PositionInfo position)
    {
        // Rejects a non-positive account or ticket, and an open price that is non-positive, NaN or
        // infinite, before the database is touched.
        if (account <= 0 || position.Ticket <= 0 || position.PriceOpen <= 0 || !double.IsFinite(position.PriceOpen)) throw new ArgumentException("无法识别当前 MT5 账号或持仓");
        if (CopyMagic.IsMirrored(position.Magic) || CopyOrderIdentity.IsCopyComment(position.Comment))
            throw new InvalidOperationException("跟单仓位不允许加入追踪止损止盈");
        var key = Key(account, position);
        await _gate.WaitAsync();
        try
        {
            await using var connection = await OpenAsync();
            await using var command = connection.CreateCommand();
            // When a row with the same five-column key already exists, OR IGNORE leaves it
            // unchanged, including its stored flag.
            command.CommandText = "INSERT OR IGNORE INTO trailing_positions (Account, Ticket, Symbol, OpenTime, PriceOpen, PartialClosed) VALUES ($account, $ticket, $symbol, $time, $price, 0)";
            command.Parameters.AddWithValue("$account", account); command.Parameters.AddWithValue("$ticket", key.Ticket);
            command.Parameters.AddWithValue("$symbol", key.Symbol); command.Parameters.AddWithValue("$time", key.OpenTime); command.Parameters.AddWithValue("$price", key.PriceOpen);
            await command.ExecuteNonQueryAsync();
            // The in-memory entry is always the unflagged form, whatever flag the stored row
            // holds.
            _positions.Add(key with { PartialClosed = false });
        }
        finally { _gate.Release(); }
    }

    public bool IsPartialClosed(long account, PositionInfo position) => _positions.Contains(Key(account, position) with { PartialClosed = true });

    public async Task MarkPartialClosedAsync(long account, PositionInfo position)
    {
        var key = Key(account, position);
        await _gate.WaitAsync();
        try
        {
            await using var connection = await OpenAsync();
            await using var command = connection.CreateCommand();
            // The row is matched on all five key columns, including an exact comparison of the
            // REAL open price. The position must carry the same values it was enabled with.
            command.CommandText = "UPDATE trailing_positions SET PartialClosed = 1 WHERE Account = $account AND Ticket = $ticket AND Symbol = $symbol AND OpenTime = $time AND PriceOpen = $price";
            command.Parameters.AddWithValue("$account", account); command.Parameters.AddWithValue("$ticket", key.Ticket); command.Parameters.AddWithValue("$symbol", key.Symbol);
            command.Parameters.AddWithValue("$time", key.OpenTime); command.Parameters.AddWithValue("$price", key.PriceOpen);
            await command.ExecuteNonQueryAsync();
            // Swapping the unflagged key for the flagged one makes IsPartialClosed return true,
            // while Contains stays true.
            _positions.Remove(key);
            _positions.Add(key with { PartialClosed = true });
        }
        finally { _gate.Release(); }
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString());
        try
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            // The primary key spans five columns, so a reused ticket with a different open time or
            // price gets its own row.
            command.CommandText = """
CREATE TABLE IF NOT EXISTS trailing_positions (
    Account INTEGER NOT NULL, Ticket INTEGER NOT NULL, Symbol TEXT NOT NULL,
    OpenTime INTEGER NOT NULL, PriceOpen REAL NOT NULL, PartialClosed INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (Account, Ticket, Symbol, OpenTime, PriceOpen))
""";
            await command.ExecuteNonQueryAsync();
            await using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE trailing_positions ADD COLUMN PartialClosed INTEGER NOT NULL DEFAULT 0";
            // This adds the column to tables created without it. When the column already exists,
            // SQLite raises an error, which is swallowed here.
            try { await alter.ExecuteNonQueryAsync(); } catch (SqliteException) { }
            return connection;
        }
        catch
        {
            // The caller receives the connection only after setup succeeds. On any failure it is
            // disposed here and the exception is rethrown.
            connection.Dispose();
            throw;
        }
    }

    private static PositionKey Key(long account, PositionInfo p) => new(account, p.Ticket, p.Symbol, p.OpenTime, p.PriceOpen, false);

    /// <summary>
    /// Record equality compares every field, PartialClosed included, so the flagged and unflagged
    /// forms are separate set entries.
    /// </summary>
    private readonly record struct PositionKey(long Account, long Ticket, string Symbol, long OpenTime, double PriceOpen, bool PartialClosed);
}

public readonly record struct TrailingSymbolInfo(double Point, int Digits, int StopsLevel);
public readonly record struct TrailingCandidate(long Ticket, double Sl, double Tp);
