/*
 * Stores, per account, which local symbol a leader symbol maps to, along with a followed flag and
 * a maximum deviation in points. Rows are keyed by the CopySymbolMatch.Normalize form of the
 * leader symbol. Resolve, Upsert and Delete all normalize first, so spellings that normalize alike
 * share one row. Each call opens its own AppDbContext and reports failures through Error instead
 * of throwing.
 */
namespace AiTrader.Services.Data;

// 带单品种 ↔ 跟单品种映射仓库，按账户键读写。

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using AiTrader.Models.Logs;

/// <summary>一条解析成功的品种映射结果。</summary>
public sealed record CopySymbolMapping(string LocalSymbol, bool Followed, int MaxDeviationPoints);

public sealed class CopySymbolMapRepository
{
    /// <summary>新增映射行的默认最大偏差点数。</summary>
    public const int DefaultDeviationPoints = 50;

    /// <summary>
    /// When null, NewCtx uses AppDbContext's default constructor.
    /// </summary>
    private readonly string? _dbPath;

    public event Action<string>? Error;

    public CopySymbolMapRepository() { }

    // 指定数据库文件路径，包含扩展名。用于隔离独立库。
    public CopySymbolMapRepository(string dbPath) { _dbPath = dbPath; }

    private AppDbContext NewCtx() => _dbPath is null ? new() : new(_dbPath);

    /// <summary>列出指定账户的全部映射行（供列表界面展示）。</summary>
    public List<CopySymbolMapRow> List(string accountKey)
    {
        try
        {
            using var ctx = NewCtx();
            // Rows are sorted by the normalized key, not by LeaderDisplay.
            return ctx.CopySymbolMap.AsNoTracking()
                .Where(r => r.AccountKey == accountKey)
                .OrderBy(r => r.LeaderSymbol)
                .ToList();
        }
        catch (Exception ex) { Error?.Invoke($"读取品种映射失败: {ex.Message}"); return []; }
    }

    /// <summary>
    /// 解析带单侧品种：按归一化后的带单品种查持久化映射；
    /// 无映射或本地品种为空时返 null。
    /// </summary>
    public CopySymbolMapping? Resolve(string accountKey, string leaderSymbol)
    {
        var key = CopySymbolMatch.Normalize(leaderSymbol);
        // A symbol that normalizes to empty is never looked up and returns null without raising
        // Error.
        if (key.Length == 0) return null;
        try
        {
            using var ctx = NewCtx();
            var row = ctx.CopySymbolMap.AsNoTracking()
                .Where(r => r.AccountKey == accountKey && r.LeaderSymbol == key)
                .Select(r => new { r.LocalSymbol, r.Followed, r.MaxDeviationPoints })
                .FirstOrDefault();
            if (row is null) return null;
            // A blank LocalSymbol is treated like a missing row; a row with Followed false still
            // returns a mapping, so the caller decides whether to skip it.
            return string.IsNullOrWhiteSpace(row.LocalSymbol)
                ? null
                : new CopySymbolMapping(row.LocalSymbol, row.Followed, row.MaxDeviationPoints);
        }
        catch (Exception ex) { Error?.Invoke($"读取品种映射失败: {ex.Message}"); return null; }
    }

    /// <summary>
    /// 按带单侧品种 upsert 映射（键 = 归一化值），写入即视为已确认；负偏差按 0 处理。
    /// </summary>
    public void Upsert(string accountKey, string leaderSymbol, string localSymbol,
        bool followed = true, int maxDeviationPoints = DefaultDeviationPoints,
        string? leaderDisplay = null)
    {
        var key = CopySymbolMatch.Normalize(leaderSymbol);
        if (key.Length == 0) return;

        // The display text falls back to the raw leader symbol when none is given; if it ends up
        // empty, an update keeps the stored display.
        var display = (leaderDisplay ?? leaderSymbol ?? "").Trim();
        var local = (localSymbol ?? "").Trim();
        // Example: -5 is stored as 0, while 120 stays 120.
        var dev = maxDeviationPoints < 0 ? 0 : maxDeviationPoints;

        Mutate(ctx =>
        {
            var row = ctx.CopySymbolMap.FirstOrDefault(r => r.AccountKey == accountKey && r.LeaderSymbol == key);
            // Both new rows and updates set Confirmed to true; Resolve does not read it.
            if (row is null)
            {
                ctx.CopySymbolMap.Add(new CopySymbolMapRow
                {
                    AccountKey = accountKey,
                    LeaderSymbol = key,
                    LeaderDisplay = display,
                    LocalSymbol = local,
                    Confirmed = true,
                    Followed = followed,
                    MaxDeviationPoints = dev,
                    UpdatedAtUtc = DateTime.UtcNow,
                });
                return;
            }

            if (display.Length > 0) row.LeaderDisplay = display;
            // LocalSymbol is always overwritten, so an empty localSymbol makes Resolve return null
            // for this key afterwards.
            row.LocalSymbol = local;
            row.Confirmed = true;
            row.Followed = followed;
            row.MaxDeviationPoints = dev;
            row.UpdatedAtUtc = DateTime.UtcNow;
        });
    }

    /// <summary>删除一条映射（按账户 + 带单品种）。</summary>
    public void Delete(string accountKey, string leaderSymbol)
    {
        var key = CopySymbolMatch.Normalize(leaderSymbol);
        if (key.Length == 0) return;

        Mutate(ctx =>
        {
            var row = ctx.CopySymbolMap.FirstOrDefault(r => r.AccountKey == accountKey && r.LeaderSymbol == key);
            // A missing row leaves nothing to remove, and SaveChanges writes nothing.
            if (row is not null) ctx.CopySymbolMap.Remove(row);
        });
    }

    private void Mutate(Action<AppDbContext> body)
    {
        try
        {
            using var ctx = NewCtx();
            body(ctx);
            // If the body throws or the save fails, the error is reported and the database is left
            // unchanged.
            ctx.SaveChanges();
        }
        catch (Exception ex) { Error?.Invoke($"写入品种映射失败: {ex.Message}"); }
    }
}
