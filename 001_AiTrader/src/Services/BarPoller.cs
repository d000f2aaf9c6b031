/*
 * Polls ServerMarketCache on a one-second background DispatcherTimer and publishes the latest bars
 * for the current symbol and timeframe. Each cycle reads the current batch and fetches up to 3000
 * bars. When the bid or ask changes it raises QuoteUpdated, and when the snapshot differs from the
 * last one published it raises Updated. With an Mt5Bridge, it captures the MCP connection id,
 * account and symbol before reading and checks them again after. It retries once if the batch or
 * connection moved, so a published snapshot never mixes two identities. Any mismatch with the
 * selected symbol or connection publishes an empty snapshot, which also resets all dedup state.
 */
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services.Mcp;
using System.Text.Json;
using System.Windows.Threading;
using AiTrader.Services.Data;

namespace AiTrader.Services;

/// <summary>
/// An empty Bars list is the "no data" signal that PublishEmpty sends.
/// </summary>
public sealed record BarsUpdate(string Symbol, string Timeframe, int Digits, IReadOnlyList<Bar> Bars,
    string SourceId = "", DateTime? CapturedAtUtc = null, string SourceSymbol = "");

/// <summary>
/// 定时轮询 MCP 本地缓存，向 UI 推送最近 N 根 K 线快照。
/// </summary>
public sealed class BarPoller
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// This caps how many of the newest bars are requested per refresh.
    /// </summary>
    private const int ReadBackBars = 3000;

    private readonly ServerMarketCache _cache;
    private readonly CurrentMarketSymbol? _currentSymbol;
    private readonly Mt5Bridge? _bridge;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// This is a re-entrancy guard: an event handler that calls RefreshNow or SetTimeframe returns
    /// immediately instead of nesting a second read.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// These fields form the dedup key: the last published batch id, symbol, timeframe, bar count
    /// and first and last open times. When all of them match, Updated is skipped.
    /// </summary>
    private string? _lastBatchId;
    private string _lastRequestedSymbol = "";
    private string _lastPublishedTimeframe = "";
    private int _lastPublishedBarsCount;
    private long _lastPublishedFirstOpenTime;
    private long _lastPublishedLastOpenTime;
    /// <summary>
    /// This holds the last quote sent through QuoteUpdated; it is compared only by bid and ask.
    /// </summary>
    private MarketQuoteDto? _lastQuote;

    public string Timeframe { get; private set; } = "H1";
    public string Symbol { get; private set; } = "";
    public int Digits { get; private set; } = 2;
    public string SourceId { get; private set; } = "";
    public string SourceSymbol { get; private set; } = "";
    public DateTime? CapturedAtUtc { get; private set; }
    public AnalysisIdentity? TradingIdentity { get; private set; }

    /// <summary>
    /// 读取器引用，便于 VM 通过 GetBarsBefore 实现横向滚动历史分页加载。
    /// </summary>
    public ServerMarketCache Repository => _cache;

    public event Action<BarsUpdate>? Updated;
    public event Action<MarketQuoteDto>? QuoteUpdated;
    public event Action<string>? Error;

    public BarPoller(ServerMarketCache cache)
    {
        _cache = cache;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = Interval };
        _timer.Tick += (_, _) => Refresh();
    }

    /// <summary>
    /// Symbol starts from the current value, so the first Start reads the right symbol before any
    /// Changed event fires.
    /// </summary>
    public BarPoller(ServerMarketCache cache, CurrentMarketSymbol currentSymbol, Mt5Bridge? bridge = null) : this(cache)
    {
        _bridge = bridge;
        _currentSymbol = currentSymbol;
        _currentSymbol.Changed += SetSymbol;
        Symbol = currentSymbol.Value ?? "";
    }

    public BarPoller(Mt5Bridge bridge, BarRepository repository)
        : this(new ServerMarketCache(null, null))
    {
    }

    /// <summary>
    /// Start refreshes at once instead of waiting for the first one-second tick.
    /// </summary>
    public void Start()
    {
        _timer.Start();
        Refresh();
    }

    public void Stop() => _timer.Stop();

    /// <summary>
    /// 外部在同一品种 K 线落盘后立即触发刷新。
    /// 绕过计时器间隔做一次确定性重算，让缓存覆盖时在手动操作场景下也能立即可见。
    /// 复用 _busy 重入保护，避免重叠的读取交错。
    /// </summary>
    public void RefreshNow() => Refresh();

    public void SetTimeframe(string timeframe)
    {
        // Blank input is ignored. Because the value is uppercased before comparing, "h1" while on
        // "H1" changes nothing.
        if (string.IsNullOrWhiteSpace(timeframe)) return;
        string tf = timeframe.ToUpperInvariant();
        if (string.Equals(tf, Timeframe, StringComparison.Ordinal)) return;
        Timeframe = tf;
        // Clearing the published timeframe keeps the next Refresh from matching the dedup key on
        // timeframe.
        _lastPublishedTimeframe = "";
        Refresh();
        // 将下一个轮询周期重置为现在,避免旧计时器延续、
        // 紧接着又触发一次读取。
        _timer.Stop();
        _timer.Start();
    }

    private void Refresh()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            string? symbol = _currentSymbol?.Value;
            // While a symbol source is attached but nothing is selected, nothing is read or
            // published. Without a symbol source, symbol is null and the cache's default batch is
            // used.
            if (_currentSymbol is not null && string.IsNullOrWhiteSpace(symbol))
                return;

            // Identity can move during a poll cycle. Capture it before reading,
            // validate the batch/identity pair, and retry once so Identity and
            // the chart never see a read-time A + publish-time B mixture.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // There are at most two attempts. If both see a moved batch or connection, nothing
                // is published and the next tick tries again.
                var connection = _bridge?.Mcp;
                // The identity exists only when MCP is connected and has both a connection id and
                // a status snapshot.
                string? startConnectionId = connection?.IsConnected == true ? connection.ConnectionId : null;
                var statusBefore = connection?.Snapshot;
                var identityBefore = connection?.IsConnected == true && startConnectionId is not null &&
                                     statusBefore is not null
                    ? new AnalysisIdentity(statusBefore.Account.Login, statusBefore.Symbol,
                        startConnectionId)
                    : null;
                // If MCP reports a different symbol from the selected one, the chart is cleared
                // rather than showing another symbol's bars.
                if (identityBefore is not null && symbol is not null &&
                    !string.Equals(identityBefore.Symbol, symbol, StringComparison.Ordinal))
                {
                    PublishEmpty(symbol);
                    return;
                }

                MarketBarBatchDto? batch = symbol is null ? _cache.ReadBatch() : _cache.ReadBatch(symbol);
                if (_bridge is not null && batch is not null)
                {
                    // The batch must agree with the connection state. An mcp-local batch needs a
                    // connected MCP and a BatchId prefixed with "connectionId:", and a non-MCP
                    // batch is rejected while connected. Example: with connection "c7", batch
                    // "c7:42" passes and "c6:40" clears the chart.
                    bool batchIsMcp = batch.SourceId == "mcp-local";
                    if (batchIsMcp != (_bridge.Mcp?.IsConnected ?? false) ||
                        (batchIsMcp && !batch.BatchId.StartsWith(_bridge.Mcp!.ConnectionId + ":", StringComparison.Ordinal)))
                    {
                        // Reject batches that do not match the current MCP
                        // connection before they can reach the chart.
                        PublishEmpty(symbol ?? batch.Symbol);
                        return;
                    }
                }
                if (batch is null)
                {
                    // With no batch, the chart is cleared only when a symbol is selected.
                    if (symbol is not null) PublishEmpty(symbol);
                    return;
                }

                // Non-MCP sources fall back from M1 to M5.
                if (Timeframe == "M1" && batch.SourceId != "mcp-local")
                    Timeframe = "M5";

                // want is taken after the M1 to M5 fallback, and that fallback stays in Timeframe
                // until SetTimeframe changes it.
                string want = Timeframe;
                string wantSymbol = symbol ?? batch.Symbol;
                var tail = _cache.GetBars(wantSymbol, want, ReadBackBars);
                // Re-reading after GetBars detects a batch replaced during the read; tail could
                // belong to the new batch, so the loop retries.
                MarketBarBatchDto? batchAfter = symbol is null ? _cache.ReadBatch() : _cache.ReadBatch(symbol);
                if (batchAfter is null || !string.Equals(batch.BatchId, batchAfter.BatchId, StringComparison.Ordinal))
                    continue;
                var connectionAfter = _bridge?.Mcp;
                // A reconnect during the read changes the connection id and forces a retry.
                if (connectionAfter?.IsConnected == true && connectionAfter.ConnectionId != startConnectionId)
                    continue;
                if (batch.SourceId == "mcp-local")
                {
                    // The identity's FilesDir holds startConnectionId, so this checks the re-read
                    // batch against the connection captured before reading.
                    if (identityBefore is null ||
                        !batchAfter.BatchId.StartsWith(identityBefore.FilesDir + ":", StringComparison.Ordinal))
                        continue;
                    StatusSnapshot? statusAfter = connectionAfter?.Snapshot;
                    if (statusAfter is null || statusAfter.Account.Login != identityBefore.Mt5Account ||
                        !string.Equals(statusAfter.Symbol, identityBefore.Symbol, StringComparison.Ordinal))
                        continue;
                }

                // Quotes are published before the dedup check and even when tail is empty, so
                // prices update while the bars stay the same.
                if (!SameBidAsk(_lastQuote, batchAfter.Quote))
                {
                    _lastQuote = batchAfter.Quote;
                    QuoteUpdated?.Invoke(_lastQuote);
                }

                // An empty tail returns without publishing or clearing, so the previous chart
                // stays.
                if (tail.Count == 0) return;
                // A new bar changes the count or the last open time, so it passes this check and
                // is published.
                if (string.Equals(_lastBatchId, batchAfter.BatchId, StringComparison.Ordinal) &&
                    string.Equals(_lastRequestedSymbol, wantSymbol, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(_lastPublishedTimeframe, want, StringComparison.OrdinalIgnoreCase) &&
                    _lastPublishedBarsCount == tail.Count &&
                    _lastPublishedFirstOpenTime == tail[0].OpenTime &&
                    _lastPublishedLastOpenTime == tail[^1].OpenTime)
                    return;

                Symbol = wantSymbol;
                Digits = batch.Digits;
                SourceId = batch.SourceId;
                SourceSymbol = batch.Symbol;
                CapturedAtUtc = batch.CapturedToUtc;
                TradingIdentity = batch.SourceId == "mcp-local" ? identityBefore : null;
                // Properties are set before Updated so handlers read the new values. The dedup key
                // is stored only after Updated returns, so a throwing handler leads to a republish
                // on the next tick.
                Updated?.Invoke(new BarsUpdate(Symbol, want, Digits, tail, SourceId, CapturedAtUtc, SourceSymbol));
                _lastBatchId = batchAfter.BatchId;
                _lastRequestedSymbol = wantSymbol;
                _lastPublishedTimeframe = want;
                _lastPublishedBarsCount = tail.Count;
                _lastPublishedFirstOpenTime = tail[0].OpenTime;
                _lastPublishedLastOpenTime = tail[^1].OpenTime;
                return;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from cache reads or event handlers are reported through Error instead of
            // reaching the dispatcher.
            Error?.Invoke("K 线缓存读取失败: " + ex.Message);
        }
        finally
        {
            // Releasing the guard in finally means an early return or exception never leaves
            // polling blocked.
            _busy = false;
        }
    }

    private void SetSymbol(string? symbol)
    {
        // A null symbol clears the chart at once without reading the cache.
        Symbol = symbol ?? "";
        if (symbol is null)
        {
            PublishEmpty("");
            return;
        }
        Refresh();
    }

    private void PublishEmpty(string symbol)
    {
        Symbol = symbol;
        _lastBatchId = null;
        _lastPublishedBarsCount = 0;
        _lastPublishedFirstOpenTime = 0;
        _lastPublishedLastOpenTime = 0;
        _lastQuote = null;
        _lastRequestedSymbol = "";
        _lastPublishedTimeframe = "";
        Digits = 2;
        SourceId = "";
        SourceSymbol = "";
        CapturedAtUtc = null;
        TradingIdentity = null;
        // Handlers receive null here to mean there is no current quote.
        QuoteUpdated?.Invoke(null!);
        Updated?.Invoke(new BarsUpdate(symbol, Timeframe, Digits, Array.Empty<Bar>()));
    }

    /// <summary>
    /// Two nulls are equal and one null is unequal. Otherwise only Bid and Ask are compared, and
    /// ATR and times are ignored.
    /// </summary>
    private static bool SameBidAsk(MarketQuoteDto? left, MarketQuoteDto? right)
        => left is null && right is null || left is not null && right is not null &&
           left.Bid == right.Bid && left.Ask == right.Ask;
}
