/*
 * Decides which running process owns a files directory, using one small JSON claim file per
 * directory under the claims folder. A claim records the process id, its start time, the directory
 * and a last-update time. IsClaimedByOther ignores this process's own claim and deletes claims
 * that ClaimPolicy deems reclaimable. TryClaim does the check and the write under a named mutex.
 * Refresh renews the held claim's update time, and Release deletes the claim only if it still
 * names this process instance.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Text.Json.Serialization;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 单个账户 claim 文件的数据模型：用于标识哪个进程认领了 common-files 目录。
/// </summary>
public sealed class ClaimFile
{
    [JsonPropertyName("pid")]
    public int Pid { get; set; }

    /// <summary>
    /// This field may be absent from a file; IsSameProcessAlive then falls back to comparing
    /// process names.
    /// </summary>
    [JsonPropertyName("processStartUtc")]
    public DateTime? ProcessStartUtc { get; set; }

    [JsonPropertyName("updatedAtUtc")]
    public DateTime UpdatedAtUtc { get; set; }

    [JsonPropertyName("mt5FilesDir")]
    public string Mt5FilesDir { get; set; } = "";
}

/// <summary>
/// claim 文件协议读写，不依赖或持有任何 UI 元素。
/// </summary>
public sealed class InstanceClaimStore
{
    private readonly string _dir;
    /// <summary>
    /// This is captured once; together with the Pid it tells this process instance apart from a
    /// later process that reuses the same id.
    /// </summary>
    private readonly DateTime _processStartUtc;
    private string? _ownFilesDir;
    /// <summary>
    /// Set by Claim and cleared by Release or by a failed TryClaim; while it is null, Refresh does
    /// nothing.
    /// </summary>
    private string? _ownPath;

    public InstanceClaimStore()
    {
        _dir = AppPaths.ClaimsDir;
        _processStartUtc = GetCurrentProcessStartUtc();
    }

    /// <summary>claim 目录路径。</summary>
    public string Dir => _dir;

    /// <summary>
    /// claim 文件路径，文件名用 ClaimPolicy.FileNameFor(filesDir)。
    /// </summary>
    private string PathFor(string filesDir)
        => Path.Combine(_dir, ClaimPolicy.FileNameFor(filesDir));

    /// <summary>
    /// 读取 claim 文件；文件不存在或读取失败返回 false。
    /// 记录中的 Pid 等于自己时返回 false；按 ClaimPolicy 判定可回收时删除旧文件并返回 false。
    /// </summary>
    public bool IsClaimedByOther(string filesDir)
    {
        var path = PathFor(filesDir);
        var claim = TryRead(path);

        if (claim is null) return false;
        if (claim.Pid == Environment.ProcessId) return false;

        // Liveness and the age of UpdatedAtUtc both go to ClaimPolicy, which decides whether the
        // record is stale.
        var sameAlive = IsSameProcessAlive(claim);
        if (ClaimPolicy.IsReclaimable(claim.UpdatedAtUtc, DateTime.UtcNow, sameAlive))
        {
            TryDelete(path);
            return false;
        }

        return true;
    }

    /// <summary>
    /// 本进程认领（写 claim 文件，记录自己 Pid 与进程启动时间）。
    /// 写入失败静默忽略；保存路径供 Refresh/Release 使用。
    /// </summary>
    public void Claim(string filesDir)
    {
        _ownFilesDir = filesDir;
        _ownPath = PathFor(filesDir);
        Write(_ownPath, CreateOwnClaim(filesDir));
    }

    /// <summary>原子抢占：在按目录命名的 Mutex 内完成「判他者 → 释放旧认领 → 认领」。
    /// 回读确认为本进程写入则返回 true；被他者持有或回读不符返回 false。</summary>
    public bool TryClaim(string filesDir)
    {
        // The mutex name is built from the same per-directory file name, so all processes in this
        // session that claim one directory queue here.
        using var mutex = new Mutex(false, "Local\\AiTrader-claim-" + ClaimPolicy.FileNameFor(filesDir));
        // An abandoned mutex still hands ownership to this thread, so the claim goes on as after a
        // normal wait.
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        try
        {
            if (IsClaimedByOther(filesDir))
                return false;
            // Drops any claim this instance held before, possibly for another directory, so
            // switching directories does not leave the old file behind.
            Release();
            Claim(filesDir);
            // Write swallows failures, so reading the file back is the only proof that the claim
            // landed. A failed write or another writer's content resets the held state and returns
            // false.
            var own = TryRead(_ownPath!);
            if (own?.Pid == Environment.ProcessId
                && own.ProcessStartUtc == _processStartUtc)
                return true;
            _ownPath = null;
            _ownFilesDir = null;
            return false;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>刷新 updatedAtUtc（若从未 Claim 或 _ownPath 为空则直接返回）。</summary>
    public void Refresh()
    {
        if (_ownPath is null || _ownFilesDir is null) return;
        Write(_ownPath, CreateOwnClaim(_ownFilesDir));
    }

    /// <summary>
    /// 仅当文件中 Pid 与 ProcessStartUtc 同时等于自己时才删除（防止误删他者写入的 claim）。
    /// 没有 _ownPath → 只清空状态；读到 null 或字段不匹配 → 不删。
    /// </summary>
    public void Release()
    {
        if (_ownPath is not null)
        {
            var claim = TryRead(_ownPath);
            if (claim is not null
                && claim.Pid == Environment.ProcessId
                && claim.ProcessStartUtc == _processStartUtc)
            {
                TryDelete(_ownPath);
            }
        }

        _ownPath = null;
        _ownFilesDir = null;
    }

    private ClaimFile CreateOwnClaim(string filesDir) => new()
    {
        Pid = Environment.ProcessId,
        ProcessStartUtc = _processStartUtc,
        Mt5FilesDir = filesDir,
        UpdatedAtUtc = DateTime.UtcNow
    };

    private static DateTime GetCurrentProcessStartUtc()
    {
        try
        {
            return Process.GetCurrentProcess().StartTime.ToUniversalTime();
        }
        catch
        {
            // When the start time can't be read, the current time is used instead.
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// 判定 claim 对应的进程是否正是我们记录的那个（Pid 存活 + ProcessStartUtc 允许 1 秒浮动）。
    /// ProcessStartUtc 为 null 时退化为比较 ProcessName（同一可执行文件实例）。
    /// </summary>
    private static bool IsSameProcessAlive(ClaimFile claim)
    {
        try
        {
            using var proc = Process.GetProcessById(claim.Pid);
            if (proc.HasExited)
                return false;

            if (claim.ProcessStartUtc is not { } startUtc)
            {
                return string.Equals(proc.ProcessName,
                    Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase);
            }

            // Start times within one second count as the same process: a recorded 10:00:00.4
            // against a reported 10:00:01.2 differs by 0.8 s.
            return Math.Abs((proc.StartTime.ToUniversalTime() - startUtc).TotalSeconds) < 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 读取并反序列化 claim 文件，文件不存在或 IO/JSON 异常一律返回 null。
    /// </summary>
    private static ClaimFile? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Sharing read, write and delete lets this read run while another process replaces or
            // removes the file.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<ClaimFile>(fs);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 原子写入：先写入带 Pid 的临时文件，再 Move 覆盖目标文件。
    /// 任何 IO/JSON 异常均吃掉，不传播。
    /// </summary>
    private static void Write(string path, ClaimFile claim)
    {
        try
        {
            var json = JsonSerializer.Serialize(claim);
            // The process id in the temporary name stops two processes that write the same claim
            // from sharing one temp file; the move then replaces the target in one step.
            var tmp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // 目录不存在/写入失败不传播。
        }
    }

    /// <summary>
    /// 删除文件（文件不存在、只读、路径无效一律吃掉，不传播）。
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // 删除失败不传播。
        }
    }
}
