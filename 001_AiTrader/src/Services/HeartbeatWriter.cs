/*
 * Every 2 seconds, starting immediately, touches heartTime.json in the bridge's files directory by
 * updating its last-write time and creates it empty if absent. Its contents are never written.
 */
using System;
using System.IO;
using System.Threading;

namespace AiTrader.Services;

public sealed class HeartbeatWriter : IDisposable
{
    public const string FileName = "heartTime.json";
    private readonly Mt5Bridge _bridge;
    private Timer? _timer;

    public HeartbeatWriter(Mt5Bridge bridge) => _bridge = bridge;

    public void Start()
    {
        // Because of ??=, repeated Start calls keep the existing timer; after Dispose clears it,
        // Start creates a new one.
        _timer ??= new Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void Tick()
    {
        var dir = _bridge.FilesDir;
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return;

        try
        {
            var path = Path.Combine(dir, FileName);
            if (!File.Exists(path))
            {
                using (File.Create(path)) { }
            }
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        catch
        {
        }
    }
}
