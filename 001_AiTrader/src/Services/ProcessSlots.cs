using System;
using System.Threading;

namespace AiTrader.Services;

/// <summary>Cross-process single-instance claim by named mutex. Liveness is
/// self-healing (OS mutex), never a recorded PID.</summary>
public sealed class ProcessSlots : IDisposable
{
    private readonly string _name;
    private Mutex? _held;

    /// <summary>Production claim.</summary>
    public ProcessSlots() : this("Global\\AiTrader.Instance.1") { }

    internal ProcessSlots(string name) => _name = name;

    /// <summary>True once this process holds the named mutex; false when a live owner already
    /// holds it — or when the name is unusable. An abandoned mutex (previous owner crashed)
    /// is acquired.</summary>
    public bool TryAcquire()
    {
        // Repeated calls on a holder return true without opening a second handle.
        if (_held is not null)
            return true;

        Mutex? candidate = null;
        try
        {
            // Opens the existing named mutex or creates it unowned; ownership is taken only by the
            // zero-timeout wait, so a second instance never blocks.
            candidate = new Mutex(initiallyOwned: false, _name, out _);
            if (candidate.WaitOne(millisecondsTimeout: 0))
            {
                _held = candidate;
                return true;
            }
            candidate.Dispose();
        }
        catch (AbandonedMutexException)
        {
            _held = candidate;
            return true;
        }
        catch
        {
            candidate?.Dispose();
        }
        return false;
    }

    /// <summary>Releases exactly what this instance holds.</summary>
    public void Dispose()
    {
        // Release is attempted before the handle is disposed; a failed release does not prevent
        // disposal, and a second Dispose is a no-op.
        try { _held?.ReleaseMutex(); }
        catch { /* best effort */ }
        _held?.Dispose();
        _held = null;
    }
}
