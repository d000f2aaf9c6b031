namespace AiTrader.Services;

/// <summary>
/// Tells the server once a minute that the signed-in customer is online. A failed beat is logged
/// once until a beat succeeds again; an expired session is handled by the client's 401 notice.
/// </summary>
public sealed class CustomerHeartbeatService : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);
    private readonly AuthApiClient _auth;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _started;
    private bool _failing;

    public CustomerHeartbeatService(AuthApiClient auth, Action<string> log)
    {
        _auth = auth;
        _log = log;
    }

    public void Start()
    {
        if (_started || _lifetime.IsCancellationRequested) return;
        _started = true;
        _ = RunAsync(_lifetime.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            do
            {
                var ok = await _auth.HeartbeatAsync(ct).ConfigureAwait(false);
                if (!ok && !_failing) _log("客户心跳上报失败，将在下次心跳重试");
                _failing = !ok;
            } while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    public void Dispose()
    {
        if (_lifetime.IsCancellationRequested) return;
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
