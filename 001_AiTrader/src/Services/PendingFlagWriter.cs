/*
 * Submits a list of pending-order plans to MT5 by one of two routes. When the bridge exposes an
 * MCP connection, it checks the caller guard and the connection, then re-reads live status to
 * confirm symbol, account and quote. It then sends each order in turn, with a limit or stop type
 * chosen against that quote. Without MCP, it serializes all items into one JSON queue file in the
 * bridge's Files directory, after waiting briefly for any previous file to disappear.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using AiTrader.Services.Mcp;
using AiTrader.ViewModels;

namespace AiTrader.Services;

/// <summary>提交挂单：优先走 MCP 连接，否则写 mt5-bridge 挂单队列 <c>pending.flag</c>。</summary>
public sealed class PendingFlagWriter
{
    private const string FileName = "pending.flag";

    /// <summary>写新挂单前的最长等待：上一条应先被 EA 处理/删除，超时则报告 Error 后覆盖。</summary>
    private static readonly TimeSpan MaxWaitForPrevious = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Compact output keeps the JSON on one line, which also keeps each trades.log entry on a
    /// single line.
    /// </summary>
    private static readonly JsonSerializerOptions s_opts = new() { WriteIndented = false };

    private readonly Mt5Bridge _bridge;

    public event System.Action<string>? Error;

    public PendingFlagWriter(Mt5Bridge bridge)
    {
        _bridge = bridge;
    }

    /// <summary>
    /// 把分析里的全部挂单方案一次提交；文件方式下写成一个队列文件。
    /// </summary>
    public async Task<bool> WriteAsync(IReadOnlyList<PendingPlanEditItem> items, long magic, CancellationToken ct,
        Func<bool>? beforeWrite = null, Action<string>? onFailure = null)
    {
        // Reports through both the Error event and this call's onFailure; the file branch below
        // raises Error directly, so onFailure only hears MCP-route failures.
        void Fail(string message)
        {
            Error?.Invoke(message);
            onFailure?.Invoke(message);
        }

        var mcp = _bridge.Mcp;
        if (mcp != null)
        {
            if (beforeWrite is { } finalGuard && !finalGuard())
            {
                Fail("分析结果或 MT5 连接已变化，挂单未提交");
                return false;
            }
            if (!mcp.IsConnected || mcp.Client == null)
            {
                Fail("MCP 未连接，禁止发送挂单");
                return false;
            }
            // An empty list succeeds only after the guard and connection checks pass, without
            // reading status.
            if (items.Count == 0) return true;
            try
            {
                var generation = mcp.Generation;
                var symbol = mcp.Client.Symbol;
                var status = await mcp.ReadAsync((c, token) => c.GetStatusAsync(token), ct).ConfigureAwait(false);
                // Re-read attributes immediately before ordering. The generation prevents a reconnect from
                // continuing, and a final read-only status proves the account/symbol/market is unchanged.
                if (status.Symbol != symbol || status.Account.Login <= 0 || status.Account.Login != mcp.Snapshot?.Account.Login ||
                    !double.IsFinite(status.Quote.Bid) || status.Quote.Bid <= 0 || !double.IsFinite(status.Quote.Ask) || status.Quote.Ask < status.Quote.Bid)
                {
                    // Reached when the status symbol differs from the client's, the login is not
                    // positive or differs from the cached snapshot's (also when Snapshot is null),
                    // bid or ask is not finite, bid is not positive, or ask is below bid.
                    Fail("MT5 账号、品种或报价校验失败，挂单未提交");
                    return false;
                }
                var quote = status.Quote;
                var submitted = 0;
                foreach (var item in items)
                {
                    // Any action other than BUY, ignoring case, is handled as a sell.
                    var isBuy = item.Action.Equals("BUY", System.StringComparison.OrdinalIgnoreCase);
                    // Limit when the entry is at or better than the market, stop otherwise: with
                    // Ask 1.1000 a buy at 1.0950 is buy_limit and at 1.1050 buy_stop, while sells
                    // compare against Bid the opposite way.
                    var type = isBuy ? (item.Entry <= quote.Ask ? "buy_limit" : "buy_stop")
                                     : (item.Entry >= quote.Bid ? "sell_limit" : "sell_stop");
                    // The guard lambda holds only while the generation captured before the status
                    // read is unchanged and beforeWrite, if given, still passes.
                    var r = await mcp.ExecuteAsync((c, token) =>
                            c.SendPendingOrderAsync(symbol, type, item.Volume, item.Entry,
                                item.Sl, item.Tp, null, "AI Layout", token, magic, false), ct,
                        () => generation == mcp.Generation && (beforeWrite?.Invoke() ?? true))
                        .ConfigureAwait(false);
                    if (!r.Ok)
                    {
                        // Orders already sent stay in place; with three items and a failure on the
                        // second, the message begins with a count of 1.
                        var prefix = submitted > 0 ? $"已提交 {submitted} 个挂单。" : "";
                        Fail(prefix + "MT5 挂单失败：" + r.Message);
                        return false;
                    }
                    submitted++;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Fail("MT5 挂单失败：" + ex.Message);
                return false;
            }
        }

        if (_bridge.FilesDir == null)
        {
            Error?.Invoke("未检测到 MT5 Files 目录，无法写 pending.flag");
            return false;
        }

        // Each item becomes one entry with lowercase names and the same magic copied into it; an
        // empty list still produces an empty orders array.
        var orders = items.Select(i => new
        {
            action = i.Action,
            entry = i.Entry,
            sl = i.Sl,
            tp = i.Tp,
            volume = i.Volume,
            magic,
            reason = i.Reason,
        }).ToArray();
        var path = Path.Combine(_bridge.FilesDir, FileName);

        // 等上一个挂单队列被 EA 处理（文件被删除）再覆盖
        var deadline = DateTime.UtcNow + MaxWaitForPrevious;
        // Polls every 200 ms. Cancellation here escapes as an exception because this loop lies
        // outside the try.
        while (File.Exists(path))
        {
            if (DateTime.UtcNow > deadline)
            {
                Error?.Invoke("上一条 pending.flag 未被 EA 处理，已强制覆盖");
                break;
            }
            await Task.Delay(200, ct).ConfigureAwait(false);
        }

        try
        {
            // MQL 侧读 "orders" 数组
            var json = JsonSerializer.Serialize(new { orders }, s_opts);
            Error?.Invoke("准备写入 pending.flag: " + json);
            try
            {
                var logPath = Path.Combine(AppPaths.LogsDir, "trades.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} WRITE {path} {json}{Environment.NewLine}";
                await File.AppendAllTextAsync(logPath, line, Encoding.UTF8, ct).ConfigureAwait(false);
            }
            catch { }

            ct.ThrowIfCancellationRequested();
            // A last guard check just before writing; a refusal returns false without raising
            // Error.
            if (beforeWrite != null && !beforeWrite()) return false;
            await File.WriteAllTextAsync(path, json, Encoding.UTF8, ct).ConfigureAwait(false);
            Error?.Invoke("写入 pending.flag 成功: " + path);
            return true;
        }
        catch (System.Exception ex)
        {
            Error?.Invoke("写入 pending.flag 失败: " + ex.Message);
            return false;
        }
    }
}
