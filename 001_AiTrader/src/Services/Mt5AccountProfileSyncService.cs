/*
 * Uploads a connected MT5 account's profile once for each distinct combination of connection and
 * account details. A repeat is skipped while its upload is in flight or after it has succeeded,
 * and after a failure until ten seconds past the attempt's start. The latest attempt is kept in
 * `_attempt` under `_sync`. Dispose detaches the change handler and cancels any upload still
 * running.
 */
using AiTrader.Protocol;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

public sealed class Mt5AccountProfileSyncService : IDisposable
{
    private readonly Func<Mt5AccountProfileSnapshot, CancellationToken, Task<bool>> _upload;
    private readonly TimeProvider _clock;
    private readonly Action _detach;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _sync = new();
    /// <summary>
    /// Holds only the most recent report, so switching to a different key and back counts as new.
    /// </summary>
    private Attempt? _attempt;
    private bool _disposed;

    public Mt5AccountProfileSyncService(
        Func<Mt5AccountProfileSnapshot, CancellationToken, Task<bool>> upload,
        TimeProvider? clock = null)
    {
        _upload = upload;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Reports the connected account's profile on each connection change; repeats are skipped by
    /// <see cref="SyncAsync"/>.
    /// </summary>
    public Mt5AccountProfileSyncService(Mt5McpConnection connection, SyncApiClient api)
        : this(api.UploadMt5AccountProfileAsync)
    {
        // Runs SyncAsync without awaiting it, and only when the connection has an id and a
        // snapshot.
        void OnChanged()
        {
            if (connection.IsConnected && connection.ConnectionId is { } id && connection.Snapshot is { } snapshot)
                _ = SyncAsync(id, snapshot.Account);
        }
        connection.Changed += OnChanged;
        _detach = () => connection.Changed -= OnChanged;
    }

    public async Task SyncAsync(string connectionId, Models.Account account)
    {
        if (account.Login <= 0)
        {
            return;
        }

        // Leverage that is NaN, infinite, zero or negative becomes null in both the key and the
        // upload.
        double? leverage = account.Leverage is { } rawLeverage
            && double.IsFinite(rawLeverage)
            && rawLeverage > 0
            ? rawLeverage
            : null;
        var key = new ReportKey(
            connectionId,
            account.Login,
            NameOrEmpty(account.Broker),
            NameOrEmpty(account.Server),
            TypeOrEmpty(account.Type),
            leverage);
        var now = _clock.GetUtcNow();
        Attempt attempt;
        CancellationToken token;
        lock (_sync)
        {
            // Reads as `_disposed || (same key && (...))`. For example, if an attempt started at
            // 12:00:00 and failed, the same key is skipped at 12:00:05 and retried at 12:00:11.
            if (_disposed || _attempt is { } existing
                && existing.Key == key
                && (existing.Succeeded || existing.InFlight || now < existing.RetryAt))
            {
                return;
            }

            // RetryAt counts from when the attempt starts, not when it fails.
            _attempt = attempt = new Attempt(key, now.AddSeconds(10));
            token = _lifetime.Token;
        }

        var succeeded = false;
        try
        {
            var snapshot = new Mt5AccountProfileSnapshot(
                key.Account,
                key.Broker,
                key.Server,
                now.UtcDateTime,
                key.AccountType,
                key.Leverage);
            // A cancellation raised after Dispose is swallowed below and leaves `succeeded` false;
            // other exceptions still reach the caller.
            succeeded = await _upload(snapshot, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        finally
        {
            // Updates this call's own attempt even if a newer key has replaced `_attempt`, so a
            // replaced attempt does not affect later calls.
            lock (_sync)
            {
                attempt.Succeeded = succeeded;
                attempt.InFlight = false;
            }
        }
    }

    private static string NameOrEmpty(string? value)
    {
        var trimmed = value?.Trim();
        // A name longer than the limit becomes empty rather than truncated.
        return trimmed is null || trimmed.Length > Mt5AccountProfileSnapshot.MaxNameLength ? "" : trimmed;
    }

    private static string TypeOrEmpty(string? value)
    {
        var trimmed = value?.Trim();
        return trimmed is null || trimmed.Length > 64 ? "" : trimmed;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // `_detach` is null when the service was built directly from an upload delegate.
        _detach?.Invoke();
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    private sealed record ReportKey(
        string ConnectionId,
        long Account,
        string Broker,
        string Server,
        string AccountType,
        double? Leverage);

    private sealed class Attempt(ReportKey key, DateTimeOffset retryAt)
    {
        public ReportKey Key { get; } = key;

        public DateTimeOffset RetryAt { get; } = retryAt;

        public bool InFlight { get; set; } = true;

        public bool Succeeded { get; set; }
    }
}
