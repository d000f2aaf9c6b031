/*
 * Rewrites the three prompt texts of a prompt set row through BarDataPromptConverter and keeps a
 * copy of the originals in a side table first. Normalize returns false with nothing written when
 * all three converted texts equal the originals. Otherwise it backs up the row and overwrites it
 * in memory, leaving the save to the caller. Backup refuses to run outside a transaction on the
 * same context, so the backup and the caller's save commit or roll back together.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AiTrader.Models.Logs;
using Microsoft.EntityFrameworkCore;

namespace AiTrader.Services.Data;

internal static class BarDataPromptMigration
{
    public static bool Normalize(AppDbContext ctx, PromptSetRow row, bool requireContract = false)
    {
        var analysis = Convert(row.Analysis, requireContract);
        var risk = Convert(row.Risk, requireContract);
        var monitor = Convert(row.Monitor, requireContract);
        if (analysis == row.Analysis && risk == row.Risk && monitor == row.Monitor) return false;
        Backup(ctx, row);
        row.Analysis = analysis; row.Risk = risk; row.Monitor = monitor;
        row.UpdatedAt = DateTime.UtcNow;
        return true;
    }

    public static void Backup(AppDbContext ctx, PromptSetRow row)
    {
        if (ctx.Database.CurrentTransaction is null)
            throw new InvalidOperationException("提示词转换必须与原文备份处于同一事务。");
        ctx.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS prompt_bar_data_backups (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SetId INTEGER NOT NULL, AccountKey TEXT NOT NULL, SyncGuid TEXT NOT NULL,
                SourceHash TEXT NOT NULL, Analysis TEXT NULL, Risk TEXT NULL, Monitor TEXT NULL,
                CreatedAtUtc TEXT NOT NULL,
                UNIQUE(AccountKey, SyncGuid, SourceHash)
            )
            """);
        // The hash covers the exact original texts, nulls included, so with the unique key INSERT
        // OR IGNORE stores each distinct original only once per account and sync GUID.
        var payload = JsonSerializer.Serialize(new[] { row.Analysis, row.Risk, row.Monitor });
        var hash = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        ctx.Database.ExecuteSql($"""
            INSERT OR IGNORE INTO prompt_bar_data_backups
                (SetId, AccountKey, SyncGuid, SourceHash, Analysis, Risk, Monitor, CreatedAtUtc)
            VALUES ({row.Id}, {row.AccountKey}, {row.SyncGuid}, {hash}, {row.Analysis}, {row.Risk},
                    {row.Monitor}, {DateTime.UtcNow.ToString("O")})
            """);
    }

    /// <summary>
    /// A null prompt slot stays null and counts as unchanged.
    /// </summary>
    private static string? Convert(string? value, bool requireContract)
        => value is null ? null : BarDataPromptConverter.Convert(value, requireContract);
}
