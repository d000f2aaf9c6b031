/*
 * Carries out MT5 trade commands and history reads over an MCP transport. Market orders, pending
 * orders, closes, deletes and SL/TP changes each build an argument dictionary and pass it to
 * CallTradeAsync. That method runs the operation guard, the optional BeforeMutation hook and a
 * prepare callback, in that order, before calling the transport, then maps the JSON reply to a
 * TradeResult. A magic number is attached only when the cached tool list shows that the tool's
 * input schema accepts it. History reads check the account login before and after every tool call,
 * and split time windows whose reply reaches HistoryLimit, saving progress to a cache after each
 * step.
 */
using System.Globalization;
using System.Text.Json;
using AiTrader.Protocol;

namespace AiTrader.Services.Mcp;

public sealed partial class Mt5McpClient : IDisposable
{
    /// <summary>
    /// Point distances (slPoints, tpPoints) are used only when the matching price is missing or not
    /// positive. For example, slPrice null with slPoints 50 sets needsSl, while slPrice 1.1 with
    /// slPoints 50 keeps the price. The conversion runs inside the prepare callback, so the quote
    /// is read after CallTradeAsync's guard checks and hook, just before the transport call.
    /// </summary>
    public async Task<TradeResult> SendMarketOrderAsync(string symbol, bool isBuy, double volume,
        double? slPrice, double? tpPrice, string? comment, CancellationToken ct,
        long magic = 0, bool requireMagic = true, int? slPoints = null, int? tpPoints = null)
    {
        var args = new Dictionary<string, object?>
        {
            ["symbol"] = symbol,
            ["type"] = isBuy ? "buy" : "sell",
            ["volume"] = volume
        };
        // Only positive SL/TP prices are sent; zero or missing values are left out of the request.
        if (slPrice is > 0) args["sl"] = slPrice;
        if (tpPrice is > 0) args["tp"] = tpPrice;
        if (!string.IsNullOrWhiteSpace(comment)) args["comment"] = Trim31(comment);
        // required is false, so this call never throws. It returns true when magic is 0 or was
        // attached, and false only when a nonzero magic could not be attached.
        bool hasMagic = await AddMagicAsync("trade_send_market_order", args, magic, false, ct).ConfigureAwait(false);
        // A nonzero magic that the native tool cannot take, with requireMagic set, sends the order
        // through PlaceOrderAsync (flag false) instead of the native call without magic.
        if (magic != 0 && requireMagic && !hasMagic)
        {
            return await PlaceOrderAsync(symbol, isBuy, volume, magic, false, comment,
                slPrice, tpPrice, slPoints, tpPoints, ct).ConfigureAwait(false);
        }

        bool needsSl = slPrice is not > 0 && slPoints is > 0;
        bool needsTp = tpPrice is not > 0 && tpPoints is > 0;
        var first = await CallTradeAsync("trade_send_market_order", args, ct, needsSl || needsTp
            ? async (token) =>
            {
                // Symbols are matched case-insensitively, and only the first matching row is used.
                var quote = (await GetSymbolsAsync(symbol, token).ConfigureAwait(false)).FirstOrDefault(row =>
                    row.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase));
                if (quote is null)
                    throw new McpOperationRejectedException("MT5 未返回 " + symbol + " 的报价，交易未提交");
                var (sl, tp) = SlTpConverter.ForMarketOrder(isBuy, quote.Bid, quote.Ask,
                    needsSl ? slPoints!.Value : 0, needsTp ? tpPoints!.Value : 0,
                    quote.Point, quote.Digits, quote.StopsLevel, quote.TickSize);
                // Every requested side must convert to a price. Throwing here happens inside
                // prepare, before the transport call, so nothing is submitted.
                if ((needsSl && sl is null) || (needsTp && tp is null))
                    throw new McpOperationRejectedException(symbol +
                        " 当前报价无法换算出有效的止损止盈价格，交易未提交");
                // args is the same dictionary that was handed to CallTradeAsync, so these writes
                // change the request about to be sent.
                if (sl is not null) args["sl"] = sl.Value;
                if (tp is not null) args["tp"] = tp.Value;
            } : null).ConfigureAwait(false);
        // Every retcode except 10030, accepted or not, is returned unchanged. A permission denial
        // comes back with retcode 0 and is not retried.
        if (first.Retcode != 10030) return first;
        // 10030: the filling mode is not supported; the order is repeated through the script path.
        return await PlaceOrderAsync(symbol, isBuy, volume, magic, true, comment,
            slPrice, tpPrice, slPoints, tpPoints, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// There is no fallback route here: requireMagic goes straight to AddMagicAsync, so a required
    /// magic the tool cannot accept throws before any call.
    /// </summary>
    public async Task<TradeResult> SendPendingOrderAsync(string symbol, string type, double volume,
        double price, double? slPrice, double? tpPrice, double? stopLimit, string? comment,
        CancellationToken ct, long magic = 0, bool requireMagic = true)
    {
        var args = new Dictionary<string, object?>
        {
            ["symbol"] = symbol,
            ["type"] = type, // buy_limit|sell_limit|buy_stop|sell_stop|buy_stop_limit|sell_stop_limit
            ["volume"] = volume,
            ["price"] = price
        };
        if (slPrice is > 0) args["sl"] = slPrice;
        if (tpPrice is > 0) args["tp"] = tpPrice;
        // stoplimit is included only when it is positive.
        if (stopLimit is > 0) args["stoplimit"] = stopLimit;
        if (!string.IsNullOrWhiteSpace(comment)) args["comment"] = Trim31(comment);
        await AddMagicAsync("trade_send_pending_order", args, magic, requireMagic, ct).ConfigureAwait(false);

        return await CallTradeAsync("trade_send_pending_order", args, ct).ConfigureAwait(false);
    }

    /// <summary>Adds MT5 magic where the tool schema supports it. Throws when the magic is
    /// required but the tool does not accept it.</summary>
    private async Task<bool> AddMagicAsync(string tool, Dictionary<string, object?> args,
        long magic, bool required, CancellationToken ct)
    {
        // Magic 0 means none was requested. The method reports success and adds nothing.
        if (magic == 0) return true;
        // The tool list is fetched once into _tools, and later calls reuse that cached document.
        var doc = _tools ??= await _transport.ListToolsAsync(ct).ConfigureAwait(false);
        if (doc.TryGetProperty("tools", out var ts) && ts.ValueKind == JsonValueKind.Array)
        {
            foreach (var t in ts.EnumerateArray())
            {
                var name = Str(t, "name");
                if (name != tool) continue;
                if (!t.TryGetProperty("inputSchema", out var sch)) continue;
                // Only the presence of a "magic" key under inputSchema.properties counts; its
                // declared type is not checked. An entry with the tool's name but no such key lets
                // the loop go on to the remaining entries.
                if (sch.TryGetProperty("properties", out var props)
                    && props.TryGetProperty("magic", out _))
                { args["magic"] = magic; return true; }
            }
        }
        // This is reached when there is no tools array, when the tool is absent, or when no
        // matching entry lists magic.
        if (required)
            throw new McpOperationRejectedException("当前 MT5 MCP 下单接口不支持魔术号，无法隔离跟单或策略持仓");
        return false;
    }

    public async Task<TradeResult> ClosePositionAsync(string symbol, long ticket, double volume, CancellationToken ct)
    {
        // volume=0 closes the entire position; ticket picks which position.
        var args = new Dictionary<string, object?>
        {
            ["symbol"] = symbol,
            ["position_ticket"] = ticket.ToString(CultureInfo.InvariantCulture)
        };
        // NaN, infinity, a negative volume or a ticket of 0 or less is rejected before any MCP
        // call is made.
        if (!double.IsFinite(volume) || volume < 0 || ticket <= 0)
            throw new McpOperationRejectedException("平仓参数无效，未提交");
        if (volume > 0)
        {
            // A partial close goes through PlaceOrderAsync with closeTicket set, isBuy false,
            // magic 0 and no SL/TP.
            return await PlaceOrderAsync(
                symbol, false, volume, 0, false, null, null, null, null, null, ct, closeTicket: ticket).ConfigureAwait(false);
        }
        // Volume 0 reaches this line and closes the whole position through the native tool.
        return await CallTradeAsync("trade_close_single_position", args, ct).ConfigureAwait(false);
    }

    public Task<TradeResult> DeleteOrderAsync(string symbol, long ticket, CancellationToken ct) =>
        CallTradeAsync("trade_delete_order", new Dictionary<string, object?>
        {
            ["symbol"] = symbol,
            ["order_ticket"] = ticket.ToString(CultureInfo.InvariantCulture)
        }, ct);

    /// <summary>
    /// Unlike the order methods, SL/TP values are not filtered for being positive: null leaves the
    /// key out, and 0 is sent as is.
    /// </summary>
    public Task<TradeResult> ModifySlTpAsync(string symbol, long ticket, bool isPosition,
        double? slPrice, double? tpPrice, CancellationToken ct)
    {
        var args = new Dictionary<string, object?> { ["symbol"] = symbol };
        args[isPosition ? "position_ticket" : "order_ticket"] = ticket.ToString(CultureInfo.InvariantCulture);
        if (slPrice is not null) args["sl"] = slPrice;
        if (tpPrice is not null) args["tp"] = tpPrice;
        return CallTradeAsync("trade_modify_sl_tp", args, ct);
    }

    /// <summary>Executes one mutating MCP tool and maps the reply to a trade result.</summary>
    private async Task<TradeResult> CallTradeAsync(string tool, Dictionary<string, object?> args,
        CancellationToken ct,
        Func<CancellationToken, Task>? prepare = null)
    {
        // The guard is read once and used three times. It is checked before and after the awaited
        // BeforeMutation hook, so state that changes during the hook still blocks the command
        // before prepare runs. It is also passed to the transport call.
        var operationGuard = OperationGuard.Value;
        if (operationGuard?.Invoke() is false)
            throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止");
        if (BeforeMutation is not null) await BeforeMutation(ct).ConfigureAwait(false);
        if (operationGuard?.Invoke() is false)
            throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止");
        if (prepare is not null) await prepare(ct).ConfigureAwait(false);
        string raw;
        try { raw = await _transport.CallToolAsync(tool, args, ct, operationGuard).ConfigureAwait(false); }
        catch (McpToolException ex)
        {
            // Trading permission was refused by the terminal; no other MCP route is tried.
            bool denied = ex.Message ==
                "MCP 工具报错：Tool '" + tool + "' trading is not permitted";
            string message = ex.Message;
            if (denied)
            {
                // This flag records the native permission refusal on the client.
                _nativePermissionRejected = true;
                try
                {
                    // Attach a permission snapshot from the account-info tool; failures here are ignored.
                    var info = await _transport.CallToolAsync("get_trading_account_info", null, ct).ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(info);
                    var root = doc.RootElement;
                    var evidence = new List<string>();
                    foreach (var section in new[] { "terminal", "account" })
                    {
                        if (!root.TryGetProperty(section, out var value)) continue;
                        string[] names = section == "terminal"
                            ? ["build", "server_connected", "experts_trade_allowed", "mcp_trade_allowed"]
                            : ["read_only", "trade_allowed", "trade_expert"];
                        foreach (var name in names)
                        {
                            if (!value.TryGetProperty(name, out var item)) continue;
                            // Only number and boolean fields enter the snapshot, giving entries
                            // such as "account.trade_allowed=false". Strings, objects and nulls
                            // are skipped.
                            bool scalar = item.ValueKind is JsonValueKind.Number
                                or JsonValueKind.True or JsonValueKind.False;
                            if (scalar) evidence.Add($"{section}.{name}={item}");
                        }
                    }
                    message += "；拒单后权限快照：" + string.Join(", ", evidence);
                }
                catch { }
            }
            // The result carries retcode 0 and order 0. The fifth argument gets denied, a slot
            // that the parsed-reply path always fills with false.
            return new TradeResult(false, 0, message, 0, denied, false, 0);
        }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Replies may wrap their fields in a "result" object; the fields are read from inside
            // it when present.
            if (root.TryGetProperty("result", out var r)) root = r;
            // A missing or unparsable retcode reads as 0 through Num.
            var rc = (int)Num(root, "retcode");
            // The first listed key with an integer value wins.
            long order = Integer(root, "order", "order_ticket", "ticket", "position",
                "deal_ticket");
            var comment = new[] { "comment", "retcode_details", "retcode_description", "message" }
                .Select(name => Str(root, name)).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
            // 10008–10010 count as accepted; retcode 0 counts only when an order ticket came back.
            bool ok = rc is 10008 or 10009 or 10010 || rc == 0 && order > 0;
            if (!ok && rc != 0)
                comment = $"MT5 返回码 {rc}：{(comment.Length > 0 ? comment : rc == 10030 ? "不支持的成交方式" : "交易被拒绝")}";
            // "position" is also in the order key list, so a reply that carries only "position"
            // reports the same value as order and position.
            long position = Integer(root, "position", "position_ticket");
            return new TradeResult(ok, rc, comment, order, false, false, position);
        }
        catch (JsonException ex)
        {
            // Transport succeeded but the body is unreadable, so the outcome is unknown.
            throw new InvalidOperationException("MCP 交易应答无法解析，执行结果未知", ex);
        }
    }

    /// <summary>
    /// Returns the root if it is an array, or else the first array-valued property in document
    /// order. A root that is neither an array nor an object makes EnumerateObject throw.
    /// </summary>
    private static bool TryFindArray(JsonElement root, out JsonElement arr)
    {
        if (root.ValueKind == JsonValueKind.Array) { arr = root; return true; }
        foreach (var p in root.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.Array) { arr = p.Value; return true; }
        arr = default; return false;
    }

    /// <summary>
    /// A name whose value is null, an object or an array falls through to the next name. Numbers
    /// and booleans come back as their raw JSON text.
    /// </summary>
    private static string Str(JsonElement e, params string[] names)
    {
        foreach (var n in names)
            if (e.TryGetProperty(n, out var v))
            {
                if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
                if (v.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) return v.ToString();
            }
        return "";
    }

    /// <summary>
    /// Strings are parsed with NumberStyles.Any in the invariant culture. A missing key and an
    /// explicit 0 both give 0.
    /// </summary>
    private static double Num(JsonElement e, params string[] names)
    {
        foreach (var n in names)
            if (e.TryGetProperty(n, out var v))
            {
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
                if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var p)) return p;
            }
        return 0;
    }

    /// <summary>
    /// Like Num but distinguishes "missing" from "explicitly 0"; non-finite values count as missing.
    /// </summary>
    private static double? TryNum(JsonElement e, string name)
    {
        // Because v.ToString() is parsed whatever the value kind, a number 1.5 and a string "1.5"
        // both work. Booleans, objects and text that is not numeric give null.
        return e.TryGetProperty(name, out var v)
            && double.TryParse(v.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
            && double.IsFinite(n) ? n : null;
    }

    /// <summary>
    /// JSON integers may arrive as number or string; a missing value becomes 0.
    /// </summary>
    private static long Integer(JsonElement e, params string[] names) =>
        TryLong(e, names) ?? 0;

    /// <summary>
    /// A number that does not fit Int64, such as 1.5, fails TryGetInt64, and the next name is
    /// tried.
    /// </summary>
    private static long? TryLong(JsonElement e, params string[] names)
    {
        foreach (var n in names)
        {
            if (!e.TryGetProperty(n, out var v)) continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var raw)) return raw;
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        }
        return null;
    }

    /// <summary>
    /// Besides numeric text, the account-mode names map to fixed codes: netting or retail_netting
    /// to 0, exchange to 1, hedging or retail_hedging to 2. Any other text moves on to the next
    /// name.
    /// </summary>
    private static int? TryInt(JsonElement e, params string[] names)
    {
        foreach (var name in names)
        {
            if (!e.TryGetProperty(name, out var value)) continue;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
                return number;
            if (value.ValueKind != JsonValueKind.String) continue;
            var text = value.GetString()?.Trim();
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number;
            // Newer bridges expose MT5 mode as a machine-readable name.
            if (string.Equals(text, "netting", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "retail_netting", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(text, "exchange", StringComparison.OrdinalIgnoreCase))
                return 1;
            if (string.Equals(text, "hedging", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "retail_hedging", StringComparison.OrdinalIgnoreCase))
                return 2;
        }
        return null;
    }

    /// <summary>
    /// Accepts JSON booleans, "true"/"false" text in any case, and integers, where any nonzero
    /// value such as 2 means true. When nothing matches, value is false and the result is false.
    /// </summary>
    private static bool TryBool(JsonElement e, out bool value, params string[] names)
    {
        foreach (var name in names)
        {
            if (!e.TryGetProperty(name, out var raw)) continue;
            if (raw.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                value = raw.GetBoolean();
                return true;
            }
            if (raw.ValueKind == JsonValueKind.String && bool.TryParse(raw.GetString(), out value))
                return true;
            if (raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out var flag))
            {
                value = flag != 0;
                return true;
            }
        }
        value = false;
        return false;
    }

    /// <summary>Normalizes buy / buy_limit / buy_stop → "buy" and sell* → "sell". MCP servers vary.</summary>
    private static string NormalizeSide(string raw)
    {
        // "buy" is tested first, so text containing both words yields "buy". Null becomes an empty
        // string.
        var s = (raw ?? "").ToLowerInvariant();
        if (s.Contains("buy")) return "buy";
        if (s.Contains("sell")) return "sell";
        return s; // unknown — returned as is
    }

    /// <summary>
    /// MT5 returns broker server-local time as a string like
    /// <c>yyyy.MM.dd HH:mm:ss</c>. The result is returned in
    /// <see cref="DateTimeKind.Unspecified"/> on purpose, as the broker's wall clock.
    /// </summary>
    internal static DateTime? ParseBrokerTime(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        string[] formats =
        {
            "yyyy.MM.dd HH:mm:ss", "yyyy.MM.dd HH:mm",
            "yyyy.MM.dd",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"
        };
        // A trailing Z is removed so that ISO text parses as a wall-clock value. The exact formats
        // are tried first, then the general invariant-culture parse.
        if (DateTime.TryParseExact(s.Trim().TrimEnd('Z'), formats,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            return dt;
        if (DateTime.TryParse(s.Trim().TrimEnd('Z'), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return dt;
        return null;
    }

    /// <summary>
    /// Parses MT5's server-local string and turns the <em>wall-clock digits</em> directly
    /// into a Unix timestamp; 0 when the text cannot be parsed.
    /// </summary>
    private static long BrokerSeconds(string? s)
    {
        var dt = ParseBrokerTime(s);
        // ToUnix treats the parsed digits as UTC, so differences between two broker times are
        // correct seconds, but the value is shifted by the broker's offset from UTC.
        return dt is null ? 0 : ToUnix(dt.Value);
    }

    /// <summary>Unix seconds for a wall-clock that we treat as UTC.</summary>
    private static long ToUnix(DateTime brokerWallClock) =>
        (long)(DateTime.SpecifyKind(brokerWallClock, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>Broker wall-clock rendered without a time zone for MCP arguments.</summary>
    private static string Iso(DateTime brokerWallClock) =>
        brokerWallClock.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Cuts text longer than 31 characters down to its first 31. It is applied to every order
    /// comment before sending.
    /// </summary>
    private static string Trim31(string s) =>
        s.Length > 31 ? s.Substring(0, 31) : s;

    /// <summary>
    /// Empty text becomes a placeholder, and longer text is cut to 200 characters.
    /// </summary>
    private static string Brief(string s) =>
        string.IsNullOrEmpty(s) ? "(无详情)" : s.Length <= 200 ? s : s.Substring(0, 200);

    /// <summary>
    /// Disposing the client disposes its transport.
    /// </summary>
    public void Dispose() => _transport.Dispose();

    /// <summary>
    /// Forwards to CallHistoryRawAsync, passing null for the second and sixth arguments.
    /// </summary>
    public Task<Mt5HistoryBatch> ReadHistoryAsync(long account, DateTime? from, DateTime to,
        CancellationToken ct, string? checkpointPath = null) =>
        CallHistoryRawAsync(account, null, to, checkpointPath, from, null, ct);

    private async Task<(string Currency, string AccountingUnit, double? Balance)> ReadAccountEvidenceAsync(
        long account, CancellationToken ct)
    {
        // Going through ReadHistoryToolAsync means the account login is checked both before and
        // after this call.
        using var document = JsonDocument.Parse(await ReadHistoryToolAsync(
            "get_trading_account_info", account, null, ct).ConfigureAwait(false));
        var root = document.RootElement;
        // Account fields may sit under "account" or directly at the root.
        var accountRow = root.TryGetProperty("account", out var nested) ? nested : root;
        // A missing login reads as 0, so it also fails this check for any nonzero account.
        if (Integer(accountRow, "login") != account)
            throw new InvalidOperationException("MT5 账号资料身份不匹配");
        string currency = Str(accountRow, "currency");
        string accountingUnit = Str(accountRow, "accounting_unit", "account_unit", "unit");
        // Balance is null when HistoryNumber reports no usable value.
        double? balance = HistoryNumber(accountRow, "balance", out double rawBalance)
            ? rawBalance : null;
        return (currency, accountingUnit, balance);
    }

    private async Task ReadHistoryWindowsAsync(string tool, string[] fields, long account,
        HistoryReadCache cache, List<JsonElement>[] outputs, List<string> gaps,
        CancellationToken ct)
    {
        // A window whose reply reaches the limit is split in two and the older half is read
        // first. Progress is saved after every step.
        var progress = cache.GetTool(tool, fields.Length);
        // This counter caps one call at 4096 windows. Hitting the cap records a gap and returns
        // without copying rows into outputs.
        int windows = 0;
        while (progress.Pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            // Pending works as a stack, and the last window is read first. A split pushes the
            // newer half and then the older half, so the older half is popped next.
            var window = progress.Pending[^1];
            if (++windows > 4096)
            {
                gaps.Add("历史分段超过本轮读取预算，范围尚未完成");
                return;
            }
            var args = new Dictionary<string, object?>
            {
                ["datetime_to"] = Iso(window.To), ["limit"] = HistoryLimit,
            };
            // A window with no From is open-ended and sends only datetime_to.
            if (window.From is { } from) args["datetime_from"] = Iso(from);
            string raw = await ReadHistoryToolAsync(tool, account, args, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            var arrays = new JsonElement[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                if (!doc.RootElement.TryGetProperty(fields[i], out arrays[i]) ||
                    arrays[i].ValueKind != JsonValueKind.Array)
                {
                    // Rows gathered so far stay in progress but are not copied to outputs when a
                    // gap stops the read.
                    gaps.Add(tool + " 应答缺少 " + fields[i] + " 数组");
                    return;
                }
            }
            long count = arrays.Sum(r => (long)r.GetArrayLength());
            // The count is summed across all fields. Two arrays that together reach HistoryLimit
            // force a split even when each one alone is below it.
            if (count >= HistoryLimit)
            {
                // An open-ended window is split from the Unix epoch.
                var start = window.From ?? DateTime.UnixEpoch;
                // For example, a start at 0 s and To at 100 s give a width of 100, a middle at 50,
                // and windows [0,50] and [50,100] that share their boundary.
                long width = (long)(window.To - start).TotalSeconds;
                // A window of one second or less cannot be halved further, so it is recorded as a
                // gap.
                if (width <= 1)
                {
                    gaps.Add(tool + " 在 " + Iso(start) + " 的一秒时间段达到上限，历史尚未完成");
                    return;
                }
                var middle = start.AddSeconds(width / 2);
                progress.Pending.RemoveAt(progress.Pending.Count - 1);
                progress.Pending.Add(new(middle, window.To));
                progress.Pending.Add(new(start, middle));
                // Saving after each split keeps the stored pending list in step with the in-memory
                // one.
                await cache.SaveAsync(ct).ConfigureAwait(false);
                continue;
            }
            for (int i = 0; i < arrays.Length; i++)
                progress.Rows[i].AddRange(arrays[i].EnumerateArray().Select(row => row.Clone()));
            progress.Pending.RemoveAt(progress.Pending.Count - 1);
            await cache.SaveAsync(ct).ConfigureAwait(false);
        }
        // Accumulated rows reach outputs only once every pending window has been read.
        for (int i = 0; i < outputs.Length; i++) outputs[i].AddRange(progress.Rows[i]);
    }

    private async Task<string> ReadHistoryToolAsync(string tool, long account, object? args,
        CancellationToken ct)
    {
        // The login is checked both before and after the call, so an account switch during the
        // call rejects the reply.
        await VerifyHistoryAccountAsync(account, ct).ConfigureAwait(false);
        string raw = await _transport.CallToolAsync(tool, args, ct).ConfigureAwait(false);
        await VerifyHistoryAccountAsync(account, ct).ConfigureAwait(false);
        return raw;
    }

    private async Task VerifyHistoryAccountAsync(long account, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (await GetAccountLoginAsync(ct).ConfigureAwait(false) != account)
            throw new InvalidOperationException("MT5 在历史读取期间切换了账户，已拒收结果");
    }
}
