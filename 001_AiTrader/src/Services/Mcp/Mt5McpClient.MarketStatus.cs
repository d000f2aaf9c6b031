/*
 * Both methods drive an MT5 terminal through the MCP transport in the same way. Each picks an open
 * chart, preferring one for the requested symbol, and reads the terminal's local time. It then
 * launches a script on that chart, tagged with a fresh request id, and polls the expert journal
 * for a line carrying that id, parsing the JSON after the tag. The calendar path starts its script
 * with a startup repair and retries, returning the raw receipt, while the market path installs its
 * probe once and maps the receipt into a status with a quote.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AiTrader.Services.Mcp;

/// <summary>
/// 经 MCP 会话访问 MT5 终端的服务。
/// </summary>
public sealed partial class Mt5McpClient : IDisposable
{
    /// <summary>在一个已打开的图表上运行日历跟单脚本，并从专家日志读取本次请求的回执。</summary>
    private async Task<JsonElement?> TryDiscoverScriptAsync(
        string symbol, bool verifyTrading, Func<bool>? allowed, long account,
        string server, Func<string, string, string> parameters, CancellationToken ct)
    {
        using var charts = JsonDocument.Parse(await _transport.CallToolAsync(
            "list_open_charts", null, ct).ConfigureAwait(false));
        // OrderByDescending on the bool puts charts whose symbol matches first; the stable sort
        // keeps the terminal's order otherwise, so any chart with a non-blank id serves as a
        // fallback.
        var chartId = charts.RootElement.GetProperty("charts").EnumerateArray()
            .OrderByDescending(chart => Str(chart, "symbol", "Symbol")
                .Equals(symbol, StringComparison.OrdinalIgnoreCase))
            .Select(chart => Str(chart, "chart_id", "id"))
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
        // Having no chart at all is an error here, whereas the market probe below returns null in
        // the same case.
        if (chartId is null)
            throw new McpOperationRejectedException("请在 MT5 打开一个图表以运行日历跟单。");

        using var timeDoc = JsonDocument.Parse(await _transport.CallToolAsync(
            "get_time_information", null, ct).ConfigureAwait(false));
        // The terminal's own clock, not this machine's, anchors the journal search window used
        // later.
        if (!DateTime.TryParse(
                Str(timeDoc.RootElement, "local_time", "local_computer_time"),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime))
            throw new McpOperationRejectedException("无法读取 MT5 本地时间，无法核对订单回执。");
        // A configured path wins; otherwise the script is installed into the MQL5 folder on every
        // call, since the result is not stored here.
        var scriptPath = _calendarFollowScriptPath ?? await InstallCalendarScriptLocallyAsync(
            await GetMql5FolderAsync(ct).ConfigureAwait(false), false, ct).ConfigureAwait(false);
        var requestId = Guid.NewGuid().ToString("N");
        // Each character of the uppercased server name becomes four hex digits of its UTF-16 code,
        // e.g. "ab" becomes "AB" and then "00410042".
        var serverHex = string.Concat(server.ToUpperInvariant().Select(ch => ((int)ch).ToString("X4", CultureInfo.InvariantCulture)));
        var scriptArguments = new
        {
            chart_id = chartId,
            script_path = scriptPath,
            parameters = parameters(requestId, serverHex)
        };

        if (!await TryStartCalendarScriptAsync(scriptArguments, symbol, verifyTrading, allowed, account, ct)
                .ConfigureAwait(false))
        {
            // 脚本未能启动：仅对本地终端尝试修复启动环境，然后逐次延后重试。
            var mql5 = LocalMt5Terminal.IsLocalEndpoint(_setupEndpoint)
                ? await GetMql5FolderAsync(ct).ConfigureAwait(false)
                : null;
            // Trimming the trailing separator first makes GetDirectoryName return the parent of
            // the MQL5 folder, the terminal data directory, rather than the folder itself.
            var dataDirectory = mql5 is null
                ? null
                : Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(mql5));
            var started = false;
            // EnsureAutoStartup is synchronous, so it runs on the thread pool, and retries happen
            // only when it reports success.
            if (dataDirectory is not null
                && await Task.Run(
                    () => Mt5Setup.EnsureAutoStartup(dataDirectory, restart: true),
                    ct).ConfigureAwait(false))
            {
                // Four attempts, with waits of 250, 500 and 750 ms before the second to fourth,
                // about 1.5 s in total.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    if (attempt > 0)
                        await Task.Delay(250 * attempt, ct).ConfigureAwait(false);
                    started = await TryStartCalendarScriptAsync(scriptArguments, symbol, verifyTrading, allowed, account, ct)
                        .ConfigureAwait(false);
                    if (started)
                        break;
                }
            }

            if (!started)
            {
                WriteDiagnostic("日历跟单：MT5 未找到已安装的日历跟单脚本，自动恢复未成功，本次指令未提交。");
                throw new Mt5TradingEnvironmentUnavailableException();
            }
        }

        // The trailing space is required locally so the receipt JSON starts right after the
        // marker, while the journal filter is sent without it.
        var marker = $"AiTraderCalendar:{requestId} ";
        var receiptDeadline = DateTime.UtcNow.AddSeconds(8);
        do
        {
            // The window runs from 2 s before the terminal's local time to 5 minutes after, capped
            // at 10 records.
            using var journal = JsonDocument.Parse(await _transport.CallToolAsync(
                "get_expert_journal", new
                {
                    from_time = localTime.AddSeconds(-2).ToString("s", CultureInfo.InvariantCulture),
                    to_time = localTime.AddMinutes(5).ToString("s", CultureInfo.InvariantCulture),
                    message_contains = marker.TrimEnd(),
                    limit = 10
                }, ct).ConfigureAwait(false));
            foreach (var record in journal.RootElement.GetProperty("records").EnumerateArray())
            {
                var message = Str(record, "message");
                var at = message.IndexOf(marker, StringComparison.Ordinal);
                if (at < 0)
                    continue;
                // Everything after the marker must be valid JSON; otherwise JsonDocument.Parse
                // throws and the exception leaves the method.
                using var receipt = JsonDocument.Parse(message[(at + marker.Length)..]);
                // Clone keeps the element usable after the receipt document is disposed.
                return receipt.RootElement.Clone();
            }

            // Polls are 200 ms apart; the do-while runs at least once and checks the 8 s deadline
            // only after each wait.
            await Task.Delay(200, ct).ConfigureAwait(false);
        }
        while (DateTime.UtcNow < receiptDeadline);
        return null;
    }

    /// <summary>
    /// 在图表上运行市场时段探针脚本，并从专家日志读取该品种的开闭市状态、时段剩余时长与报价。
    /// 读取失败时返回 null。
    /// </summary>
    public async Task<Mt5AnalysisMarketStatus?> TryReadMarketStatusAsync(
        string symbol, long account, TimeProvider clock, CancellationToken ct)
    {
        // The probe is installed only on the first call, and its path is cached on this instance.
        _marketProbePath ??= await InstallEmbeddedScriptAsync(
            "McpMarketSession", "AiTrader.Mcp.MarketSession.ex5", ct).ConfigureAwait(false);
        using var charts = JsonDocument.Parse(await _transport.CallToolAsync(
            "list_open_charts", null, ct).ConfigureAwait(false));
        // 优先选择目标品种的图表。
        var chartId = charts.RootElement.GetProperty("charts").EnumerateArray()
            .OrderBy(e => Str(e, "symbol").Equals(symbol, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(e => Str(e, "chart_id", "id")).FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
        if (chartId is null) return null;
        using var timeDoc = JsonDocument.Parse(await _transport.CallToolAsync(
            "get_time_information", null, ct).ConfigureAwait(false));
        if (!DateTime.TryParse(Str(timeDoc.RootElement, "local_time", "local_computer_time"),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var localTime))
            return null;
        var requestId = Guid.NewGuid().ToString("N");
        // This injected time stamps the quote and is the base for the session end, independent of
        // the terminal clock.
        var requestUtc = clock.GetUtcNow();
        await _transport.CallToolAsync("chart_add_script", new
        {
            chart_id = chartId,
            script_path = _marketProbePath,
            parameters = $"RequestId={requestId},ExpectedLogin={account.ToString(CultureInfo.InvariantCulture)},ProbeSymbol={symbol}"
        }, ct).ConfigureAwait(false);

        var marker = $"AiTraderMarket:{requestId} ";
        var deadline = DateTime.UtcNow.AddSeconds(8);
        do
        {
            using var journal = JsonDocument.Parse(await _transport.CallToolAsync(
                "get_expert_journal", new
                {
                    from_time = localTime.AddSeconds(-2).ToString("s", CultureInfo.InvariantCulture),
                    to_time = localTime.AddMinutes(5).ToString("s", CultureInfo.InvariantCulture),
                    message_contains = marker.TrimEnd(),
                    limit = 10
                }, ct).ConfigureAwait(false));
            foreach (var record in journal.RootElement.GetProperty("records").EnumerateArray())
            {
                var message = Str(record, "message");
                var at = message.IndexOf(marker, StringComparison.Ordinal);
                if (at < 0) continue;
                using var receipt = JsonDocument.Parse(message[(at + marker.Length)..]);
                // Code 1 means open, 2 means closed, and any other number is unknown.
                var state = receipt.RootElement.GetProperty("state").GetInt32() switch
                {
                    1 => AnalysisMarketState.Open,
                    2 => AnalysisMarketState.Closed,
                    _ => AnalysisMarketState.Unknown
                };
                // IsValid on the quote decides whether it is returned or replaced by null.
                var quote = new AiTrader.Protocol.MarketQuoteDto(
                    receipt.RootElement.GetProperty("bid").GetDouble(),
                    receipt.RootElement.GetProperty("ask").GetDouble(),
                    null,
                    requestUtc.UtcDateTime,
                    null);
                // sessionFor, in seconds, is clamped to 0 through 86400, so 3600 gives requestUtc
                // plus one hour, -5 gives requestUtc, and 100000 gives plus 24 hours.
                return new Mt5AnalysisMarketStatus(state,
                    requestUtc.AddSeconds(Math.Clamp(receipt.RootElement.GetProperty("sessionFor").GetInt32(), 0, 86_400)),
                    quote.IsValid ? quote : null);
            }
            await Task.Delay(200, ct).ConfigureAwait(false);
        }
        while (DateTime.UtcNow < deadline);
        return null;
    }
}
