/*
 * Looks up or derives a positive, finite opening offset for each open position of an account and
 * returns them keyed by ticket. Values are kept in a SQLite table keyed by account, ticket,
 * symbol, open time and open price, so the same position reuses its first stored value. When no
 * value is stored, the offset is derived from the latest matching trade_records row's Sl/Tp, if
 * that table exists, and otherwise from the position's current Sl/Tp. The table is created on
 * demand, and all lookups and inserts for one call share one transaction.
 */
using AiTrader.Models;
using Microsoft.Data.Sqlite;

namespace AiTrader.Services;

/// <summary>Persists EA OpeningOffset values between EA restarts.</summary>
public sealed class TrailingOpeningOffsetStore
{
    /// <summary>
    /// Defaults to AppPaths.AiLogsDbPath when the constructor gets null.
    /// </summary>
    private readonly string _databasePath;

    public TrailingOpeningOffsetStore(string? databasePath = null)
    {
        _databasePath = databasePath ?? AppPaths.AiLogsDbPath;
    }

    public async Task<IReadOnlyDictionary<long, double>> CaptureAsync(
        long account,
        IEnumerable<PositionInfo> positions)
    {
        var offsets = new Dictionary<long, double>();
        // A non-positive account returns an empty map without opening the database.
        if (account <= 0)
        {
            return offsets;
        }

        var csb = new SqliteConnectionStringBuilder { DataSource = _databasePath };
        await using var connection = new SqliteConnection(csb.ToString());
        await connection.OpenAsync();

        await using (var schema = connection.CreateCommand())
        {
            schema.CommandText = """
CREATE TABLE IF NOT EXISTS trailing_opening_offsets (
    Account INTEGER NOT NULL, Ticket INTEGER NOT NULL, Symbol TEXT NOT NULL,
    OpenTime INTEGER NOT NULL, PriceOpen REAL NOT NULL, OpeningOffset REAL NOT NULL,
    PRIMARY KEY (Account, Ticket, Symbol, OpenTime, PriceOpen))
""";
            await schema.ExecuteNonQueryAsync();
        }

        bool hasTradeRecords;
        await using (var table = connection.CreateCommand())
        {
            // trade_records may be absent from this database, so it is only queried when
            // sqlite_master lists it.
            table.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'trade_records'";
            hasTradeRecords = (long)(await table.ExecuteScalarAsync())! > 0;
        }

        // All inserts for this call commit together at the end.
        await using var transaction = connection.BeginTransaction();
        foreach (var position in positions)
        {
            // One command serves the select, trade-record and insert queries, so the bound
            // parameters carry over; $offset is added only before the insert.
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.Parameters.AddWithValue("$account", account);
            command.Parameters.AddWithValue("$ticket", position.Ticket);
            command.Parameters.AddWithValue("$symbol", position.Symbol);
            command.Parameters.AddWithValue("$time", position.OpenTime);
            command.Parameters.AddWithValue("$price", position.PriceOpen);
            command.CommandText = """
SELECT OpeningOffset FROM trailing_opening_offsets
WHERE Account = $account AND Ticket = $ticket AND Symbol = $symbol
    AND OpenTime = $time AND PriceOpen = $price
""";
            var existing = await command.ExecuteScalarAsync();
            // Only a positive, finite stored value is reused; anything else falls through to a
            // fresh derivation.
            if (existing is double existingOffset && double.IsFinite(existingOffset) && existingOffset > 0)
            {
                offsets[position.Ticket] = existingOffset;
                continue;
            }

            double? offset = null;
            if (hasTradeRecords)
            {
                // Matches on open price rather than open time, and takes the newest row by Id.
                command.CommandText = """
SELECT Sl, Tp FROM trade_records
WHERE Mt5Account = $account AND Ticket = $ticket AND Symbol = $symbol AND OpenPrice = $price
ORDER BY Id DESC LIMIT 1
""";
                await using var reader = await command.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // The temporary position carries only Type, PriceOpen and the recorded Sl/Tp.
                    offset = TrailingStopTakeProfitTracker.GetOpeningOffset(new PositionInfo
                    {
                        Type = position.Type,
                        PriceOpen = position.PriceOpen,
                        Sl = reader.GetDouble(0),
                        Tp = reader.GetDouble(1)
                    });
                }
            }

            // Uses the live position's Sl/Tp when no record matched or the record gave no offset.
            offset ??= TrailingStopTakeProfitTracker.GetOpeningOffset(position);
            // Positions without a usable offset are left out of both the table and the result.
            if (!offset.HasValue || offset.Value <= 0 || !double.IsFinite(offset.Value))
            {
                continue;
            }

            command.CommandText = """
INSERT INTO trailing_opening_offsets (Account, Ticket, Symbol, OpenTime, PriceOpen, OpeningOffset)
VALUES ($account, $ticket, $symbol, $time, $price, $offset)
""";
            command.Parameters.AddWithValue("$offset", offset.Value);
            await command.ExecuteNonQueryAsync();
            // If two positions share a ticket, the later one overwrites the earlier one in the
            // map.
            offsets[position.Ticket] = offset.Value;
        }

        await transaction.CommitAsync();
        return offsets;
    }
}
