/*
 * Builds a list of MT5 terminals from the terminal data root in the roaming application-data
 * folder. A directory is kept only if its name is 32 hex characters and it holds a non-empty
 * origin.txt, whose text is taken as the install directory. That install directory is probed for
 * terminal64.exe or terminal.exe. The write time of MQL5\Files\status.json serves as a heartbeat
 * that ClassifyByMtime turns into Online, Offline or NotMounted, and the file's account login and
 * symbol are read when it parses. The result is sorted by that status, with the newest heartbeat
 * first, and every call rescans the disk.
 */
using System.IO;
using System.Text.Json;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 把 %APPDATA%\MetaQuotes\Terminal\&lt;32hex&gt; + origin.txt + MQL5\Files\status.json
/// 拼成 <see cref="Mt5Instance"/> 列表。
///
/// 设计原则：
/// 1) 只读扫描，不调任何 IO 写方法；
/// 2) 失败安静返回 false 字段，让上层决定要不要 log；
/// 3) 同一次扫描内不缓存，避免陈旧数据让列表永远画不对。
/// </summary>
public static class Mt5InstanceScanner
{
    // 30 秒宽限窗口（机器休眠 / EA 暂时忙时不误判）。
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(30);

    /// <summary>扫描 %APPDATA%\MetaQuotes\Terminal，按哈希目录聚合成实例列表。</summary>
    public static IReadOnlyList<Mt5Instance> Scan()
    {
        var root = TerminalRoot();
        if (root is null) return Array.Empty<Mt5Instance>();

        // Captured once so that every directory in this pass is classified against the same
        // instant. Like the file time below, it uses local time.
        var now = DateTime.Now;
        var results = new List<Mt5Instance>();

        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var hash = Path.GetFileName(dir);
            if (!IsTerminalHashName(hash)) continue;

            var originFile = Path.Combine(dir, "origin.txt");
            if (!File.Exists(originFile)) continue; // 非 MT5 装的、或者装到一半的目录

            string? installDir;
            try
            {
                // Trim strips the trailing newline. Any read error skips the directory instead of
                // failing the scan.
                installDir = File.ReadAllText(originFile).Trim();
            }
            catch
            {
                continue;
            }
            // A file holding only whitespace becomes empty after Trim and is skipped here.
            if (string.IsNullOrEmpty(installDir)) continue;

            var hasTerminal = File.Exists(Path.Combine(installDir, "terminal64.exe"))
                           || File.Exists(Path.Combine(installDir, "terminal.exe"));

            var filesDir = Path.Combine(dir, "MQL5", "Files");
            var statusFile = Path.Combine(filesDir, "status.json");
            var hasStatus = File.Exists(statusFile);
            // Null when status.json is absent, which ClassifyByMtime maps to NotMounted.
            DateTime? mtime = hasStatus ? File.GetLastWriteTime(statusFile) : null;

            long? login = null;
            string? symbol = null;
            if (hasStatus)
                TryReadStatus(statusFile, out login, out symbol);

            var online = ClassifyByMtime(mtime, now);

            results.Add(new Mt5Instance(
                DataDirHash: hash,
                DataDir: dir,
                FilesDir: filesDir,
                InstallDir: installDir,
                HasTerminalExe: hasTerminal,
                HasStatusJson: hasStatus,
                StatusMtime: mtime,
                OnlineStatus: online,
                AccountLogin: login,
                Symbol: symbol));
        }

        // 排序：Online 优先，同类内按 mtime 降序（最近心跳的在前）。
        results.Sort((a, b) =>
        {
            // Sorts by the ranks from StatusOrder, lower first, so Online comes before Offline and
            // Offline before everything else.
            var s = StatusOrder(a.OnlineStatus).CompareTo(StatusOrder(b.OnlineStatus));
            if (s != 0) return s;
            // The arguments are swapped to give descending order. A missing mtime counts as
            // MinValue, so it sorts last within its status group.
            return (b.StatusMtime ?? DateTime.MinValue)
                .CompareTo(a.StatusMtime ?? DateTime.MinValue);
        });

        return results;
    }

    /// <summary>
    /// 把 status.json mtime 映射到 <see cref="Mt5OnlineStatus"/>，30s 阈值。
    /// 公开是为了单元测试能直接覆盖阈值边界，不依赖真实文件。
    /// </summary>
    public static Mt5OnlineStatus ClassifyByMtime(DateTime? mtime, DateTime now)
    {
        if (mtime is null) return Mt5OnlineStatus.NotMounted;
        // The bound is inclusive. With mtime 10:00:00 and now 10:00:30 the result is Online, while
        // 10:00:31 gives Offline. A future mtime gives a negative difference and also counts as
        // Online.
        return now - mtime.Value <= OnlineWindow
            ? Mt5OnlineStatus.Online
            : Mt5OnlineStatus.Offline;
    }

    /// <summary>把时间差格式化成 "X 分钟前 / X 小时前"，简化版 i18n 不引外部 lib。</summary>
    public static string FormatLastSeen(DateTime mtime, DateTime now)
    {
        var d = now - mtime;
        // Clamps a future mtime, so clock skew shows as "0 秒前" and never as a negative count.
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        // Each unit truncates. For example, 59.9 s gives "59 秒前", 90 s gives "1 分钟前" and 25 h
        // gives "1 天前".
        if (d.TotalSeconds < 60) return $"{(int)d.TotalSeconds} 秒前";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} 分钟前";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} 小时前";
        return $"{(int)d.TotalDays} 天前";
    }

    // === helpers ===

    private static string? TerminalRoot()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var root = Path.Combine(appData, "MetaQuotes", "Terminal");
        // A null result makes Scan return an empty list without enumerating anything.
        return Directory.Exists(root) ? root : null;
    }

    /// <summary>MT5 数据哈希目录是 32 位 hex（大小写均可）。</summary>
    private static bool IsTerminalHashName(string name)
    {
        if (name.Length != 32) return false;
        foreach (var c in name)
        {
            // Only ASCII hex digits count, so Unicode digits or other letters reject the name.
            var ok = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>读 status.json，只挑出现阶段想要的两个字段；解析失败当没有。</summary>
    private static void TryReadStatus(string path, out long? login, out string? symbol)
    {
        login = null;
        symbol = null;
        try
        {
            // Sharing ReadWrite and Delete lets the file be opened while another process is still
            // writing or replacing it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.ReadWrite | FileShare.Delete);
            var snap = JsonSerializer.Deserialize<StatusSnapshot>(fs);
            if (snap is null) return;
            login = snap.Account?.Login;
            // Blank symbols are normalised to null so callers only need one "no symbol" check.
            symbol = string.IsNullOrWhiteSpace(snap.Symbol) ? null : snap.Symbol;
        }
        catch
        {
            // status.json 正被 EA 写 / 文件还没生成完，下次扫描会更新
        }
    }

    /// <summary>
    /// NotMounted, and any other value, ranks 2 and so sorts after Offline.
    /// </summary>
    private static int StatusOrder(Mt5OnlineStatus s) => s switch
    {
        Mt5OnlineStatus.Online => 0,
        Mt5OnlineStatus.Offline => 1,
        _ => 2,
    };
}
