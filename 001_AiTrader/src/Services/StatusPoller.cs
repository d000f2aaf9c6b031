/*
 * Polls the MT5 account and position status once per second on the UI dispatcher. The status comes
 * from the bridge's MCP snapshot when an MCP client exists, and otherwise from a JSON status file
 * written by the EA. ReadNow returns a snapshot or null and leaves its outcome in LastSnapshot and
 * UnavailableReason. OnTick turns that outcome into events: Updated when positions are available,
 * otherwise Unavailable with the reason. It also raises Error when the reason came from an
 * exception. ReadNow can also be called directly, outside the timer.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

public sealed class StatusPoller
{
    /// <summary>
    /// A status file whose last write is older than this counts as stale, so a stopped EA is
    /// reported instead of its old positions being shown.
    /// </summary>
    private static readonly TimeSpan MaxStatusAge = TimeSpan.FromSeconds(30);

    private readonly Mt5Bridge _bridge;
    private readonly DispatcherTimer _timer;
    public StatusSnapshot? LastSnapshot { get; private set; }

    /// <summary>一次读取到的状态快照。</summary>
    public event Action<StatusSnapshot>? Updated;
    /// <summary>未能读取到状态（bridge 未就绪等）。参数为原因。</summary>
    public event Action<string>? Unavailable;
    /// <summary>读取或解析失败（需记录，便于排错）。</summary>
    public event Action<string>? Error;

    /// <summary>
    /// This reason is reported until the first good read, and every good read sets it to empty.
    /// </summary>
    public string UnavailableReason { get; private set; } = "未收到 EA 状态，请在 MT5 图表加载最新版 AutoEA";

    public StatusPoller(Mt5Bridge bridge)
    {
        _bridge = bridge;
        // With Background priority, Tick runs on the creating thread's dispatcher after
        // higher-priority UI work.
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
    }

    public void Start() => _timer.Start();
    public void Stop() => _timer.Stop();

    private void OnTick(object? sender, EventArgs e)
    {
        var snapshot = ReadNow();
        // A file snapshot that has account, symbol and quote but no positions array is returned by
        // ReadNow, but it still ends up here as unavailable.
        if (snapshot?.PositionsAvailable == true) Updated?.Invoke(snapshot);
        else
        {
            Unavailable?.Invoke(UnavailableReason);
            // Only the reasons built by the two catch blocks in ReadNow also raise Error; stale,
            // missing or empty files raise only Unavailable.
            if (UnavailableReason.StartsWith("EA 状态解析失败") || UnavailableReason.StartsWith("EA 状态读取失败"))
                Error?.Invoke(UnavailableReason);
        }
    }

    public StatusSnapshot? ReadNow()
    {
        // When an MCP client exists the status file is never read, even if the client's snapshot
        // is unusable.
        if (_bridge.Mcp is { } mcp)
        {
            var snapshot = mcp.Snapshot;
            if (snapshot is { PositionsAvailable: true })
            {
                LastSnapshot = snapshot;
                UnavailableReason = "";
                return snapshot;
            }
            MarkUnavailable(mcp.IsConnecting ? "正在连接 MT5" : "MT5 MCP 状态不可用");
            return null;
        }
        if (_bridge.FilesDir is null) { MarkUnavailable("未连接 MT5 文件目录"); return null; }
        var path = _bridge.StatusPath;
        if (!File.Exists(path)) { MarkUnavailable("未收到 EA 状态，请在 MT5 图表加载最新版 AutoEA"); return null; }
        try
        {
            string json;
            // ReadWrite sharing lets the file open while the EA may still hold it for writing; the
            // age check uses this handle before any content is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Both times are UTC. Example: a file last written 31 seconds ago exceeds 30 seconds
            // and is rejected.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(stream.SafeFileHandle) > MaxStatusAge)
            {
                MarkUnavailable("EA 状态已超过 30 秒未更新，请在 MT5 图表重新加载最新版 AutoEA");
                return null;
            }
            using var reader = new StreamReader(stream);
            json = reader.ReadToEnd();
            if (string.IsNullOrWhiteSpace(json)) { MarkUnavailable("EA 状态为空"); return null; }

            StatusSnapshot? snap = null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // The root must be a JSON object; an array or a bare value is rejected before
                // deserializing.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    MarkUnavailable("EA 状态格式无效");
                    return null;
                }
                snap = JsonSerializer.Deserialize<StatusSnapshot>(json);
                if (snap is not null)
                {
                    // Positions count as available only when the raw JSON has a "positions"
                    // property that is an array; a missing or null property gives false.
                    snap.PositionsAvailable = doc.RootElement.TryGetProperty("positions", out var positionsNode)
                        && positionsNode.ValueKind == JsonValueKind.Array;
                    // Consumers get an empty list rather than null.
                    snap.Positions ??= new List<PositionInfo>();
                }
            }
            catch (JsonException ex)
            {
                MarkUnavailable($"EA 状态解析失败: {ex.Message}");
                return null;
            }
            // The snapshot needs a positive login, a non-blank symbol and a quote. Without
            // positions it is still returned, but LastSnapshot is cleared and a reason is set.
            if (snap is not null && snap.Account is { Login: > 0 } && !string.IsNullOrWhiteSpace(snap.Symbol) && snap.Quote is not null)
            {
                LastSnapshot = snap.PositionsAvailable ? snap : null;
                UnavailableReason = snap.PositionsAvailable ? "" : "EA 状态缺少持仓数据";
                return snap;
            }
            MarkUnavailable("EA 状态缺少账户、品种或报价数据");
        }
        catch (Exception ex)
        {
            // This catches failures outside JSON parsing, such as opening the file or reading its
            // timestamp.
            MarkUnavailable($"EA 状态读取失败: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Every failure path goes through here, so LastSnapshot never outlives a failed read.
    /// </summary>
    private void MarkUnavailable(string reason)
    {
        LastSnapshot = null;
        UnavailableReason = reason;
    }
}
