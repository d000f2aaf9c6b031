/*
 * Fetches the broker's symbol table and caches it together with the identity it was fetched under,
 * meaning the MT5 account and the files directory. With an MCP client, the table comes from the
 * client. Otherwise RequestAsync deletes any old result, writes a flag file and polls for the EA's
 * result file. A semaphore lets only one request run at a time, so flag and result files and
 * Cached are never handled by two requests at once. GetPoint only uses Cached when the cached,
 * requested and current identities share a source, and clears the cache when the current source
 * changed.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using AiTrader.Models;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

/// <summary>
/// 点"获取品种"：写 flag 文件，等 EA 把品种表 symbols.json 写回。
/// </summary>
public sealed class SymbolTablePoller
{
    private const string FlagName = "symbols.flag";
    private const string ResultName = "symbols.json";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// With a 10-second timeout this gives about 50 checks.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

    private readonly Mt5Bridge _bridge;
    /// <summary>
    /// The default callback returns null. In file mode a fetched table is then cached without an
    /// identity, so GetPoint never uses it.
    /// </summary>
    private readonly Func<AnalysisIdentity?> _currentIdentity;
    /// <summary>
    /// This is the identity Cached was filled under; null means Cached belongs to no source.
    /// </summary>
    private AnalysisIdentity? _cachedIdentity;
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    public event Action<string>? Log;

    /// <summary>本地最近一次获取到的品种表（设置页的下拉绑定用）。</summary>
    public List<BrokerSymbol> Cached { get; private set; } = new();

    public SymbolTablePoller(Mt5Bridge bridge, Func<AnalysisIdentity?>? currentIdentity = null)
    {
        _bridge = bridge;
        _currentIdentity = currentIdentity ?? (() => null);
    }

    /// <summary>同一次分析身份下按名称取 Cached 里的 point；身份不匹配/缓存空/非法则 null。</summary>
    public double? GetPoint(AnalysisIdentity identity)
    {
        var currentIdentity = _currentIdentity();
        if (_bridge.Mcp is { } mcp)
        {
            // Generation is read before Snapshot and Symbols and compared again afterwards, so a
            // reconnect in between yields null.
            var generation = mcp.Generation;
            var snapshot = mcp.Snapshot;
            var point = mcp.Symbols.FirstOrDefault(s => s.Symbol == identity.Symbol)?.Point;
            // A point is returned only when the connection, account, symbol and current identity
            // all agree and the point is positive and finite.
            return mcp.IsConnected
                && mcp.Generation == generation
                && snapshot is not null
                && mcp.ConnectionId == identity.FilesDir
                && snapshot.Account.Login == identity.Mt5Account
                && snapshot.Symbol == identity.Symbol
                && currentIdentity?.Symbol == identity.Symbol
                && SameSource(identity, currentIdentity)
                && point is { } value && value > 0 && double.IsFinite(value)
                ? value
                : null;
        }
        // When the source changed, the whole cache is discarded, not just this lookup.
        if (!SameSource(_cachedIdentity, currentIdentity))
        {
            Cached = new List<BrokerSymbol>();
            _cachedIdentity = null;
            return null;
        }
        if (!SameSource(identity, _cachedIdentity)) return null;
        var cachedPoint = Cached.FirstOrDefault(s => s.Name == identity.Symbol)?.Point;
        return cachedPoint is { } p && p > 0 && double.IsFinite(p) ? p : null;
    }

    /// <summary>
    /// Sources match when both are present, the accounts are equal and positive, and the full paths
    /// are equal ignoring trailing separators and case. For example, "C:\MT5\Files\" matches
    /// "c:\mt5\files". Account 0 never matches, not even itself.
    /// </summary>
    private static bool SameSource(AnalysisIdentity? a, AnalysisIdentity? b) =>
        a is not null && b is not null
        && a.Mt5Account > 0 && a.Mt5Account == b.Mt5Account
        && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a.FilesDir)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b.FilesDir)), StringComparison.OrdinalIgnoreCase);

    internal async Task<IReadOnlyList<BrokerSymbol>> RequestForCalendarFollowAsync(CancellationToken ct)
    {
        var symbols = await RequestAsync(ct).ConfigureAwait(false);
        // RequestAsync catches cancellation and returns Cached, so cancellation is raised again
        // here.
        ct.ThrowIfCancellationRequested();
        // The market-watch fallback runs only when the main request found nothing and MCP is
        // connected, and its result is not stored in Cached.
        if (symbols.Count > 0 || _bridge.Mcp is not { IsConnected: true } mcp) return symbols;
        var marketWatch = await mcp.ReadAsync(
            static (client, token) => client.GetMarketWatchSymbolsAsync(token), ct).ConfigureAwait(false);
        return marketWatch.Select(ToBrokerSymbol).ToArray();
    }

    private static BrokerSymbol ToBrokerSymbol(Mt5McpClient.SymbolInfo symbol) => new()
    {
        Name = symbol.Symbol,
        Digits = symbol.Digits,
        Point = symbol.Point,
        VolumeMin = symbol.VolumeMin,
        VolumeMax = symbol.VolumeMax,
        VolumeStep = symbol.VolumeStep,
        TradeMode = symbol.TradeMode ?? 0
    };

    /// <summary>写 flag 请求 EA 导出品种表，轮询结果文件（约 10 秒超时）。</summary>
    public async Task<List<BrokerSymbol>> RequestAsync(CancellationToken ct = default)
    {
        // The wait is outside the try, so a cancelled wait never releases a slot it did not take.
        await _requestGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_bridge.Mcp is { } mcp)
            {
                try
                {
                    // The identity is captured before the await and compared afterwards, so a
                    // switch during the fetch discards the result.
                    var mcpIdentity = _currentIdentity();
                    var symbols = await mcp.ReadAsync(
                        static (client, token) => client.GetSymbolsAsync(null, token), ct)
                        .ConfigureAwait(false);
                    Cached = symbols.Select(ToBrokerSymbol).ToList();
                    if (mcpIdentity is null || !SameSource(mcpIdentity, _currentIdentity()))
                    {
                        Cached = new List<BrokerSymbol>();
                        _cachedIdentity = null;
                        return Cached;
                    }
                    _cachedIdentity = mcpIdentity;
                    return Cached;
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"获取品种表异常: {ex.Message}");
                    Cached = new List<BrokerSymbol>();
                    _cachedIdentity = null;
                    return Cached;
                }
            }
            var identity = _currentIdentity();
            // In file mode, a cache from another source is cleared before any request is made.
            if (!SameSource(identity, _cachedIdentity))
            {
                Cached = new List<BrokerSymbol>();
                _cachedIdentity = null;
            }
            var dir = _bridge.FilesDir;
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                Log?.Invoke("MT5 文件目录未就绪，无法获取品种表");
                return Cached;
            }

            var flagPath = Path.Combine(dir, FlagName);
            var resultPath = Path.Combine(dir, ResultName);

            // 清理旧结果，再写 flag
            if (File.Exists(resultPath)) File.Delete(resultPath);
            await File.WriteAllTextAsync(flagPath, "{}", new UTF8Encoding(false), ct).ConfigureAwait(false);

            var deadline = DateTime.UtcNow + Timeout;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                // The EA signals completion by removing the flag and writing the result, and both
                // are required.
                if (!File.Exists(flagPath) && File.Exists(resultPath)) break;
            }

            // This is rechecked because the loop also ends when the deadline passes.
            if (File.Exists(flagPath) || !File.Exists(resultPath))
            {
                Log?.Invoke("获取品种表超时，请确认 EA 已加载");
                return Cached;
            }

            string json;
            using (var fs = new FileStream(resultPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs)) json = await sr.ReadToEndAsync(ct).ConfigureAwait(false);

            // Invalid JSON throws into the outer catch, which logs and leaves Cached unchanged.
            var table = JsonSerializer.Deserialize<BrokerSymbolTable>(json);
            if (table is null || table.Symbols.Count == 0)
            {
                Log?.Invoke("品种表为空");
                return Cached;
            }
            // This check runs only when an identity was known at the start.
            if (identity is not null && !SameSource(identity, _currentIdentity()))
            {
                Cached = new List<BrokerSymbol>();
                _cachedIdentity = null;
                Log?.Invoke("获取品种表期间 MT5 账户或实例已切换，本次结果已丢弃");
                return Cached;
            }

            Cached = table.Symbols;
            // The identity may be null here, which leaves the table unusable for GetPoint.
            _cachedIdentity = identity;
            Log?.Invoke($"品种表已获取，共 {Cached.Count} 个品种");
            return Cached;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is logged and the current Cached is returned.
            Log?.Invoke($"获取品种表异常: {ex.Message}");
            return Cached;
        }
        finally
        {
            _requestGate.Release();
        }
    }
}
