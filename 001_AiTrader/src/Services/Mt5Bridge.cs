/*
 * Connects the app to an MT5 terminal in one of two modes: through an MCP connection when one is
 * supplied, or through a shared MQL5 Files directory. In file mode a request is a flag file, and
 * the terminal side answers by deleting the flag or by writing a result file. FilesDir is resolved
 * in this order: the MCP connection id, an explicit binding, a settings hint, then the instance
 * with the newest status.json. Bar requests in file mode are serialized per directory by a static
 * semaphore map shared by every instance and matched to replies by a requestId. MCP bar requests
 * check the connection and account before and after reading.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services.Mcp;
using AiTrader.Views.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AiTrader.Services;

public sealed class Mt5Bridge
{
    private readonly AppSettings _settings;
    /// <summary>
    /// When true, DetectFilesDir does no scanning and returns only what BindFilesDir stored, which
    /// may be null.
    /// </summary>
    private readonly bool _explicitBindingOnly;
    /// <summary>
    /// Cached result of BindFilesDir or DetectFilesDir; Reset clears it.
    /// </summary>
    private string? _filesDir;

    /// <summary>
    /// When non-null, every request goes through MCP and the file protocol is skipped.
    /// </summary>
    public Mt5McpConnection? Mcp { get; }

    /// <summary>
    /// Also serves as the connection identity: in MCP mode it is the ConnectionId while connected,
    /// else null. The MCP bar methods therefore receive this value as their connectionId, and
    /// callers see a disconnect as "no directory".
    /// </summary>
    public string? FilesDir
    {
        get
        {
            if (Mcp is not null)
                return Mcp.IsConnected ? Mcp.ConnectionId : null;
            return _filesDir;
        }
    }

    public Mt5Bridge(
        AppSettings settings,
        bool explicitBindingOnly = false,
        Mt5McpConnection? mcp = null)
    {
        _settings = settings;
        _explicitBindingOnly = explicitBindingOnly;
        Mcp = mcp;
    }

    public void Reset() => _filesDir = null;

    public void BindFilesDir(string filesDir)
    {
        // Stores the full path so gate keys and later comparisons use the same form; blank or
        // missing paths throw.
        if (string.IsNullOrWhiteSpace(filesDir) || !Directory.Exists(filesDir))
            throw new DirectoryNotFoundException("MT5 Files 目录不存在");
        _filesDir = Path.GetFullPath(filesDir);
    }

    /// <summary>优先级：设置里手填 MQL5/Files → 按 status.json 自动侦测。</summary>
    public string? DetectFilesDir()
    {
        // MCP mode answers before any disk lookup.
        if (Mcp is not null)
            return Mcp.IsConnected ? Mcp.ConnectionId : null;
        if (_explicitBindingOnly) return _filesDir;
        // 1. 手填路径：Files 目录、数据目录、或安装目录
        var hint = _settings.Mt5FilesDir?.Trim();
        // If the hint is blank or cannot be resolved, the auto-detect result overwrites _filesDir
        // even when it is null, so a wrong hint never blocks detection.
        if (!string.IsNullOrWhiteSpace(hint))
        {
            var fromHint = ResolveFromHint(hint);
            if (fromHint is not null)
            {
                _filesDir = fromHint;
                return fromHint;
            }
        }

        // 2. 自动侦测：取 status.json 最新的实例
        _filesDir = AutoDetectByStatus();
        return _filesDir;
    }

    /// <summary>
    /// 手填路径解析。支持三种形态：
    /// 1. MQL5/Files 目录本身（或含 status.json 的目录）
    /// 2. 数据目录（其下有 MQL5/Files）
    /// 3. 终端安装目录 → 按实例扫描找到对应的 Files 目录
    /// </summary>
    private static string? ResolveFromHint(string hint)
    {
        // Forms are tried in order: Files dir, then data dir, then install dir; a nonexistent hint
        // yields null.
        if (!Directory.Exists(hint)) return null;
        // A folder qualifies by being named "Files" in any case or by containing status.json.
        if (IsFilesDir(hint)) return hint;

        // Data directory form: for example "D:\Data" resolves to "D:\Data\MQL5\Files" when that
        // exists.
        var inside = Path.Combine(hint, "MQL5", "Files");
        if (Directory.Exists(inside)) return inside;

        // An install directory is recognized by terminal64.exe or terminal.exe sitting in it.
        if (LooksLikeInstallDir(hint))
            return FindDataDirForInstall(hint);

        return null;
    }

    private static bool IsFilesDir(string path) =>
        Path.GetFileName(path).Equals("Files", StringComparison.OrdinalIgnoreCase) ||
        File.Exists(Path.Combine(path, "status.json"));

    private static bool LooksLikeInstallDir(string path) =>
        File.Exists(Path.Combine(path, "terminal64.exe")) ||
        File.Exists(Path.Combine(path, "terminal.exe"));

    private static string? FindDataDirForInstall(string installDir)
    {
        // Full paths are compared case-insensitively with trailing separators trimmed, so
        // "C:\MT5\" matches "C:\MT5"; the first matching instance whose FilesDir exists wins.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));
        foreach (var inst in Mt5InstanceScanner.Scan())
        {
            if (!string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(inst.InstallDir)),
                    normalized,
                    StringComparison.OrdinalIgnoreCase))
                continue;
            if (Directory.Exists(inst.FilesDir))
                return inst.FilesDir;
        }

        return null;
    }

    private static string? AutoDetectByStatus()
    {
        // Keeps the instance whose status.json has the latest modification time; the strict
        // comparison keeps the earlier one on ties, and instances without status.json or mtime are
        // skipped. Returns null when none qualify.
        DateTime best = DateTime.MinValue;
        string? bestPath = null;
        foreach (var inst in Mt5InstanceScanner.Scan())
        {
            if (!inst.HasStatusJson) continue;
            if (inst.StatusMtime is not { } m) continue;
            if (m <= best) continue;
            best = m;
            bestPath = inst.FilesDir;
        }
        return bestPath;
    }

    /// <summary>数据目录 Profiles/Templates 下的模板名（不含 .tpl）。</summary>
    public IReadOnlyList<string> ListTemplates()
    {
        // Only available in file mode; any exception during listing yields an empty list.
        if (Mcp is not null || string.IsNullOrWhiteSpace(FilesDir)) return [];
        try
        {
            // The parent of FilesDir is used as the root: "X\MQL5\Files" gives "X\MQL5", so
            // templates are read from "X\MQL5\Profiles\Templates".
            var dataRoot = Path.GetDirectoryName(FilesDir);
            if (dataRoot is null) return [];
            var dir = Path.Combine(dataRoot, "Profiles", "Templates");
            if (!Directory.Exists(dir)) return [];
            // Names without extension, blanks dropped, sorted case-insensitively.
            return Directory.EnumerateFiles(dir, "*.tpl")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList()!;
        }
        catch { return []; }
    }

    /// <summary>
    /// These paths require FilesDir to be non-null; Path.Combine throws on null.
    /// </summary>
    public string StatusPath => Path.Combine(FilesDir!, "status.json");
    public string TradeFailurePath => Path.Combine(FilesDir!, "tradeFaild.flag");
    public string QueryFlagPath => Path.Combine(FilesDir!, "query.flag");
    public string QueryResultPath => Path.Combine(FilesDir!, "query.result.json");

    public async Task<QueryResultPayload?> QueryClosedAsync(
        IReadOnlyList<long> tickets, TimeSpan timeout, CancellationToken ct)
    {
        // An empty ticket list returns null without touching MCP or disk.
        if (tickets.Count == 0) return null;
        if (Mcp is { } mcp)
        {
            if (!mcp.IsConnected) return null;
            // The linked source lets either the timeout or the caller cancel. A timeout-caused
            // cancellation returns null, while the caller's own cancellation escapes the filter
            // and propagates.
            using var mcpDeadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            mcpDeadline.CancelAfter(timeout);
            try
            {
                return await mcp.ReadAsync(
                    (client, token) => client.QueryClosedAsync(tickets, 3650, token),
                    mcpDeadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return null;
            }
        }
        if (FilesDir is null) return null;

        var flag = QueryFlagPath;
        var result = QueryResultPath;
        // A stale result is removed before the flag is written so a leftover answer cannot be read
        // as this one; a failed delete is ignored.
        try { if (File.Exists(result)) File.Delete(result); } catch { }

        // Request body is {"tickets":[...]}.
        var request = JsonSerializer.Serialize(
            new { tickets = tickets.ToArray() }, TriggerJsonOptions);
        await File.WriteAllTextAsync(flag, request, new UTF8Encoding(false), ct)
            .ConfigureAwait(false);

        // The terminal signals completion by deleting the flag, which is polled every 200 ms. Past
        // the deadline the method returns null and leaves the flag in place.
        var deadline = DateTime.UtcNow + timeout;
        while (File.Exists(flag))
        {
            if (DateTime.UtcNow > deadline) return null;
            await Task.Delay(200, ct).ConfigureAwait(false);
        }

        // The flag is gone but no result was written, so the answer is null.
        if (!File.Exists(result)) return null;
        try
        {
            // ReadWrite sharing allows opening while the writer may still hold the file.
            using var fs = new FileStream(result, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            var json = await sr.ReadToEndAsync(ct).ConfigureAwait(false);
            // Blank content, or any read or deserialize error via the catch, gives null.
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonSerializer.Deserialize<QueryResultPayload>(json);
        }
        catch
        {
            return null;
        }
        finally
        {
            // Always removes the result so the next query starts clean.
            try { if (File.Exists(result)) File.Delete(result); } catch { }
        }
    }

    /// <summary>
    /// RequestBarsReplyAsync builds these same two names itself from its filesDir argument.
    /// </summary>
    public string BarsFlagPath => Path.Combine(FilesDir!, "bars.flag");
    public string BarsResultPath => Path.Combine(FilesDir!, "bars.json");

    /// <summary>
    /// Static, so it is shared by all bridges in the process: one single-slot semaphore per
    /// normalized directory. All requests there share bars.flag and bars.json, so only one may be
    /// in flight. Keys compare case-insensitively.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim>
        BarsGates = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions TriggerJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
    };

    /// <summary>
    /// Uses the current FilesDir with lenient parsing. Listed failures, including timeout
    /// cancellation, become null, but cancellation by the caller's own token is rethrown by the
    /// first filter.
    /// </summary>
    public async Task<BarsPayload?> RequestBarsAsync(
            string timeframe, int count, TimeSpan timeout, CancellationToken ct)
    {
        var filesDir = FilesDir;
        if (filesDir is null || string.IsNullOrWhiteSpace(timeframe) || count <= 0) return null;
        try
        {
            return Mcp is not null
                ? await RequestMcpBarsAsync(filesDir, timeframe, count, timeout, ct).ConfigureAwait(false)
                : await RequestBarsCoreAsync(filesDir, timeframe, count, timeout, strict: false, ct)
                    .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or JsonException or OperationCanceledException) { return null; }
    }

    /// <summary>
    /// Unlike RequestBarsAsync, the caller supplies the directory, parsing is strict, and failures
    /// propagate.
    /// </summary>
    public Task<BarsPayload?> RequestAnalysisBarsAsync(
        string filesDir, string timeframe, int count, TimeSpan timeout, CancellationToken ct) =>
        Mcp is not null
            ? RequestMcpBarsAsync(filesDir, timeframe, count, timeout, ct)
            : RequestBarsCoreAsync(filesDir, timeframe, count, timeout, strict: true, ct);

    private static async Task<BarsPayload?> RequestBarsCoreAsync(
        string filesDir, string timeframe, int count, TimeSpan timeout,
        bool strict, CancellationToken ct)
    {
        return await RequestBarsReplyAsync(
                filesDir, timeframe, count, timeout, root =>
                {
                    // Parses the raw reply and rejects a null payload or a timeframe differing
                    // from the request (case-insensitive); these exceptions leave
                    // RequestBarsReplyAsync.
                    var payload = BarsPayloadParser.Parse(root.GetRawText(), strict);
                    if (payload == null) throw new InvalidOperationException($"{timeframe} EA 返回非法 K 线数据");
                    if (!string.Equals(payload.Timeframe, timeframe, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"{timeframe} EA 返回周期不匹配");
                    return payload;
                }, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Requests timeframe "ALL" in one reply in file mode; in MCP mode each timeframe is fetched
    /// separately.
    /// </summary>
    public Task<RecentBarsPayload?> RequestRecentBarsAsync(
        string filesDir, int count, TimeSpan timeout, CancellationToken ct)
        => Mcp is not null
            ? RequestMcpRecentBarsAsync(filesDir, count, timeout, ct)
            : RequestBarsReplyAsync(
                filesDir, "ALL", count, timeout,
                root => BarsPayloadParser.ParseRecent(root, DateTime.UtcNow) ??
                        throw new InvalidOperationException("EA 返回非法多周期 K 线数据"),
                ct);

    public Task<BarsPayload?> RequestHistoryBarsAsync(
        string filesDir, string timeframe, long before, int count,
        TimeSpan timeout, CancellationToken ct) =>
        Mcp is not null
            ? RequestMcpBarsAsync(filesDir, timeframe, count, timeout, ct, before)
            : RequestBarsReplyAsync(
                filesDir, timeframe, count, timeout, root =>
                {
                    // before is echoed back by a supporting reply. A mismatched BeforeOpenTime or
                    // a missing HasMore is treated as a terminal-side program without segmented
                    // history, and a non-null Error becomes the exception message.
                    var payload = BarsPayloadParser.Parse(root.GetRawText(), strict: true)
                        ?? throw new InvalidOperationException("EA 返回非法历史 K 线数据");
                    if (payload.Error != null)
                        throw new InvalidOperationException(payload.Error);
                    if (payload.BeforeOpenTime != before || payload.HasMore is null)
                        throw new InvalidOperationException("EA 不支持历史分段补抓，请更新 EA 后重试");
                    return payload;
                }, ct,
                before);

    private async Task<BarsPayload?> RequestMcpBarsAsync(
        string connectionId, string timeframe, int count, TimeSpan timeout,
        CancellationToken ct, long? before = null)
    {
        var mcp = Mcp ?? throw new InvalidOperationException("MCP 未配置");
        // The connectionId must still equal the live ConnectionId (ordinal). This rejects a
        // request built from a FilesDir read before a reconnect, along with unknown timeframes and
        // non-positive counts.
        if (!mcp.IsConnected || !string.Equals(connectionId, mcp.ConnectionId, StringComparison.Ordinal) ||
            !BarWindow.IsKnown(timeframe) || count <= 0)
            throw new InvalidOperationException("MT5 连接或 K 线请求无效");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        return await mcp.ReadAsync(async (client, token) =>
        {
            // The login is read first and compared with the snapshot at the end, so bars fetched
            // while the account switched are rejected.
            var account = await client.GetAccountLoginAsync(token).ConfigureAwait(false);
            var symbol = client.Symbol;
            var symbols = await client.GetSymbolsAsync(symbol, token).ConfigureAwait(false);
            var symbolInfo = symbols.FirstOrDefault(row => row.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("MT5 品种信息不可用");
            // before is Unix seconds; with it the window ends at that time, otherwise at the
            // broker's current time.
            var brokerTime = before.HasValue
                ? DateTime.UnixEpoch.AddSeconds(before.Value)
                : await client.GetBrokerNowAsync(token).ConfigureAwait(false);
            var range = BarWindow.ForCount(brokerTime, timeframe, count);
            var to = before.HasValue ? brokerTime : range.To;
            var countLimit = BarWindow.LimitForRange(range.From, to, timeframe);
            // Keeps only rows strictly older than before, keeps the last row per OpenTime, sorts,
            // then keeps the newest count. Example: count 3, before 40, times 10,20,20,30,40 →
            // 10,20,30.
            var mapped = (await client.GetChartHistoryAsync(
                    symbol, timeframe, range.From, to, countLimit, token).ConfigureAwait(false))
                .Where(row => !before.HasValue || row.OpenTime < before.Value)
                .GroupBy(row => row.OpenTime)
                .Select(group => group.Last())
                .OrderBy(row => row.OpenTime)
                .TakeLast(count)
                .Select(row => new Bar(
                    row.OpenTime, row.Open, row.High, row.Low,
                    row.Close, row.TickVolume))
                .ToArray();
            // An empty page is an error only for recent bars; for history it is valid and simply
            // reports no more.
            if (!before.HasValue && mapped.Length == 0)
                throw new InvalidOperationException($"MT5 未返回 {timeframe} K 线");
            if (account <= 0 || account != mcp.Snapshot?.Account.Login)
                throw new InvalidOperationException("MT5 账户已改变");
            // HasMore is set only for history requests and is true when a full page came back:
            // count 200 returning 200 gives true, 150 gives false.
            return new BarsPayload
            {
                Mt5Account = account, Symbol = symbol, Timeframe = timeframe,
                Digits = symbolInfo.Digits, BeforeOpenTime = before,
                HasMore = before.HasValue ? mapped.Length == count : null,
                Bars = mapped
            };
        }, deadline.Token).ConfigureAwait(false);
    }

    private async Task<RecentBarsPayload?> RequestMcpRecentBarsAsync(
        string connectionId, int count, TimeSpan timeout, CancellationToken ct)
    {
        var frames = new List<BarsPayload>();
        // Timeframes are fetched one after another; a failure in any throws.
        foreach (var timeframe in MarketBarTimeframes.All)
            frames.Add((await RequestMcpBarsAsync(connectionId, timeframe, count, timeout, ct).ConfigureAwait(false))!);
        var mcp = Mcp;
        // Rechecked after all fetches so frames from a replaced connection are not combined; the
        // account comes from the first frame.
        if (mcp is null || !mcp.IsConnected || connectionId != mcp.ConnectionId)
            throw new InvalidOperationException("MT5 连接已改变");
        return new RecentBarsPayload(frames[0].Mt5Account, frames, null);
    }

    /// <summary>
    /// Protocol: take the directory gate, empty bars.json, and publish the request atomically as
    /// bars.flag. Then poll bars.json until it parses with this requestId, delete the flag, parse,
    /// and delete the reply if it is still ours.
    /// </summary>
    private static async Task<T?> RequestBarsReplyAsync<T>(
        string filesDir, string timeframe, int count, TimeSpan timeout,
        Func<JsonElement, T> parse, CancellationToken ct,
        long? beforeOpenTime = null)
    {
        var gate = BarsGates.GetOrAdd(NormalizeBarsGateIdentity(filesDir), _ => new SemaphoreSlim(1, 1));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var linkedCt = linked.Token;
        // The wait honors cancellation, so a cancelled caller never holds the gate.
        await gate.WaitAsync(linkedCt).ConfigureAwait(false);
        try
        {
        var flag = Path.Combine(filesDir, "bars.flag");
        var result = Path.Combine(filesDir, "bars.json");
        // A GUID in "N" form, 32 hex digits, correlates the reply with this request.
        var requestId = Guid.NewGuid().ToString("N");
        // Process id plus request id keep temp names unique across processes sharing the
        // directory.
        var tempPath = Path.Combine(filesDir,
            $"bars.flag.{Environment.ProcessId}.{requestId}.tmp");

        try
        {
        // Clears a bars.flag left by an abandoned request, but only if it is at least one minute
        // old.
        TryDeleteAbandonedBarsFlag(flag);
        // FileMode.Create truncates bars.json, so an earlier reply cannot match. The empty file
        // fails JSON parsing and the loop keeps waiting.
        new FileStream(result, FileMode.Create,
            FileAccess.Write, FileShare.Read | FileShare.Delete).Dispose();

        var request = JsonSerializer.Serialize(
            beforeOpenTime.HasValue
                ? new BarsQueryPayload(requestId, timeframe, count, beforeOpenTime.Value)
                : new BarsQueryPayload(requestId, timeframe, count),
            TriggerJsonOptions);
        await File.WriteAllTextAsync(tempPath, request, new UTF8Encoding(false), ct)
            .ConfigureAwait(false);
        // Renaming a fully written temp file means the terminal never sees a half-written flag. If
        // a bars.flag still exists, Move throws an IOException that propagates.
        File.Move(tempPath, flag);

        var deadline = DateTime.UtcNow + timeout;
        JsonElement? envelope = null;
        while (true)
        {
            // A timeout returns null; the finally blocks still remove our flag and temp file.
            if (DateTime.UtcNow > deadline) return default;
            try
            {
                // A partly written file, a parse error, or another request's id all land in the
                // catch and retry after 200 ms. Clone keeps the data after the document is
                // disposed.
                using var fs = new FileStream(result, FileMode.Open,
                    FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                using var doc = JsonDocument.Parse(fs);
                if (!doc.RootElement.TryGetProperty("requestId", out var id) ||
                    id.ValueKind != JsonValueKind.String ||
                    id.GetString() != requestId) throw new InvalidOperationException("K 线 requestId 不匹配");
                envelope = doc.RootElement.Clone();
                break;
            }
            catch (Exception ex) when (ex is IOException or JsonException
                                             or ArgumentException or InvalidOperationException)
            {
                await Task.Delay(200, ct).ConfigureAwait(false);
            }
        }

        // The flag is deleted only after a matching reply, before parsing.
        File.Delete(flag);
        // If parse throws, the reply file is not removed here.
        var parsed = parse(envelope!.Value);
        // Deletes bars.json only if it still carries this requestId.
        DeleteOwnedBarsFile(result, requestId);
        return parsed;
        }
        finally
        {
            // On every exit a remaining flag is deleted only if it holds our requestId, so a newer
            // request's flag survives. The temp file is removed if the rename never happened.
            try { if (File.Exists(flag)) DeleteOwnedBarsFile(flag, requestId); } catch { }
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Example: "C:\MT5\Files\" and "c:\mt5\files" map to the same gate, given the case-insensitive
    /// dictionary.
    /// </summary>
    private static string NormalizeBarsGateIdentity(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static readonly TimeSpan AbandonedBarsRequestAge = TimeSpan.FromMinutes(1);

    private static void TryDeleteAbandonedBarsFlag(string path)
    {
        try
        {
            // For a missing file GetLastWriteTimeUtc reports a very old time, so the open below is
            // tried and its FileNotFoundException, an IOException, is swallowed.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < AbandonedBarsRequestAge)
                return;
            // The age is rechecked through a handle that shares only Delete, so the file checked
            // is the one deleted and no one else can open it for reading or writing meanwhile.
            using var handle = new FileStream(path, FileMode.Open,
                FileAccess.ReadWrite, FileShare.Delete);
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(handle.SafeFileHandle) >= AbandonedBarsRequestAge)
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void DeleteOwnedBarsFile(string path, string requestId)
    {
        try
        {
            // Deleting while this handle is open works because the handle allows FileShare.Delete;
            // any IO, access or JSON error leaves the file alone.
            using var handle = new FileStream(path, FileMode.Open,
                FileAccess.ReadWrite, FileShare.Delete);
            using var doc = JsonDocument.Parse(handle);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("requestId", out var id) &&
                id.ValueKind == JsonValueKind.String &&
                id.GetString() == requestId)
                File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    public async Task<IReadOnlyList<BitmapFrame>> RequestCaptureAsync(
        string timeframes, string template, TimeSpan timeout, CancellationToken ct)
    {
        // MCP mode renders charts locally from 200 bars per timeframe and does not use template;
        // file mode asks the terminal for screenshots.
        if (Mcp is { } mcp)
        {
            var connectionId = mcp.ConnectionId ?? throw new InvalidOperationException("MT5 MCP 未连接");
            var mcpFrames = new List<BitmapFrame>();
            // Comma-separated with blanks dropped: "H1, M15,," yields H1 and M15.
            foreach (var timeframe in timeframes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var payload = await RequestMcpBarsAsync(connectionId, timeframe, 200, timeout, ct)
                    .ConfigureAwait(false);
                // WPF rendering must run on the UI thread; Freeze lets the bitmap be used from
                // other threads.
                var dispatcher = Application.Current?.Dispatcher
                    ?? throw new InvalidOperationException("图表渲染需要应用 UI 线程");
                var rendered = await dispatcher.InvokeAsync(() =>
                {
                    var bitmap = BitmapFrame.Create(ChartSnapshot.Render(
                        payload!.Bars, 0, payload.Bars.Count, payload.Digits,
                        new ChartLineOptions(false, false, false, false, false, false), Brushes.Black, 1600, 900,
                        null, $"{payload.Symbol} {timeframe}"));
                    bitmap.Freeze();
                    return bitmap;
                });
                mcpFrames.Add(rendered);
            }

            // No timeframes at all throws instead of returning an empty list.
            return mcpFrames.Count == 0
                ? throw new InvalidOperationException("未选择 K 线周期")
                : mcpFrames;
        }

        if (FilesDir is null) throw new InvalidOperationException("MT5 Files 目录未检测到");

        // 清理旧截图，删除失败时忽略
        foreach (var old in Directory.EnumerateFiles(FilesDir, "screenshot_*.png"))
            try { File.Delete(old); } catch { }

        var trigger = Path.Combine(FilesDir, "getData.flag");
        // Null arguments are sent as empty strings.
        var content = JsonSerializer.Serialize(new { timeframes = timeframes ?? "", template = template ?? "" },
                                               TriggerJsonOptions);
        await File.WriteAllTextAsync(trigger, content, new UTF8Encoding(false), ct).ConfigureAwait(false);
        var deadline = DateTime.UtcNow + timeout;
        // The terminal deletes getData.flag when the screenshots are written; exceeding the
        // timeout throws.
        while (File.Exists(trigger))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("等待 EA 删除 getData.flag 超时");
            await Task.Delay(200, ct).ConfigureAwait(false);
        }

        // 按文件名中的数字排序，保证截图顺序稳定
        var files = Directory.EnumerateFiles(FilesDir, "screenshot_*.png")
            .OrderBy(p => ExtractIndex(p))
            .ToList();
        // The flag was consumed but no screenshot exists, which throws.
        if (files.Count == 0) throw new InvalidOperationException("EA 未生成截图");

        var frames = new List<BitmapFrame>(files.Count);
        foreach (var f in files)
        {
            using var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // OnLoad decodes the pixels immediately so the stream can be closed after creation.
            var bmp = BitmapFrame.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            bmp.Freeze();
            frames.Add(bmp);
        }
        return frames;
    }

    private static int ExtractIndex(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // All digits in the name are joined: "screenshot_3" gives 3 and "screenshot_H1_2" gives
        // 12. No digits or an overflowing value gives int.MaxValue, which sorts last.
        var digits = new string(name.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var n) ? n : int.MaxValue;
    }
}
