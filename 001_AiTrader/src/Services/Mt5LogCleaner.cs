/*
 * Deletes files directly under MQL5\Logs whose UTC last-write time is more than two days before
 * the given time, or the current time if none is given. CleanFromFilesDir starts from the
 * MQL5\Files directory and moves up to its parent first. Missing directories, locked files and
 * access errors are swallowed, so callers never see an exception.
 */
using System;
using System.IO;

namespace AiTrader.Services;

/// <summary>
/// 清理 MT5 终端的运行日志（MQL5/Logs 下的日志文件），保留最近 2 天。
/// </summary>
public static class Mt5LogCleaner
{
    private static readonly TimeSpan Retention = TimeSpan.FromDays(2);

    /// <summary>由 MT5_Files 目录定位 Logs 并清理。永不抛。</summary>
    public static void CleanFromFilesDir(string? filesDir, DateTime? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(filesDir)) return;
        // The parent of the full Files path is the MQL5 folder, and it is null for a root path,
        // which the next method ignores.
        var mql5 = Directory.GetParent(Path.GetFullPath(filesDir))?.FullName;
        CleanFromMql5Dir(mql5, nowUtc);
    }

    /// <summary>清理 MQL5 目录下 Logs 里超过保留期（按文件 writetime）的日志。永不抛。</summary>
    public static void CleanFromMql5Dir(string? mql5Dir, DateTime? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(mql5Dir)) return;
        var logsDir = Path.Combine(mql5Dir, "Logs");
        // ToUniversalTime converts a local or unspecified time passed in. With a cutoff 48 hours
        // back, a file last written 49 hours ago is deleted and one written 47 hours ago is kept.
        var cutoff = (nowUtc ?? DateTime.UtcNow).ToUniversalTime() - Retention;
        try
        {
            foreach (var f in Directory.EnumerateFiles(logsDir, "*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(f) < cutoff) File.Delete(f);
                }
                catch (IOException) { }            // 正被终端占用：下次再清
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (DirectoryNotFoundException) { }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
