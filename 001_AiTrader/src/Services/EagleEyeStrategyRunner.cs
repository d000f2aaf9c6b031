/*
 * Runs the strategy on a one-second background dispatcher timer. Each tick refreshes the
 * connection snapshot, reloads the options, fetches the symbol descriptor and asks
 * EagleEyeStrategyEngine for a decision, which it then executes through the connection. A
 * fingerprint of the owned positions and orders stops the same state from being acted on twice. It
 * is cleared after rejections or failures with a non-zero retcode so that the state is judged
 * again. Current() checks generation, account, symbol, config path and options again before each
 * trade call, so a change in the middle of a tick aborts it.
 */
using System.Text.Json;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

/// <summary>1 秒定时评估；每次状态刷新后的唯一动作生成点。
/// <para>状态指纹未变化时跳过，同一状态只执行一次动作；执行失败且返回码非 0 时清除指纹，下一轮重新判定。</para>
/// </summary>
public sealed class EagleEyeStrategyRunner : IDisposable
{
    private readonly Mt5McpConnection _connection;
    private readonly EagleEyeConfigStore _store;
    private readonly Func<bool> _enabled;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set for the whole tick. The timer keeps firing while an async tick is awaiting, and this
    /// flag stops ticks from overlapping.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Holds the fingerprint of the state on which the last decision was attempted; null allows a
    /// fresh evaluation.
    /// </summary>
    private string? _awaitingStateChange;
    private readonly CancellationTokenSource _lifetime = new();
    public EagleEyeStrategyRunner(Mt5McpConnection connection, EagleEyeConfigStore store, Func<bool> enabled)
    {
        _connection = connection;
        _store = store;
        _enabled = enabled;
        _timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
    }

    public event Action<string>? Error;
    public event Action<EagleEyeDecision>? Executed;
    public void Start() => _timer.Start();
    private async void OnTick(object? sender, EventArgs args) => await TickAsync();
    public async Task TickAsync()
    {
        if (_busy || _lifetime.IsCancellationRequested || !_enabled() ||
            !_connection.IsConnected) return;
        _busy = true;
        try
        {
            // Captured before the refresh so that a reconnect during the tick shows up as a
            // generation mismatch.
            long generation = _connection.Generation;
            string path = _store.EagleEyePath;
            EagleEyeOptions options = _store.LoadEagleEye();
            // Serialized so that Current() can detect any option change by comparing strings.
            string configuration = JsonSerializer.Serialize(options);
            if (!await _connection.RefreshAsync(_lifetime.Token)) return;
            var snapshot = _connection.Snapshot;
            if (snapshot is null || generation != _connection.Generation) return;
            long account = snapshot.Account.Login;
            string symbol = snapshot.Symbol;
            // SingleOrDefault throws on duplicate descriptors; the general catch reports that
            // through Error.
            var symbols = await _connection.ReadAsync((client, token) => client.GetSymbolsAsync(symbol, token), _lifetime.Token);
            var descriptor = symbols.SingleOrDefault(s => s.Symbol == symbol);
            if (descriptor is null || !Current()) return;
            string fingerprint = StateFingerprint(snapshot, options.MagicNumber);
            // The fingerprint covers tickets, types and volumes but no prices, so price movement
            // alone never re-enables a state that was already acted on.
            if (_awaitingStateChange == fingerprint) return;
            _awaitingStateChange = null;
            var decision = EagleEyeStrategyEngine.Decide(snapshot, options, descriptor);
            if (decision is null) return;
            // Recorded before execution so that a success, or a failure with retcode 0, is not
            // repeated on an unchanged state.
            _awaitingStateChange = fingerprint;
            try
            {
                if (decision.Action == "CLOSE")
                {
                    // Targets run one at a time and stop at the first failure or stale check; any
                    // targets left are picked up by later ticks.
                    foreach (var target in decision.CloseTargets)
                    {
                        if (!Current()) return;
                        var result = await _connection.ExecuteAsync((client, token) => target.IsPending
                            ? client.DeleteOrderAsync(symbol, target.Ticket, token)
                            : client.ClosePositionAsync(symbol, target.Ticket, 0, token), _lifetime.Token, Current);
                        if (!result.Ok)
                        {
                            Error?.Invoke("鹰眼平仓失败：" + result.Message);
                            // A failure with retcode 0 keeps the fingerprint, so it is not retried
                            // until the positions or orders change.
                            if (result.Retcode != 0) _awaitingStateChange = null;
                            return;
                        }
                    }
                }
                else
                {
                    // Sends the order with null for both price-level arguments, the comment "Eagle
                    // eye" and the configured magic number.
                    var result = await _connection.ExecuteAsync((client, token) => client.SendMarketOrderAsync(
                        symbol, decision.Action == "BUY", decision.Volume, null, null, "Eagle eye", token, options.MagicNumber), _lifetime.Token, Current);
                    if (!result.Ok)
                    {
                        Error?.Invoke("鹰眼下单失败：" + result.Message);
                        if (result.Retcode != 0) _awaitingStateChange = null;
                        return;
                    }
                }
                // Raised only after every close target, or the single order, has succeeded.
                Executed?.Invoke(decision);
            }
            catch (McpOperationRejectedException)
            {
                // A rejection clears the fingerprint without raising Error, so the next tick
                // decides again.
                _awaitingStateChange = null;
            }
            // Reloads and serializes the options on every call; any difference from the tick's
            // start makes it false.
            bool Current() => !_lifetime.IsCancellationRequested && _enabled() && _connection.IsConnected &&
                _connection.Generation == generation && _connection.Snapshot?.Account.Login == account &&
                _connection.Snapshot.Symbol == symbol && _store.EagleEyePath == path &&
                JsonSerializer.Serialize(_store.LoadEagleEye()) == configuration;
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { Error?.Invoke("鹰眼 MCP 策略暂停本轮：" + ex.Message); }
        finally { _busy = false; }
    }
    /// <summary>
    /// Entries are ordered by ticket so that the fingerprint does not depend on snapshot order. A
    /// magic of -1 includes every magic for the symbol.
    /// </summary>
    internal static string StateFingerprint(StatusSnapshot snapshot, long magic = -1) => JsonSerializer.Serialize(new
    {
        snapshot.Account.Login,
        snapshot.Symbol,
        Positions = snapshot.Positions.Where(p => p.Symbol == snapshot.Symbol && (magic == -1 || p.Magic == magic)).OrderBy(p => p.Ticket)
            .Select(p => new { p.Ticket, p.Type, p.Volume, p.Magic, p.Symbol }),
        Orders = snapshot.Orders.Where(p => p.Symbol == snapshot.Symbol && (magic == -1 || p.Magic == magic)).OrderBy(p => p.Ticket)
            .Select(p => new { p.Ticket, p.Type, p.Volume, p.Magic, p.Symbol })
    });
    /// <summary>
    /// Cancelling the lifetime token ends any in-flight tick quietly through the filtered catch and
    /// blocks later ticks.
    /// </summary>
    public void Dispose() { _timer.Stop(); _timer.Tick -= OnTick; _lifetime.Cancel(); }
}
