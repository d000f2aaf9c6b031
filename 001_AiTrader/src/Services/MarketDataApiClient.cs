/*
 * Wraps the server's market-data HTTP endpoints: full snapshots, incremental updates,
 * analysis-schedule checks, source resolution and bar history. Most calls map the caller's symbol
 * to a request symbol, check that the reply names that symbol, and then put the caller's symbol
 * back into RequestedSymbol when the two differ. Two case-insensitive per-symbol caches persist
 * across calls: resolved sources, which IsServerSource reads, and update positions, which
 * GetCurrentOrUpdateAsync uses to follow deltas. A bearer token goes only on the schedule, source
 * and history requests, where a 401 also notifies SessionState before the status is thrown.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AiTrader.Protocol;

namespace AiTrader.Services;

public sealed class MarketDataApiClient : IDisposable
{
    private readonly AppSettings _settings;
    private readonly HttpClient _http;
    /// <summary>
    /// Resolved sources with their UTC fetch time, filled only by ResolveSourceAsync and keyed by
    /// the caller's symbol.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime FetchedAt, MarketSourceDto Source)> _sources =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One symbol's place in the server's update stream: Generation and Revision are sent back to
    /// ask for the next delta, and a null Snapshot forces a full fetch.
    /// </summary>
    private sealed class UpdateState
    {
        public string? Generation { get; set; }
        public long? Revision { get; set; }
        public MarketDataSnapshotDto? Snapshot { get; set; }
    }

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, UpdateState> _updates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A symbol that was never resolved counts as a server source, so only a cached entry with
    /// Supported false returns false; the entry's age is not checked here.
    /// </summary>
    public bool IsServerSource(string symbol)
        => !_sources.TryGetValue(symbol, out var state) || state.Source.Supported;

    public MarketDataApiClient(AppSettings settings)
        : this(settings, ServerApiHttpClient.CreateHandler())
    {
    }

    internal MarketDataApiClient(AppSettings settings, HttpMessageHandler handler)
    {
        _settings = settings;
        // The client owns the handler and disposes it with itself, and a request that takes over
        // 20 seconds is cancelled.
        _http = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(20) };
    }

    public async Task<MarketDataSnapshotDto> GetCurrentAsync(string symbol, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(symbol)) throw new ArgumentException("行情品种不能为空", nameof(symbol));
        return await FetchAsync(symbol, ct).ConfigureAwait(false);
    }

    public async Task<MarketDataUpdateDto> GetUpdatesAsync(string symbol, string? generation, long? revision, CancellationToken ct = default)
    {
        var baseUrl = (_settings.Auth.BaseUrl ?? "").TrimEnd('/');
        var requestSymbol = MarketSymbolCompatibility.RequestSymbol(symbol);
        // With generation "g1" and revision 42 this gives
        // "...updates?symbol=S&generation=g1&revision=42"; a blank generation or null revision is
        // left out, so a fresh state sends only the symbol.
        var url = baseUrl + "/api/market-data/updates?symbol=" + Uri.EscapeDataString(requestSymbol);
        if (!string.IsNullOrWhiteSpace(generation))
            url += "&generation=" + Uri.EscapeDataString(generation);
        if (revision is { } value)
            url += "&revision=" + value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MarketDataUpdateDto>(ct).ConfigureAwait(false)
               ?? throw new InvalidDataException("行情增量响应为空");
    }

    public async Task<MarketDataSnapshotDto> GetCurrentOrUpdateAsync(string symbol, CancellationToken ct = default)
    {
        // The entry is created empty on first use, so the first call always ends in the full-fetch
        // branch because state.Snapshot is null.
        var state = _updates.GetOrAdd(symbol, static _ => new UpdateState());
        try
        {
            var update = await GetUpdatesAsync(symbol, state.Generation, state.Revision, ct).ConfigureAwait(false);
            // A full fetch is used when the server asks for resync, sends no snapshot, there is no
            // local base, the generation changed, or the delta does not start at our revision; for
            // example, local revision 41 and FromRevision 42 is a gap.
            if (update.Resync || update.Snapshot is null || state.Snapshot is null ||
                !string.Equals(state.Generation, update.Generation, StringComparison.Ordinal) ||
                state.Revision != update.FromRevision)
            {
                var fullSnapshot = await FetchAsync(symbol, ct).ConfigureAwait(false);
                // The entry is replaced rather than edited, so the new position comes from the
                // full snapshot and not from the rejected delta.
                _updates[symbol] = new UpdateState
                {
                    Generation = fullSnapshot.Generation,
                    Revision = fullSnapshot.Revision,
                    Snapshot = fullSnapshot
                };
                return fullSnapshot;
            }

            var requestSymbol = MarketSymbolCompatibility.RequestSymbol(symbol);
            // These symbol checks run only on the delta path, after the resync test has passed.
            MarketSymbolCompatibility.EnsureRequestAssociation(requestSymbol, update.RequestedSymbol);
            MarketSymbolCompatibility.EnsureRequestAssociation(requestSymbol, update.Snapshot.RequestedSymbol);
            // The shared state advances only after both symbol checks succeed, so a failed check
            // leaves the old position in place.
            state.Generation = update.Generation;
            state.Revision = update.Revision;
            var updatedSnapshot = string.Equals(requestSymbol, symbol, StringComparison.OrdinalIgnoreCase)
                ? update.Snapshot
                : update.Snapshot with { RequestedSymbol = symbol };
            state.Snapshot = updatedSnapshot;
            return updatedSnapshot;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException)
        {
            // Network, timeout, JSON or empty-reply failures in the delta path fall back to one
            // full fetch with the same token, and any failure from that fetch propagates to the
            // caller.
            var snapshot = await FetchAsync(symbol, ct).ConfigureAwait(false);
            _updates[symbol] = new UpdateState
            {
                Generation = snapshot.Generation,
                Revision = snapshot.Revision,
                Snapshot = snapshot
            };
            return snapshot;
        }
    }

    private async Task<MarketDataSnapshotDto> FetchAsync(string symbol, CancellationToken ct)
    {
        var baseUrl = (_settings.Auth.BaseUrl ?? "").TrimEnd('/');
        var requestSymbol = MarketSymbolCompatibility.RequestSymbol(symbol);
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/market-data/current?symbol=" + Uri.EscapeDataString(requestSymbol));
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var snapshot = await response.Content.ReadFromJsonAsync<MarketDataSnapshotDto>(ct).ConfigureAwait(false)
                       ?? throw new InvalidDataException("行情服务器返回了空响应");
        // Besides the requested symbol, the symbol of the snapshot's batch, when present, is
        // passed to the check.
        MarketSymbolCompatibility.EnsureRequestAssociation(requestSymbol, snapshot.RequestedSymbol, snapshot.Batch?.Symbol);
        return string.Equals(requestSymbol, symbol, StringComparison.OrdinalIgnoreCase)
            ? snapshot
            : snapshot with { RequestedSymbol = symbol };
    }

    public async Task<DateTimeOffset?> EnsureAnalysisScheduleOpenAsync(string symbol, bool localMarket, CancellationToken ct)
    {
        // The raw symbol is sent here without RequestSymbol mapping, and the reply is later
        // compared against it.
        var url = (_settings.Auth.BaseUrl ?? "").TrimEnd('/') + "/api/market-data/analysis-schedule?symbol=" + Uri.EscapeDataString(symbol)
            + (localMarket ? "&localMarket=true" : "");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Auth.Token);
        // The time is taken before sending, so the deadline returned below is measured from the
        // start of the request.
        var requestedAtUtc = DateTimeOffset.UtcNow;
        try
        {
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                SessionState.NotifyUnauthorized("登录已失效，请重新登录");
            response.EnsureSuccessStatusCode();
            var status = await response.Content.ReadFromJsonAsync<AnalysisScheduleStatus>(ct).ConfigureAwait(false);
            // A missing body, an unset check time or a reply for another symbol is treated as the
            // schedule being unavailable.
            if (status is null || status.CheckedAtUtc == default ||
                !string.Equals(status.RequestedSymbol, symbol, StringComparison.OrdinalIgnoreCase))
                throw new AnalysisMarketUnavailableException("服务器分析时段暂不可用，跳过本轮分析");
            if (!status.IsOpen)
                throw new AnalysisMarketUnavailableException("当前不在服务器分析时段，跳过本轮分析");
            // The server's remaining window is moved onto the local clock: checked 10:00, open
            // until 10:30, requested locally at 12:00:05 gives 12:30:05. Null means open with no
            // known end.
            return status.OpenUntilUtc is { } openUntil
                ? requestedAtUtc + (openUntil - status.CheckedAtUtc)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException ||
                                   ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Timeouts are wrapped, but a cancellation through ct is not caught and reaches the
            // caller unchanged.
            throw new AnalysisMarketUnavailableException("服务器分析时段暂不可用，跳过本轮分析", ex);
        }
    }

    /// <summary>仅解析服务器来源并缓存；不访问 current。</summary>
    public async Task<MarketSourceDto> ResolveSourceAsync(string symbol, CancellationToken ct)
    {
        // A source fetched less than 30 seconds ago is fresh; anything older is stale, which
        // triggers a new request.
        if (_sources.TryGetValue(symbol, out var cached) && DateTime.UtcNow - cached.FetchedAt < TimeSpan.FromSeconds(30))
            return cached.Source;
        var baseUrl = (_settings.Auth.BaseUrl ?? "").TrimEnd('/');
        var requestSymbol = MarketSymbolCompatibility.RequestSymbol(symbol);
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            baseUrl + "/api/market-data/source?symbol=" + Uri.EscapeDataString(requestSymbol));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.Auth.Token);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            SessionState.NotifyUnauthorized("登录已失效，请重新登录");
        response.EnsureSuccessStatusCode();
        var source = await response.Content.ReadFromJsonAsync<MarketSourceDto>(ct).ConfigureAwait(false)
                     ?? throw new InvalidDataException("行情来源响应为空");
        // An exact symbol match passes, and a request for XAUUSD also accepts any non-blank reply
        // starting with XAUUSD, such as "XAUUSD.m"; anything else throws.
        if (!string.Equals(source.RequestedSymbol, requestSymbol, StringComparison.OrdinalIgnoreCase) &&
            (!string.Equals(requestSymbol, "XAUUSD", StringComparison.OrdinalIgnoreCase) ||
             string.IsNullOrWhiteSpace(source.RequestedSymbol) ||
             !source.RequestedSymbol.StartsWith("XAUUSD", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("行情来源品种不匹配");
        if (!string.Equals(requestSymbol, symbol, StringComparison.OrdinalIgnoreCase))
            source = source with { RequestedSymbol = symbol };
        // The cache time is taken after the response, and the entry is stored under the caller's
        // symbol.
        _sources[symbol] = (DateTime.UtcNow, source);
        return source;
    }

    public async Task<MarketBarHistoryPageDto> GetHistoryAsync(
        MarketBarBatchDto source, string timeframe, long before, int limit, CancellationToken ct)
    {
        var token = _settings.Auth.Token;
        // Unlike the other methods, this one refuses to send without a token.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("请先登录");
        var baseUrl = (_settings.Auth.BaseUrl ?? "").TrimEnd('/');
        // The batch's own Symbol and SourceId are sent without symbol mapping, and before and
        // limit are formatted invariantly.
        var url = baseUrl + "/api/market-data/history?symbol=" + Uri.EscapeDataString(source.Symbol)
            + "&sourceId=" + Uri.EscapeDataString(source.SourceId)
            + "&timeframe=" + Uri.EscapeDataString(timeframe)
            + "&before=" + before.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "&limit=" + limit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            SessionState.NotifyUnauthorized("登录已失效，请重新登录");
        // A 404 gets its own message because it means the server has no history for this source,
        // not a transport failure.
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new InvalidOperationException("行情服务器暂未提供该来源的历史数据，请更新服务器或检查行情采集状态");
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<MarketBarHistoryPageDto>(ct).ConfigureAwait(false)
            ?? throw new InvalidDataException("行情服务器返回了空历史响应");
        // The page is checked against the requested source, timeframe, cursor and limit before it
        // is returned.
        MarketBarHistoryValidation.Validate(payload, source, timeframe, before, limit);
        return payload;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Deriving from TimeoutException lets a handler for TimeoutException also catch this type.
/// </summary>
public sealed class MarketDataUnavailableException : TimeoutException
{
    public MarketDataUnavailableException(string message) : base(message) { }
}
