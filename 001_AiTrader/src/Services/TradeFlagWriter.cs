/*
 * Sends trade commands either through the bridge's MCP connection or, when none is set, by writing
 * the command as compact JSON to a flag file in the MT5 Files directory. WriteWithOutcomeAsync
 * dispatches on the normalized action. BUY and SELL open a market order, while CLOSE and
 * MODIFY/MODIFY_SL read a fresh status snapshot, pick targets with SelectPositions and act on each
 * in turn, stopping at the first failed result. Each MCP execution is guarded by the connection
 * generation captured at the start plus the caller's beforeWrite predicate, so a reconnect or a
 * withdrawn command blocks submission. MCP failures go through ReportFailure, which raises both
 * Error and Failed and separates Rejected from Unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AiTrader.Models;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

/// <summary>
/// 交易下发：配置了 MCP 桥时走 MCP 下单；未配置 MCP 时退回到旧的 Files/trade.flag 文件协议。
///
/// - 已配置 MCP 且已连接 → BUY/SELL 市价开仓，CLOSE 按范围平仓，MODIFY/MODIFY_SL 按范围改止损止盈。
///   真实交易回报直接返回，用于避免超时后重复下单。
/// - 已配置 MCP 但未连接 → 直接判为拒绝，不提交。
/// - 未配置 MCP → 写 Files/trade.flag（旧路径），由 EA 读取后执行。
/// </summary>
public sealed class TradeFlagWriter
{
    /// <summary>
    /// Fallback magic for commands without a MagicNumber. Positions carrying it, or magic 0 with an
    /// AI comment, count as AI positions.
    /// </summary>
    public const long DefaultAiMagic = 202605;
    /// <summary>
    /// The legacy path polls every 200 ms while the previous flag file exists, so roughly 25 polls
    /// before it overwrites.
    /// </summary>
    private static readonly TimeSpan MaxWaitForPrevious = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A non-null Mcp on the bridge selects the MCP path even when disconnected; only a null Mcp
    /// falls back to the flag file.
    /// </summary>
    private readonly Mt5Bridge _bridge;
    public event Action<string>? Error;
    /// <summary>MCP 路径下单失败时触发。</summary>
    public event Action<TradeCommand, TradeWriteOutcome, string>? Failed;

    public TradeFlagWriter(Mt5Bridge bridge) => _bridge = bridge;

    /// <summary>写交易指令。仅当结果为已接受时返回 true。</summary>
    public async Task<bool> WriteAsync(TradeCommand cmd, CancellationToken ct,
        string fileName = "trade.flag", Func<bool>? beforeWrite = null)
        => await WriteWithOutcomeAsync(cmd, ct, fileName, beforeWrite).ConfigureAwait(true)
            == TradeWriteOutcome.Accepted;

    /// <summary>
    /// Unknown means the order may have reached MT5 without a confirmed reply. Rejected means it
    /// was not submitted or MT5 refused it.
    /// </summary>
    public async Task<TradeWriteOutcome> WriteWithOutcomeAsync(TradeCommand cmd, CancellationToken ct,
        string fileName = "trade.flag", Func<bool>? beforeWrite = null)
    {
        if (_bridge.Mcp is { } connection)
        {
            // A configured but disconnected MCP is rejected outright rather than falling back to
            // the file protocol.
            if (!connection.IsConnected)
            {
                return ReportFailure(cmd, TradeWriteOutcome.Rejected, "MCP 未连接，交易未提交");
            }
            // beforeWrite is checked here and again inside every execution guard, so a command
            // withdrawn later is still stopped.
            if (beforeWrite is not null && !beforeWrite()) return TradeWriteOutcome.Rejected;
            try
            {
                // A null action becomes empty and lands in the default branch, which throws a
                // rejection.
                var action = (cmd.Action ?? "").Trim().ToUpperInvariant();
                // HOLD yields a synthetic success without contacting MT5.
                var result = action switch
                {
                    "BUY" or "SELL" => await OpenAsync(connection, cmd, action == "BUY", ct, beforeWrite)
                        .ConfigureAwait(true),
                    "CLOSE" => await CloseByScopeAsync(connection, cmd, ct, beforeWrite).ConfigureAwait(true),
                    "MODIFY_SL" or "MODIFY" => await ModifyByScopeAsync(connection, cmd, ct, beforeWrite)
                        .ConfigureAwait(true),
                    "HOLD" => new Mt5McpClient.TradeResult(true, Mt5McpClient.Retcode.Done,
                        "", 0, false, false, 0),
                    _ => throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止"),
                };
                // Nonzero retcode, permission denied or not submitted means MT5 said no, giving
                // Rejected. A failed result with retcode 0 and neither flag set leaves the order
                // state unknown.
                if (result.Ok) return TradeWriteOutcome.Accepted;
                return ReportFailure(cmd,
                    result.Retcode != 0 || result.PermissionDenied || result.NotSubmitted
                        ? TradeWriteOutcome.Rejected
                        : TradeWriteOutcome.Unknown,
                    string.IsNullOrWhiteSpace(result.Message) ? "MT5 未返回有效交易结果" : result.Message);
            }
            catch (McpOperationRejectedException ex)
            {
                // Unrecognized actions also arrive here through the throw in the switch.
                return ReportFailure(cmd, TradeWriteOutcome.Rejected, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception, cancellation and missing position or symbol data included,
                // is Unknown because a request may already have been sent.
                return ReportFailure(cmd, TradeWriteOutcome.Unknown, ex.Message);
            }
        }

        // The file path only ever yields Accepted or Rejected, and it does not raise Failed.
        return await WriteLegacyAsync(cmd, ct, fileName, beforeWrite).ConfigureAwait(true)
            ? TradeWriteOutcome.Accepted
            : TradeWriteOutcome.Rejected;
    }

    /// <summary>
    /// The Error text distinguishes unconfirmed from failed; Failed hands the raw outcome and
    /// reason to subscribers.
    /// </summary>
    private TradeWriteOutcome ReportFailure(TradeCommand cmd, TradeWriteOutcome outcome, string reason)
    {
        Error?.Invoke($"MCP {(outcome == TradeWriteOutcome.Unknown ? "下单结果未确认" : "下单失败")} [{cmd.Source} {cmd.Action} {cmd.Symbol} ticket={cmd.Ticket}]: {reason}");
        Failed?.Invoke(cmd, outcome, reason);
        return outcome;
    }

    /// <summary>旧路径：写 Files/trade.flag。保留以兼容没装 MCP 的环境。</summary>
    private async Task<bool> WriteLegacyAsync(TradeCommand cmd, CancellationToken ct,
        string fileName, Func<bool>? beforeWrite)
    {
        // Without a Files directory there is nowhere to write, so the command is rejected.
        if (_bridge.FilesDir is null)
        {
            Error?.Invoke("未检测到 MT5 Files 目录，无法写 " + fileName);
            return false;
        }

        var path = Path.Combine(_bridge.FilesDir, fileName);
        // An existing file is taken as a command not yet consumed. Cancellation during this wait
        // throws out of the method rather than returning false.
        var deadline = DateTime.UtcNow + MaxWaitForPrevious;
        while (File.Exists(path))
        {
            if (DateTime.UtcNow > deadline)
            {
                Error?.Invoke($"上一条 {fileName} 未被 EA 处理，已强制覆盖");
                break;
            }
            await Task.Delay(200, ct).ConfigureAwait(true);
        }

        try
        {
            // ct may have been cancelled (or superseded) while we waited on the EA — bail
            // out before committing the write so a stale queued action can't sneak through.
            var json = JsonSerializer.Serialize(cmd, s_opts);
            ct.ThrowIfCancellationRequested();
            // Last-moment recheck so a command withdrawn during the wait is not written.
            if (beforeWrite is not null && !beforeWrite())
            {
                return false;
            }
            await File.WriteAllTextAsync(path, json, Encoding.UTF8, ct).ConfigureAwait(false);
            try
            {
                // Audit copy in the app logs folder; a failure here is swallowed and does not
                // change the result.
                var backend = Path.Combine(AppPaths.LogsDir, "trades.log");
                Directory.CreateDirectory(Path.GetDirectoryName(backend)!);
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} WRITE {path} {json}{Environment.NewLine}";
                await File.AppendAllTextAsync(backend, line, Encoding.UTF8, ct).ConfigureAwait(true);
            }
            catch { /* non-fatal: trade log is best-effort */ }
            // The Error event is also the channel for this success message.
            Error?.Invoke("写入 " + fileName + " 成功: " + path);
            return true;
        }
        catch (Exception ex)
        {
            // Serialization, cancellation or I/O failures after the wait all map to false, hence
            // Rejected.
            Error?.Invoke("写入 " + fileName + " 失败: " + ex.Message);
            return false;
        }
    }

    private static async Task<Mt5McpClient.TradeResult> OpenAsync(
        Mt5McpConnection connection, TradeCommand cmd, bool isBuy, CancellationToken ct,
        Func<bool>? beforeWrite)
    {
        // Captured before any await so the guard can detect a reconnect that happened mid-call.
        var generation = connection.Generation;
        // A blank command symbol falls back to the connected session's symbol;
        // no connected session is an error.
        var connectedSymbol = connection.Client?.Symbol
            ?? throw new InvalidOperationException("MT5 未连接");
        var symbol = string.IsNullOrWhiteSpace(cmd.Symbol) ? connectedSymbol : cmd.Symbol;
        // COPY passes its comment unchanged. AI- sources get an "AI Order" prefix unless already
        // tagged, e.g. "x" becomes "AI Order x" and empty becomes "AI Order". Point offsets are
        // sent only when the matching absolute price is absent or not positive.
        var result = await connection.ExecuteAsync(
                (c, token) => c.SendMarketOrderAsync(symbol,
                    isBuy,
                    cmd.Volume,
                    cmd.Sl,
                    cmd.Tp,
                    cmd.Source.Equals("COPY", StringComparison.OrdinalIgnoreCase)
                        ? cmd.Comment
                        : cmd.Source.StartsWith("AI-", StringComparison.OrdinalIgnoreCase)
                          && !IsAiComment(cmd.Comment)
                        ? ("AI Order " + cmd.Comment).TrimEnd()
                        : cmd.Comment,
                    token,
                    magic: ResolveMagic(cmd),
                    requireMagic: cmd.MagicNumber.HasValue
                                   || cmd.Source.Equals("STRATEGY", StringComparison.OrdinalIgnoreCase),
                    slPoints: cmd.Sl is > 0 ? null : cmd.SlPoints,
                    tpPoints: cmd.Tp is > 0 ? null : cmd.TpPoints),
                ct,
                () => generation == connection.Generation && (beforeWrite?.Invoke() ?? true))
            .ConfigureAwait(true);
        // The broker ticket is written back onto the caller's command object.
        if (result.PositionTicket > 0) cmd.BrokerPositionTicket = result.PositionTicket;
        return result;
    }

    /// <summary>
    /// A result of -1 disables magic filtering in SelectPositions. STRATEGY must carry a positive
    /// magic, and other sources use any explicit value as given.
    /// </summary>
    internal static long ResolveMagic(TradeCommand cmd)
    {
        // MANUAL CLOSE without an explicit scope is intentionally global in the EA.
        if (cmd.Source.Equals("MANUAL", StringComparison.OrdinalIgnoreCase)
            && (cmd.Action ?? "").Trim().Equals("CLOSE", StringComparison.OrdinalIgnoreCase))
            return -1;
        // COPY with a missing or non-positive magic resolves to 0.
        if (cmd.Source.Equals("COPY", StringComparison.OrdinalIgnoreCase))
            return cmd.MagicNumber is > 0 ? cmd.MagicNumber.Value : 0;
        if (cmd.Source.Equals("STRATEGY", StringComparison.OrdinalIgnoreCase))
            return cmd.MagicNumber is > 0
                ? cmd.MagicNumber.Value
                : throw new InvalidOperationException("STRATEGY 交易必须包含有效魔术号");
        return cmd.MagicNumber ?? DefaultAiMagic;
    }

    /// <summary>
    /// With a positive ticket, at most one position is returned, matched on ticket and symbol; AI-3
    /// additionally requires an AI position.
    /// </summary>
    internal static IReadOnlyList<PositionInfo> SelectPositions(
        StatusSnapshot snapshot, TradeCommand cmd)
    {
        if (!snapshot.PositionsAvailable)
            throw new InvalidOperationException("MT5 持仓数据不可用");
        if (cmd.Ticket is > 0)
        {
            var requestedSymbol = string.IsNullOrWhiteSpace(cmd.Symbol)
                ? snapshot.Symbol
                : cmd.Symbol;
            var target = snapshot.Positions.FirstOrDefault(position =>
                position.Ticket == cmd.Ticket.Value
                && position.Symbol.Equals(requestedSymbol, StringComparison.OrdinalIgnoreCase)
                && (cmd.Source != "AI-3" || IsAiPosition(position)));
            return target is null ? Array.Empty<PositionInfo>() : new[] { target };
        }
        // COPY close/modify without a magic selects nothing instead of touching magic-0 positions.
        if (cmd.Source.Equals("COPY", StringComparison.OrdinalIgnoreCase)
            && cmd.MagicNumber is null
            && ((cmd.Action ?? "").Trim().ToUpperInvariant() is "CLOSE" or "MODIFY" or "MODIFY_SL"))
        {
            return Array.Empty<PositionInfo>();
        }
        var magic = ResolveMagic(cmd);
        var symbol = string.IsNullOrWhiteSpace(cmd.Symbol) ? snapshot.Symbol : cmd.Symbol;
        // Matches the symbol plus all magics, the exact magic, or magic-0 AI-commented positions
        // when the default AI magic was implied.
        var matched = snapshot.Positions.Where(position =>
            position.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase)
            && (magic < 0
                || position.Magic == magic
                || (cmd.MagicNumber is null
                    && magic == DefaultAiMagic
                    && position.Magic == 0
                    && IsAiComment(position.Comment))))
            .ToArray();
        // Only COPY and STRATEGY fall back to a magic-only search across all symbols, accepted
        // only when it is unique. For example, one magic-7 position elsewhere is returned, but two
        // give empty.
        if (matched.Length > 0 || magic < 0
            || (!cmd.Source.Equals("COPY", StringComparison.OrdinalIgnoreCase)
                && !cmd.Source.Equals("STRATEGY", StringComparison.OrdinalIgnoreCase)))
            return matched;
        var idMatched = snapshot.Positions.Where(position => position.Magic == magic).ToArray();
        return idMatched.Length == 1 ? idMatched : Array.Empty<PositionInfo>();
    }

    internal static bool IsAiPosition(PositionInfo position)
        => position.Magic == DefaultAiMagic
           || (position.Magic == 0 && IsAiComment(position.Comment));

    /// <summary>
    /// Ordinal and case-sensitive: "AI Ordered" does not match, because the prefix requires a
    /// trailing space.
    /// </summary>
    private static bool IsAiComment(string comment) =>
        comment == "AI Order"
        || comment == "AI Layout"
        || comment.StartsWith("AI Order ", StringComparison.Ordinal)
        || comment.StartsWith("AI Layout ", StringComparison.Ordinal);

    /// <summary>Resolve explicit absolute prices, preserve absent prices, or round ladder points from entry.</summary>
    internal static (double Sl, double Tp) ModificationPrices(
        PositionInfo position, TradeCommand cmd, double point, int digits)
    {
        // Any positive absolute price replaces the current one; a missing side keeps the
        // position's value.
        if ((cmd.Sl is > 0) || (cmd.Tp is > 0))
            return (cmd.Sl is > 0 ? cmd.Sl.Value : position.Sl,
                    cmd.Tp is > 0 ? cmd.Tp.Value : position.Tp);
        var points = cmd.NewSlPoints;
        // No offset leaves both prices unchanged, which ModifyByScopeAsync then skips.
        if (points is null or 0) return (position.Sl, position.Tp);
        if (point <= 0) throw new InvalidOperationException("MT5 品种点值无效");
        // Offset from entry, e.g. BUY at 1.1000 with 50 points of 0.0001 gives 1.1050, and SELL
        // gives 1.0950. Digits are clamped to 0–8.
        var sl = Math.Round(
            position.Type.Equals("BUY", StringComparison.OrdinalIgnoreCase)
                ? position.PriceOpen + points.Value * point
                : position.PriceOpen - points.Value * point,
            Math.Clamp(digits, 0, 8), MidpointRounding.AwayFromZero);
        // AI-3 never loosens: for a BUY with SL 1.1060, a new 1.1050 keeps the current values.
        if (cmd.Source == "AI-3" && position.Sl > 0
            && (position.Type.Equals("BUY", StringComparison.OrdinalIgnoreCase)
                ? sl <= position.Sl : sl >= position.Sl))
            return (position.Sl, position.Tp);
        return (sl, position.Tp);
    }

    /// <summary>
    /// Closes target positions one by one, passing cmd.Volume for each. Positions closed before a
    /// failure stay closed.
    /// </summary>
    private static async Task<Mt5McpClient.TradeResult> CloseByScopeAsync(
        Mt5McpConnection connection, TradeCommand cmd, CancellationToken ct, Func<bool>? beforeWrite)
    {
        var generation = connection.Generation;
        var snapshot = await connection.ReadAsync((c, token) => c.GetStatusAsync(token), ct).ConfigureAwait(true);
        var targets = SelectPositions(snapshot, cmd);
        // A failed result is returned without sending any request when nothing matches.
        if (targets.Count == 0)
            return new Mt5McpClient.TradeResult(false, 0, "未找到匹配的跟单持仓", 0, false, true, 0);
        foreach (var position in targets)
        {
            var result = await connection.ExecuteAsync((c, token) => c.ClosePositionAsync(
                    position.Symbol, position.Ticket, cmd.Volume, token),
                ct, () => generation == connection.Generation && (beforeWrite?.Invoke() ?? true))
                .ConfigureAwait(true);
            if (!result.Ok) return result;
        }
        return new Mt5McpClient.TradeResult(true, Mt5McpClient.Retcode.Done, "", 0, false, false, 0);
    }

    private static async Task<Mt5McpClient.TradeResult> ModifyByScopeAsync(
        Mt5McpConnection connection, TradeCommand cmd, CancellationToken ct, Func<bool>? beforeWrite)
    {
        var generation = connection.Generation;
        var snapshot = await connection.ReadAsync((c, token) => c.GetStatusAsync(token), ct).ConfigureAwait(true);
        var targets = SelectPositions(snapshot, cmd);
        if (targets.Count == 0)
            return new Mt5McpClient.TradeResult(false, 0, "未找到匹配的跟单持仓", 0, false, true, 0);
        foreach (var position in targets)
        {
            // Point and digits are read per position because targets may span symbols.
            var symbolInfo = (await connection.ReadAsync(
                    (c, token) => c.GetSymbolsAsync(position.Symbol, token), ct).ConfigureAwait(true))
                    .FirstOrDefault(row => row.Symbol.Equals(position.Symbol, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("MT5 品种信息不可用");
            var (sl, tp) = ModificationPrices(position, cmd, symbolInfo.Point, symbolInfo.Digits);
            // Unchanged prices send no request.
            if (sl == position.Sl && tp == position.Tp) continue;
            // AI-3 is tighten-only: it leaves TP untouched and repeats the identity check
            // against the latest snapshot immediately before submission.
            var tighten = cmd.Source == "AI-3";
            // The AI-3 guard also requires the live snapshot to still show this AI position with
            // the SL/TP read earlier, so a change in between blocks submission.
            var result = await connection.ExecuteAsync((c, token) => c.ModifySlTpAsync(position.Symbol,
                    position.Ticket, true, sl, tighten ? (double?)null : tp, token),
                    ct,
                    () => generation == connection.Generation
                          && (beforeWrite?.Invoke() ?? true)
                          && (!tighten || connection.Snapshot is { } current
                              && current.Positions.Any(p => p.Ticket == position.Ticket
                              && p.Symbol == position.Symbol
                              && IsAiPosition(p)
                              && p.Sl == position.Sl
                              && p.Tp == position.Tp)))
                .ConfigureAwait(true);
            if (!result.Ok) return result;
        }
        return new Mt5McpClient.TradeResult(true, Mt5McpClient.Retcode.Done, "", 0, false, false, 0);
    }

    /// <summary>紧凑输出，忽略 null；保持 PascalCase（不要 snake_case）。</summary>
    private static readonly JsonSerializerOptions s_opts = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
