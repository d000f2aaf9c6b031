/*
 * Keeps the latest per-symbol spread sample for the publishing side, reading quotes through a
 * caller-supplied delegate at most once per 15 minutes. RefreshAsync can be called freely; it
 * returns at once while a read is in flight or before the next due time. A version number ties
 * each read to the current state. Reset bumps the version, clears the snapshot and makes the next
 * call read immediately, and results from a read started before the reset are discarded.
 */
using AiTrader.Models;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

/// <summary>发布端点差采样。每 15 分钟读取一次报价计算各品种点差；读取失败或超时
/// 只等一分钟后重试，保留上一份有效快照。</summary>
public sealed class SignalSpreadSampler
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly TimeProvider _clock;
    private DateTimeOffset _nextRead;
    private int _version;
    /// <summary>
    /// Holds the version of the read in flight, or null when idle, and serves as the overlap guard.
    /// </summary>
    private int? _busyVersion;

    public SignalSpreadSampler(TimeProvider? timeProvider = null)
    {
        _clock = timeProvider ?? TimeProvider.System;
    }

    public CopySymbolSpreadsDto? Snapshot { get; private set; }

    public void Reset()
    {
        _version++;
        _busyVersion = null;
        _nextRead = default;
        Snapshot = null;
    }

    public async Task RefreshAsync(Func<CancellationToken, Task<IReadOnlyList<Mt5McpClient.SymbolInfo>>> read)
    {
        if (_busyVersion.HasValue || _clock.GetUtcNow() < _nextRead) return;
        var version = _version;
        _busyVersion = version;
        // The next due time is set before reading, so a slow or failing read is not repeated on
        // the very next call.
        _nextRead = _clock.GetUtcNow() + Interval;
        try
        {
            // The delegate receives a token that is cancelled after 20 seconds. If the delegate
            // observes it and throws, the one-minute retry path below applies.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var quotes = await read(timeout.Token).ConfigureAwait(true);
            if (version != _version) return; // 账户已切换，旧账户读数不可复用
            var points = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var quote in quotes)
            {
                if (string.IsNullOrWhiteSpace(quote.Symbol)) continue;
                // Quotes without a valid spread are left out. A symbol that repeats in any letter
                // case keeps its last value.
                if (SpreadPoints(quote) is { } value) points[quote.Symbol] = value;
            }
            Snapshot = new CopySymbolSpreadsDto
            {
                SampledAtUtc = _clock.GetUtcNow().UtcDateTime,
                Points = points,
            };
        }
        catch (Exception)
        {
            // 失败后等一分钟再试。
            if (version == _version) _nextRead = _clock.GetUtcNow() + TimeSpan.FromMinutes(1);
        }
        finally
        {
            // After a Reset during the read, _busyVersion no longer equals this version, so the
            // guard for a newer read is left untouched.
            if (_busyVersion == version) _busyVersion = null;
        }
    }

    public static double? SpreadPoints(Mt5McpClient.SymbolInfo quote)
    {
        if (!double.IsFinite(quote.Point) || quote.Point <= 0
            || !double.IsFinite(quote.Bid) || quote.Bid <= 0
            || !double.IsFinite(quote.Ask) || quote.Ask < quote.Bid)
            return null;
        // Example: Ask 2000.35, Bid 2000.12 and Point 0.01 give 23 points. Ask equal to Bid gives
        // 0, and Ask below Bid was already rejected with null.
        var spreadPoints = (quote.Ask - quote.Bid) / quote.Point;
        return double.IsFinite(spreadPoints) ? Math.Round(spreadPoints, 0, MidpointRounding.AwayFromZero) : null;
    }
}
