/*
 * Copies the AutoEA* files shipped in the app's EA folder into the Experts folder of every MT5
 * instance the scanner finds, and installs a default chart template where one is missing.
 * SyncAllInstances calls SyncIfDifferent once per instance Files directory and turns any exception
 * into a failed Result, so one broken instance does not stop the rest. SyncIfDifferent derives
 * Experts as the sibling of Files and builds name-keyed file maps for source and target. It writes
 * a file only when it is absent or differs by length or MD5, and it never deletes anything.
 */
using System.IO;
using System.Security.Cryptography;

namespace AiTrader.Services;

/// <summary>把随程序分发的 AutoEA 同步进所有 MT5 实例。
/// 幂等 —— 仅在源/目标集合真正不同时写入,MD5 比对.
///
/// 绝不删除实例里已有的 AutoEA 文件: MT5 按**文件名**跟踪图表里加载的 EA, 删除会让已挂/停
/// 用的 EA 变成黄叹号"无法加载".我们只覆盖**同名但内容不同**的文件(版本升级),并在缺失时附带装默认模板
/// (Default.tpl), 使交易员开箱即用.</summary>
public static class AutoEaSync
{
    /// <summary>
    /// Returns one Result per scanned instance in scan order, or an empty list when no instance is
    /// found.
    /// </summary>
    public static IReadOnlyList<Result> SyncAllInstances()
    {
        var results = new List<Result>();
        foreach (var inst in Mt5InstanceScanner.Scan())
        {
            // Any failure from copying or hashing, such as a locked file, ends up in that
            // instance's Result instead of propagating.
            try { results.Add(SyncIfDifferent(inst.FilesDir)); }
            catch (Exception ex) { results.Add(new Result(false, 0, 0, $"同步失败 {inst.FilesDir}: {ex.Message}")); }
        }
        return results;
    }

    public static Result SyncIfDifferent(string filesDir)
    {
        // filesDir ends with ...\MQL5\Files —— Experts 是其同级目录
        string? expertsDir = ResolveExpertsDir(filesDir);
        if (expertsDir is null)
            return new Result(false, 0, 0, $"未能从 Files 目录推断 Experts 目录");

        // The source is the EA folder next to the application binaries.
        string srcDir = Path.Combine(AppContext.BaseDirectory, "EA");
        if (!Directory.Exists(srcDir))
            return new Result(false, 0, 0, $"源目录不存在: {srcDir}");

        // 附带"装默认模板"-- 仅缺失时写入, 以免覆盖用户自定义。
        string templatesDir = Path.Combine(Path.GetDirectoryName(expertsDir)!, "Profiles", "Templates");
        string defaultTpl = Path.Combine(templatesDir, "Default.tpl");
        if (!File.Exists(defaultTpl))
        {
            Directory.CreateDirectory(templatesDir);
            // 忽略并发写入竞争
            try { File.Copy(Path.Combine(srcDir, "Default.tpl"), defaultTpl, overwrite: false); }
            catch (IOException) when (File.Exists(defaultTpl)) { }
        }

        var src = EnumAutoEa(srcDir);
        if (src.Count == 0)
            return new Result(false, 0, 0, $"源目录无 AutoEA* 文件: {srcDir}");

        // A missing Experts folder counts as empty, so every source file is treated as new.
        var dst = Directory.Exists(expertsDir) ? EnumAutoEa(expertsDir) : new Dictionary<string, string>();

        // Only source names are checked, so extra AutoEA files already in the target do not count
        // as a difference. Synced=false with a null message means there was nothing to do.
        if (SameSet(src, dst))
            return new Result(false, 0, 0, null);

        Directory.CreateDirectory(expertsDir);
        int copied = 0;
        // 永远不删除: 只写入新文件或内容不同的同名文件(EA 升级).
        foreach (var (name, from) in src)
        {
            string to = Path.Combine(expertsDir, name);
            // Example: the source has A and B, the target has an identical A and a different B;
            // only B is copied and copied ends at 1.
            if (!dst.TryGetValue(name, out var existing) || !FilesEqual(from, existing))
            {
                File.Copy(from, to, overwrite: true);
                copied++;
            }
        }

        // Removed is reported as 0 because nothing is deleted.
        return new Result(true, 0, copied,
            $"已同步 AutoEA 到 {expertsDir} (复制 {copied}，保留旧版图表引用)；请在 MT5 图表重新加载最新版 AutoEA");
    }

    private static string? ResolveExpertsDir(string filesDir)
    {
        // Trimming first keeps a trailing separator from making the parent Files itself. For
        // example, "C:\x\MQL5\Files\" becomes "C:\x\MQL5", then "C:\x\MQL5\Experts".
        string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(filesDir));
        return parent is null ? null : Path.Combine(parent, "Experts");
    }

    private static Dictionary<string, string> EnumAutoEa(string dir)
    {
        // Keys ignore case, so AutoEA.ex5 and autoea.ex5 are the same entry.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in Directory.EnumerateFiles(dir, "AutoEA*", SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(f);
            dict[name] = f; // 后写入者胜出
        }
        return dict;
    }

    private static bool SameSet(Dictionary<string, string> src, Dictionary<string, string> dst)
    {
        foreach (var (name, srcFile) in src)
        {
            if (!dst.TryGetValue(name, out string? dstFile)) return false;
            if (!FilesEqual(srcFile, dstFile)) return false;
        }
        return true;
    }

    private static bool FilesEqual(string a, string b)
    {
        var fa = new FileInfo(a);
        var fb = new FileInfo(b);
        if (!fa.Exists || !fb.Exists) return false;
        // The cheap length check runs first, so both files are hashed only when their sizes match.
        if (fa.Length != fb.Length) return false;
        // 大小相同 —— 使用 MD5 进行内容比较。
        var ha = Hash(a);
        var hb = Hash(b);
        return ha.AsSpan().SequenceEqual(hb);
    }

    private static byte[] Hash(string path)
    {
        using var fs = File.OpenRead(path);
        using var md5 = MD5.Create();
        return md5.ComputeHash(fs);
    }

    public sealed record Result(bool Synced, int Removed, int Copied, string? Message);
}
