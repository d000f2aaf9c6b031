/*
 * Reads, writes and trims candle rows in the shared bars database, keyed by symbol, timeframe and
 * open time. Every public method creates and disposes its own BarsDbContext. Exceptions are caught
 * and reported through the Error event instead of thrown; reads then return null or an empty list.
 * Upsert, GetNewestOpenTime and Prune use parameterized SQL on the raw SQLite connection, while
 * GetBars uses a LINQ query. The other methods need the bars table that EnsureCreated creates when
 * it is absent.
 */
using System;
using System.Collections.Generic;
using AiTrader.Models;
using AiTrader.Models.Logs;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace AiTrader.Services.Data;

/// <summary>
/// K 线共享库（bars.db）的读写点。每次操作独立上下文；
/// 增量批量使用 ADO.NET 参数化 REPLACE，调用方只传入新增/刷新行。
/// </summary>
public sealed class BarRepository
{
    /// <summary>
    /// Receives a message prefixed with the failed operation; with no subscriber, failures pass
    /// silently.
    /// </summary>
    public event Action<string>? Error;

    /// <summary>保留周期：滚动窗口（180 天）。</summary>
    public const int RetentionDays = 180;

    /// <summary>无论数据多老至少保留的根数 —— 长休市品种安全底线。</summary>
    public const int RetentionRowFloor = 5000;

    public void EnsureCreated()
    {
        try { using var ctx = new BarsDbContext(); ctx.Database.EnsureCreated(); }
        catch (Exception ex) { Error?.Invoke("K 线数据库启动失败: " + ex.Message); }
    }

    public void Upsert(string symbol, string timeframe, IReadOnlyList<Bar> bars)
    {
        if (bars.Count == 0) return;
        try
        {
            using var ctx = new BarsDbContext();
            var conn = (SqliteConnection)ctx.Database.GetDbConnection();
            // Opening only when closed avoids the exception that opening an already open
            // connection raises.
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // REPLACE acts on the composite key from BarsDbContext, so a bar already stored at the
            // same symbol, timeframe and open time is overwritten with the new values.
            cmd.CommandText = """
                INSERT OR REPLACE INTO bars
                  (Symbol, Timeframe, OpenTime, Open, High, Low, Close, Volume)
                VALUES ($s, $tf, $t, $o, $h, $l, $c, $v);
                """;
            // Parameters are created once and only their values change per bar; symbol and
            // timeframe are set once for the whole batch.
            var ps = cmd.Parameters.Add("$s", SqliteType.Text);
            var pt = cmd.Parameters.Add("$tf", SqliteType.Text);
            var pot = cmd.Parameters.Add("$t", SqliteType.Integer);
            var po = cmd.Parameters.Add("$o", SqliteType.Real);
            var ph = cmd.Parameters.Add("$h", SqliteType.Real);
            var pl = cmd.Parameters.Add("$l", SqliteType.Real);
            var pc = cmd.Parameters.Add("$c", SqliteType.Real);
            var pv = cmd.Parameters.Add("$v", SqliteType.Integer);
            ps.Value = symbol; pt.Value = timeframe;
            foreach (var b in bars)
            {
                pot.Value = b.OpenTime; po.Value = b.Open; ph.Value = b.High;
                pl.Value = b.Low; pc.Value = b.Close; pv.Value = b.Volume;
                cmd.ExecuteNonQuery();
            }
            // The batch commits as one unit; if any insert throws, the transaction is disposed
            // without commit and no row of the batch is kept.
            tx.Commit();
        }
        catch (Exception ex) { Error?.Invoke("K 线写入失败: " + ex.Message); }
    }

    /// <summary>该键在库中最新一根的开盘时间。</summary>
    public long? GetNewestOpenTime(string symbol, string timeframe)
    {
        try
        {
            using var ctx = new BarsDbContext();
            var conn = (SqliteConnection)ctx.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT OpenTime FROM bars
                 WHERE Symbol = $s AND Timeframe = $tf
                 ORDER BY OpenTime DESC
                 LIMIT 1;
                """;
            cmd.Parameters.AddWithValue("$s", symbol);
            cmd.Parameters.AddWithValue("$tf", timeframe);
            var scalar = cmd.ExecuteScalar();
            // A key with no rows gives null, as does a failed read.
            return scalar is null or DBNull ? null : (long)scalar;
        }
        catch (Exception ex) { Error?.Invoke("K 线读取失败: " + ex.Message); return null; }
    }

    /// <summary>按开盘时间正序返回末尾 <paramref name="limit"/> 根。</summary>
    public IReadOnlyList<Bar> GetBars(string symbol, string timeframe, int limit)
    {
        if (limit <= 0) return Array.Empty<Bar>();
        try
        {
            using var ctx = new BarsDbContext();
            // Newest rows come first so Take keeps the latest bars, then Reverse restores
            // ascending order: with times 1 to 5 and limit 3, the query yields 5,4,3 and the
            // result is 3,4,5.
            var rows = ctx.Bars
                .Where(x => x.Symbol == symbol && x.Timeframe == timeframe)
                .OrderByDescending(x => x.OpenTime)
                .Take(limit)
                .Select(x => new Bar(x.OpenTime, x.Open, x.High, x.Low, x.Close, x.Volume))
                .ToList();
            rows.Reverse();
            return rows;
        }
        catch (Exception ex) { Error?.Invoke("K 线读取失败: " + ex.Message); return Array.Empty<Bar>(); }
    }

    /// <summary>滚动保留期裁剪：只删 <see cref="RetentionDays"/> 天之前、且
    /// 至少保留 <see cref="RetentionRowFloor"/> 根的数据。</summary>
    public void Prune(string symbol, string timeframe, DateTimeOffset now)
    {
        // Unix seconds, the unit OpenTime is compared in by the delete below.
        var cutoff = now.AddDays(-RetentionDays).ToUnixTimeSeconds();
        try
        {
            using var ctx = new BarsDbContext();
            var conn = (SqliteConnection)ctx.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open) conn.Open();
            using var cmd = conn.CreateCommand();
            // The subquery finds the 5000th newest open time, and a row is deleted only when it is
            // older than both that time and the cutoff. With fewer than 5000 rows the subquery
            // yields NULL, no comparison is true and nothing is deleted. Example: with 6000 rows,
            // only the 1000 oldest qualify, and of those only the ones older than 180 days go.
            cmd.CommandText = """
                DELETE FROM bars
                 WHERE Symbol = $s AND Timeframe = $tf
                   AND OpenTime < $cutoff
                   AND OpenTime < (SELECT OpenTime FROM bars
                                    WHERE Symbol = $s AND Timeframe = $tf
                                    ORDER BY OpenTime DESC
                                    LIMIT 1 OFFSET $floor);
                """;
            cmd.Parameters.AddWithValue("$s", symbol);
            cmd.Parameters.AddWithValue("$tf", timeframe);
            cmd.Parameters.AddWithValue("$cutoff", cutoff);
            // OFFSET is zero-based, so 4999 selects the 5000th newest row.
            cmd.Parameters.AddWithValue("$floor", RetentionRowFloor - 1);
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex) { Error?.Invoke("K 线裁剪失败: " + ex.Message); }
    }
}

/// <summary>
/// Context for the bars database only; unlike AppDbContext, its path cannot be chosen by the
/// caller.
/// </summary>
public sealed class BarsDbContext : DbContext
{
    public DbSet<BarRow> Bars => Set<BarRow>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options.UseSqlite($"Data Source={AppPaths.BarsDbPath}");

    /// <summary>
    /// The composite key allows one row per symbol, timeframe and open time, which Upsert's REPLACE
    /// relies on.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder mb)
        => mb.Entity<BarRow>(e => e.HasKey(x => new { x.Symbol, x.Timeframe, x.OpenTime }));
}
