/*
 * Places an MT5 market order, or only validates it, or partially closes a given position, by
 * running an installed script on an open chart through MCP tools and then reading the script's
 * receipt from the expert journal. Before submitting, it checks the available tools, the symbol's
 * filling rules, the account login, a matching chart and the terminal's local time, and then
 * builds a comma-separated parameter string. The account and the operation guard are checked again
 * just before chart_add_script is called. After that, the journal is polled for a line tagged with
 * a fresh request id until IocConfirmationTimeout passes.
 */
using System.Globalization;
using System.Text.Json;
using AiTrader.Models;

namespace AiTrader.Services.Mcp;

public sealed partial class Mt5McpClient : IDisposable
{
    public async Task<TradeResult> PlaceOrderAsync(
        string symbol,
        bool isBuy,
        double volume,
        long magic,
        bool requireIoc,
        string? comment,
        double? sl,
        double? tp,
        int? slPoints,
        int? tpPoints,
        CancellationToken ct,
        bool validateOnly = false,
        long closeTicket = 0)
    {
        // Set just before chart_add_script is called; the generic catch uses it to choose between
        // "not submitted" and "result unconfirmed".
        var submitted = false;
        // The guard is read once, so the same delegate is tested at entry, before submission and
        // inside the transport; a null guard makes Allowed false, so every call is rejected.
        var operationGuard = OperationGuard.Value;
        bool Allowed() => operationGuard is not null && operationGuard();
        try
        {
            if (!Allowed())
                throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止");
            // The tool list is fetched once and cached in _tools for all later calls.
            var tools = _tools ??= await _transport.ListToolsAsync(ct).ConfigureAwait(false);
            var names = tools.GetProperty("tools").EnumerateArray().Select(e => Str(e, "name")).ToHashSet();
            // If any of these tools is missing, a failure result is returned before anything is
            // sent.
            foreach (var required in new[] { "get_workspace_info", "write_binary_file", "chart_add_script", "list_open_charts", "get_time_information", "get_expert_journal" })
                if (!names.Contains(required))
                    return new TradeResult(false, 10_030, $"MT5 不支持所需成交方式，且 MCP 缺少兼容工具 {required}", 0, false, true);
            // The parameter string uses ',' and '=' as delimiters, so a symbol containing them or
            // whitespace or line breaks is refused, as are a non-finite or non-positive volume and
            // a negative magic.
            if (symbol != Symbol || symbol.IndexOfAny([',', '=', ' ', '\r', '\n']) >= 0 ||
                !double.IsFinite(volume) || volume <= 0 || magic < 0)
                throw new McpOperationRejectedException("IOC 交易品种或参数无效，未提交");
            var rules = await _transport.CallToolAsync("get_marketwatch_symbols", new { select = symbol }, ct)
                .ConfigureAwait(false);
            using var rulesDoc = JsonDocument.Parse(rules);
            // Matches on either "name" or "symbol", ignoring case; if nothing matches, the default
            // element goes to SelectScriptFilling.
            var target = rulesDoc.RootElement.GetProperty("symbols").EnumerateArray()
                .FirstOrDefault(e => Str(e, "name", "symbol").Equals(symbol, StringComparison.OrdinalIgnoreCase));
            var filling = SelectScriptFilling(target, requireIoc);
            if (filling is null)
                return new TradeResult(false, 10_030, requireIoc ? "品种不支持 IOC，交易未提交" : "无法确认品种支持的成交方式，交易未提交", 0, false, true);
            var account = await GetAccountLoginAsync(ct).ConfigureAwait(false);
            if (account <= 0) throw new McpOperationRejectedException("无法验证 IOC 交易账户，未提交");

            // For a partial close, live positions are read again and the magic and comment are
            // taken from that position, replacing the caller's values.
            if (closeTicket > 0)
            {
                var before = new StatusSnapshot();
                await FillPositionsAsync(before, ct).ConfigureAwait(false);
                var position = before.Positions.FirstOrDefault(p => p.Ticket == closeTicket &&
                    string.Equals(p.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
                if (position is null)
                    throw new McpOperationRejectedException("部分平仓持仓已不存在或品种已变化，未提交");
                magic = position.Magic;
                comment = position.Comment;
            }
            var chartsRaw = await _transport.CallToolAsync("list_open_charts", null, ct).ConfigureAwait(false);
            using var chartsDoc = JsonDocument.Parse(chartsRaw);
            // With an empty _iocTimeframe, only H1 charts qualify; otherwise the timeframe is
            // matched by suffix, so "M15" matches "PERIOD_M15". The first matching chart id is
            // used.
            var charts = chartsDoc.RootElement.GetProperty("charts").EnumerateArray()
                .Where(e => Str(e, "symbol").Equals(symbol, StringComparison.OrdinalIgnoreCase) &&
                            (string.IsNullOrEmpty(_iocTimeframe)
                                ? Str(e, "timeframe") == "PERIOD_H1"
                                : Str(e, "timeframe").EndsWith(_iocTimeframe, StringComparison.OrdinalIgnoreCase)));
            var chartId = charts
                .Select(e => Str(e, "chart_id", "id"))
                .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(chartId))
                throw new McpOperationRejectedException($"请在 MT5 打开 {symbol} 图表以执行 IOC 兼容下单");

            var timeRaw = await _transport.CallToolAsync("get_time_information", null, ct).ConfigureAwait(false);
            using var timeDoc = JsonDocument.Parse(timeRaw);
            // The terminal's local time anchors the journal search window, from 2 seconds before
            // it to 5 minutes after it.
            var localTime = Str(timeDoc.RootElement, "local_time", "local_computer_time");
            if (!DateTime.TryParse(localTime, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var localDateTime))
                throw new McpOperationRejectedException("无法读取 MT5 本地时间，IOC 交易未提交");
            await PrepareIocScriptAsync(ct).ConfigureAwait(false);

            var requestId = Guid.NewGuid().ToString("N");
            // Each character of the trimmed comment becomes four hex digits, so "AB" gives
            // "00410042". This keeps commas and equals signs out of the parameter list.
            var commentHex = string.Concat(Trim31(comment ?? "").Select(c => ((int)c).ToString("X4", CultureInfo.InvariantCulture)));
            // "R" formatting keeps the doubles round-trippable. A missing sl or tp is sent as 0,
            // missing point distances as -1, and ExecutionMode is 0 for validation only.
            var parameters =
                $"RequestId={requestId},ExpectedLogin={account},TradeSymbol={symbol},Side={(isBuy ? 0 : 1)}," +
                $"Lots={volume.ToString("R", CultureInfo.InvariantCulture)},FillingMode={filling}," +
                $"StopLoss={(sl ?? 0).ToString("R", CultureInfo.InvariantCulture)}," +
                $"TakeProfit={(tp ?? 0).ToString("R", CultureInfo.InvariantCulture)},Magic={magic},CommentHex={commentHex}," +
                $"StopLossPoints={slPoints ?? -1},TakeProfitPoints={tpPoints ?? -1}," +
                $"ExecutionMode={(validateOnly ? 0 : 1)}";
            if (closeTicket > 0) parameters += $",PositionTicket={closeTicket}";

            // The hook runs before the final account and guard check, so whatever it does is
            // followed by a fresh test.
            if (BeforeMutation != null)
                await BeforeMutation(ct).ConfigureAwait(false);
            // Re-check only immediately before the request crosses the transport boundary.
            if (await GetAccountLoginAsync(ct).ConfigureAwait(false) != account || !Allowed())
                throw new McpOperationRejectedException("IOC 提交前账户或交易状态已变化");
            // Cancellation is checked last, so a cancelled call is never marked as submitted.
            ct.ThrowIfCancellationRequested();
            submitted = true;
            // Allowed is passed along so the transport can consult the guard once more.
            await _transport.CallToolAsync("chart_add_script",
                    new
                    {
                        chart_id = chartId,
                        script_path = _iocScriptPath,
                        parameters
                    }, ct, Allowed)
                .ConfigureAwait(false);
            var deadline = DateTime.UtcNow + IocConfirmationTimeout;
            // The trailing space separates the 32-character id from the JSON receipt. The
            // server-side pattern drops it, while the local IndexOf uses the full marker.
            var marker = "AiTraderIOC:" + requestId + " ";
            do
            {
                var logRaw = await _transport.CallToolAsync("get_expert_journal", new
                {
                    from = localDateTime.AddSeconds(-2).ToString("s", CultureInfo.InvariantCulture),
                    to = localDateTime.AddMinutes(5).ToString("s", CultureInfo.InvariantCulture),
                    pattern = marker.TrimEnd(),
                    limit = 10
                }, ct).ConfigureAwait(false);
                using var logDoc = JsonDocument.Parse(logRaw);
                // The first record carrying the marker decides the result, and the method returns
                // from inside the loop.
                foreach (var entry in logDoc.RootElement.GetProperty("records").EnumerateArray())
                {
                    var line = Str(entry, "message");
                    var start = line.IndexOf(marker, StringComparison.Ordinal);
                    if (start < 0) continue;
                    using var receipt = JsonDocument.Parse(line[(start + marker.Length)..]);
                    var root = receipt.RootElement;
                    var validationOnly = root.TryGetProperty("validation_only", out var vo) &&
                                         vo.ValueKind == JsonValueKind.True;
                    var attempted = root.TryGetProperty("attempted", out var at) &&
                                    at.ValueKind == JsonValueKind.True;
                    var retcode = (int)Num(root, "retcode");
                    // In validation mode, success needs both validation_only and valid to be true.
                    // Otherwise the receipt must not be validation-only, must report attempted,
                    // and its retcode must be one of the three listed values.
                    var ok = validateOnly
                        ? validationOnly &&
                          root.TryGetProperty("valid", out var valid) && valid.ValueKind == JsonValueKind.True
                        : !validationOnly && attempted && retcode is 10009 or 10008 or 10010;
                    var msg = Str(root, "comment");
                    if (!ok && retcode != 0) msg = $"MT5 返回码 {retcode}：{msg}";
                    // The sixth argument is true when the script reports that it did not attempt
                    // the trade.
                    return new TradeResult(ok, retcode, msg,
                        Integer(root, "order"), false, !attempted,
                        Integer(root, "position", "position_ticket"));
                }
                // Polls every 200 ms; the body runs at least once even if the deadline has already
                // passed.
                await Task.Delay(200, ct).ConfigureAwait(false);
            } while (DateTime.UtcNow < deadline);
            // On timeout the result is unconfirmed rather than marked unsent, so the order may
            // exist in MT5.
            return new TradeResult(false, 0, "IOC 交易结果未确认，请核对 MT5 持仓；不会自动重发", 0, false, false);
        }
        catch (McpOperationRejectedException)
        {
            // Guard and validation rejections propagate to the caller instead of being turned into
            // a TradeResult.
            throw;
        }
        catch (McpToolException ex) when (ex.Message == "MCP 工具报错：Tool 'chart_add_script' specified script not found in base")
        {
            // This matches only this exact tool message; the flag records that the installed
            // script was not found.
            _scriptNeedsRestart = true;
            WriteDiagnostic("IOC：MT5 未找到已安装的兼容脚本，本次指令未提交。");
            return new TradeResult(false, 0,
                "MT5 下单环境暂未就绪，本次订单未提交。请稍后重试。",
                0, false, true);
        }
        catch (Exception ex)
        {
            WriteDiagnostic("IOC MT5 兼容交易：" + ex.Message);
            // Any other failure after submitted was set is reported as unconfirmed, and before
            // that as not submitted.
            var message = submitted ? "交易结果未确认，请核对 MT5 持仓。" : "MT5 下单环境暂未就绪，本次订单未提交。请稍后重试。";
            return new TradeResult(false, 0, message, 0, false, !submitted);
        }
    }
}
