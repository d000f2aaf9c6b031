using System;
using System.Collections.Generic;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// Detects new positions (fills) by diffing consecutive MT5 status snapshots.
/// Emits one <see cref="TradeFill"/> per position whose ticket wasn't present in the
/// previous snapshot. Caller can then log/notify.
/// </summary>
public sealed class TradeFillDetector
{
    // TTL on the pending hint so a fill that lands much later than the trade was sent
    // doesn't pick up confidence from an unrelated earlier trade.
    private static readonly TimeSpan PendingTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Tickets seen in the previous snapshot; a ticket absent here on a later snapshot is reported
    /// as a new fill exactly once.
    /// </summary>
    private readonly HashSet<long> _knownTickets = new();
    private bool _primed;
    private string _pendingAction = ""; // cached from the last sent BUY/SELL, used when the position has no Type.
    private int _pendingConfidence;
    private DateTime _pendingAt = DateTime.MinValue; // when the cached hint was captured.

    public event Action<TradeFill>? Filled;

    /// <summary>
    /// Both subscriptions live for the lifetime of the poller and scheduler; the detector keeps no
    /// unsubscribe path.
    /// </summary>
    public TradeFillDetector(StatusPoller poller, AnalysisScheduler scheduler)
    {
        // Remember action+confidence of the most recent trade sent so we can
        // attribute them to the next fill. EA positions don't carry confidence.
        scheduler.TradeSent += cmd =>
        {
            // Only BUY and SELL refresh the hint; CLOSE, MODIFY or HOLD leave the previous hint in
            // place.
            var a = cmd.Action?.Trim().ToUpperInvariant();
            if (a is "BUY" or "SELL")
            {
                _pendingAction = a;
                _pendingConfidence = cmd.Confidence;
                _pendingAt = DateTime.UtcNow;
            }
        };
        poller.Updated += OnStatusUpdated;
    }

    private void OnStatusUpdated(StatusSnapshot snap)
    {
        // A null position list counts as empty, so every known ticket is dropped as closed on that
        // snapshot.
        var positions = snap.Positions ?? new System.Collections.Generic.List<PositionInfo>();
        // Without priming, every position already open at startup would be reported as a fresh
        // fill.
        if (!_primed)
        {
            // First snapshot — record tickets but emit nothing (no historical replay).
            foreach (var p in positions) _knownTickets.Add(p.Ticket);
            _primed = true;
            return;
        }

        // Built before the loop so the prune below sees exactly this snapshot's tickets.
        var currentSet = new HashSet<long>();
        foreach (var p in positions) currentSet.Add(p.Ticket);

        foreach (var p in positions)
        {
            // Add before emitting so a handler that triggers another update cannot report the same
            // ticket twice.
            if (_knownTickets.Contains(p.Ticket)) continue;
            _knownTickets.Add(p.Ticket);
            EmitFill(p, snap.Symbol);
        }

        // Drop tickets that no longer exist (position closed).
        _knownTickets.RemoveWhere(t => !currentSet.Contains(t));
    }

    private void EmitFill(PositionInfo pos, string? snapSymbol)
    {
        // Prefer the position's Type field; if it is blank, fall back to the action
        // we most recently sent.
        var fillAction = !string.IsNullOrWhiteSpace(pos.Type)
            ? pos.Type.Trim().ToUpperInvariant()
            : _pendingAction;

        // Scope the pending hint to a recent window and matching action so a stale
        // earlier trade's confidence doesn't bleed into an unrelated fill. If the cached
        // action disagrees with the fill's resolved action, drop confidence entirely.
        var fillConfidence = 0;
        // An empty cached action still passes, so confidence is kept when only the time window
        // matches. Example: hint taken at 10:00:00, fill seen at 10:01:05 is 65 s old, beyond the
        // 60 s window, so confidence becomes 0.
        if (_pendingAt != DateTime.MinValue && (DateTime.UtcNow - _pendingAt) <= PendingTtl
            && (string.IsNullOrEmpty(_pendingAction)
                || string.Equals(_pendingAction, fillAction, StringComparison.OrdinalIgnoreCase)))
        {
            fillConfidence = _pendingConfidence;
        }

        var fill = new TradeFill(
            Ticket: pos.Ticket,
            Symbol: !string.IsNullOrWhiteSpace(pos.Symbol) ? pos.Symbol : (snapSymbol ?? ""),
            Action: fillAction,
            Volume: pos.Volume,
            OpenPrice: pos.PriceOpen,
            SlPrice: pos.Sl,
            TpPrice: pos.Tp,
            Confidence: fillConfidence,
            FilledAt: DateTime.Now,
            Comment: pos.Comment ?? "",
            Magic: pos.Magic);
        Filled?.Invoke(fill);
    }
}
