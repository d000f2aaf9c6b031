/*
 * Reads terminal state through the MCP transport and turns each JSON reply into model objects:
 * symbols and quotes, account figures and trading permissions, open positions and pending orders,
 * closed-trade results, and chart bars. GetStatusAsync runs these reads in a fixed order. Trading
 * permission starts from the symbol's trade mode, and each later check can only narrow it. The
 * account login is read again at the end to catch an account switch. Configure clears the cached
 * tool list and script paths that other members fill lazily. A missing positions, orders or
 * symbols array throws instead of being read as empty.
 */
using System.Globalization;
using System.Text.Json;
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.Services.Mcp;

/// <summary>
/// MetaTrader 5 客户端：经终端 MCP 读取账户、行情、持仓、订单和 K 线。
/// </summary>
public sealed partial class Mt5McpClient : IDisposable
{
    /// <summary>
    /// Builds close progress for one position from history rows. Every row whose position_id equals
    /// the ticket must describe the same aggregate; if there are no rows or they conflict, the
    /// result is null. Closed is true only when the close volume equals the open volume within
    /// 1e-9. For example, open 1.0 and close 0.4 gives a partial result with Closed false.
    /// </summary>
    internal static AiTrader.Models.QueryTicketResult? ParseCloseProgress(
        IEnumerable<JsonElement> rows, long ticket)
    {
        var matches = rows.Where(r => Integer(r, "position_id") == ticket).ToArray();
        if (matches.Length == 0 ||
            matches.Skip(1).Any(r => !SameHistoryAggregate(matches[0], r)))
            return null;
        var r = matches[0];
        // Any missing or non-positive volume, a close volume above the open volume beyond the 1e-9
        // tolerance, or a missing profit rejects the row rather than reporting a guessed figure.
        if (!HistoryNumber(r, "open_volume", out var openVolume) || openVolume <= 0 ||
            !HistoryNumber(r, "close_volume", out var closeVolume) || closeVolume <= 0 ||
            closeVolume > openVolume + 1e-9 ||
            !HistoryNumber(r, "profit", out var profit)) return null;
        var side = Str(r, "type").ToUpperInvariant();
        if (side != "BUY" && side != "SELL") return null;
        // A missing or non-positive close price becomes 0 instead of rejecting the row. A missing
        // open time likewise becomes 0 further down, but a missing close time rejects the whole
        // result.
        var closePrice = HistoryNumber(r, "close_price", out var rawClose) && rawClose > 0
            ? rawClose : 0;
        var open = HistoryTime(Str(r, "open_time"));
        var close = HistoryTime(Str(r, "close_time"));
        return close is null ? null : new AiTrader.Models.QueryTicketResult
        {
            Ticket = ticket,
            Found = true,
            Closed = Math.Abs(openVolume - closeVolume) < 1e-9,
            Symbol = Str(r, "symbol"),
            Side = side,
            Volume = openVolume,
            ClosedVolume = closeVolume,
            OpenPrice = Num(r, "open_price"),
            OpenTime = open is null ? 0 : ToUnix(open.Value),
            ClosePrice = closePrice,
            CloseTime = ToUnix(close.Value),
            Profit = profit
        };
    }
    /// <summary>
    /// Single-slot semaphore, so at most one caller holds it at any moment.
    /// </summary>
    private readonly SemaphoreSlim _calendarScriptInstallGate = new(1, 1);
    /// <summary>
    /// Init-only delegate, defaulting to LocalMt5Terminal.Find. It can be replaced when the client
    /// is constructed but not afterwards, unlike RefreshCalendarScripts below, which can be set at
    /// any time.
    /// </summary>
    internal Func<string, string, LocalMt5Target?> FindCalendarTerminal { get; init; } =
        LocalMt5Terminal.Find;
    internal Func<string, string, bool> RefreshCalendarScripts { get; set; } =
        LocalMt5Terminal.TryRefreshScripts;

    /// <summary>当前品种。</summary>
    public string Symbol { get; private set; } = "";
    /// <summary>
    /// Because this is AsyncLocal, a guard set by one logical async operation is visible only along
    /// that operation's own call flow. Concurrent callers therefore do not see each other's guard.
    /// </summary>
    internal AsyncLocal<Func<bool>?> OperationGuard { get; } = new();

    public Func<bool>? CanExecute { get; set; }
    internal Func<CancellationToken, Task>? BeforeMutation { get; set; }
    /// <summary>
    /// Single-slot gate, so one market probe at a time.
    /// </summary>
    private readonly SemaphoreSlim _marketProbe = new(1, 1);

    private string _setupEndpoint = "";
    private readonly SemaphoreSlim _setupCheckGate = new(1, 1);
    internal Action<string>? DiagnosticLog { get; init; }

    /// <summary>
    /// Only IO and access-denied failures of the log callback are swallowed and sent to Trace. Any
    /// other exception from the callback still propagates to the caller.
    /// </summary>
    private void WriteDiagnostic(string message)
    {
        try { DiagnosticLog?.Invoke(message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 诊断日志失败不得变成交易失败
            System.Diagnostics.Trace.TraceWarning("MT5 diagnostics: {0}", message);
        }
    }

    public Mt5McpClient(McpTransport? transport = null)
    {
        // When no transport is passed, a fresh one is built from null. IsConfigured then reports
        // whatever that transport reports.
        _transport = transport ?? new McpTransport(null);
    }

    public bool IsConfigured => _transport.IsConfigured;

    /// <summary>
    /// Switching endpoint or key invalidates everything learned from the previous terminal.
    /// Clearing _tools forces ResolveAllSymbolsToolAsync to list tools again. The null script and
    /// probe paths make them be resolved anew. A null symbol in the config becomes an empty string,
    /// which GetStatusAsync rejects.
    /// </summary>
    public void Configure(McpConfig cfg, string plainKey)
    {
        _transport.Configure(cfg.Endpoint, plainKey);
        _tools = null;
        _iocScriptPath = null;
        _calendarFollowScriptPath = null;
        _marketProbePath = null;
        ResetTradingSetup(cfg.Endpoint);
        Symbol = cfg.Symbol ?? "";
    }

    public void SetSymbol(string symbol) => Symbol = symbol ?? "";

    /// <summary>MT5 终端数据目录中的 MQL5 文件夹；MCP 工作区探测失败返回 null。</summary>
    public async Task<string?> GetMql5FolderAsync(CancellationToken ct)
    {
        // Cancellation is rethrown so callers can stop. Any other failure, including malformed
        // JSON, yields null, and so does a folder that is empty or not a fully qualified path.
        try
        {
            using var doc = JsonDocument.Parse(await _transport.CallToolAsync(
                "get_workspace_info", null, ct).ConfigureAwait(false));
            if (!doc.RootElement.TryGetProperty("workspace", out var workspace)
                || workspace.ValueKind != JsonValueKind.Object)
                return null;
            var folder = Str(workspace, "mql5_folder");
            return Path.IsPathFullyQualified(folder) ? folder : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the symbol of the first open chart, or null when no chart is open. Transport
    /// failures are not caught here.
    /// </summary>
    public async Task<string?> PingAsync(CancellationToken ct)
    {
        return (await ListOpenChartsAsync(ct).ConfigureAwait(false)).FirstOrDefault()?.Symbol;
    }

    /// <summary>终端 MCP 最后认可的经纪商交易服务器时间；失败时回退 UTC。</summary>
    public async Task<DateTime> GetBrokerNowAsync(CancellationToken ct)
    {
        // Only McpToolException and an unparseable broker time fall back to the local UTC clock. A
        // malformed JSON reply still throws.
        try
        {
            using var doc = JsonDocument.Parse(await _transport.CallToolAsync(
                "get_time_information", null, ct).ConfigureAwait(false));
            if (ParseBrokerTime(Str(doc.RootElement, "trade_server_last_known_time"))
                is { } broker)
                return broker;
        }
        catch (McpToolException) { }
        return DateTime.UtcNow;
    }

    public async Task<IReadOnlyList<ChartInfo>> ListOpenChartsAsync(CancellationToken ct)
    {
        // A reply without a charts array gives an empty list rather than an error, unlike the
        // symbol, position and order reads.
        var json = await _transport.CallToolAsync("list_open_charts", null, ct).ConfigureAwait(false);
        var list = new List<ChartInfo>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("charts", out var charts) &&
            charts.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in charts.EnumerateArray())
                list.Add(new ChartInfo(Str(c, "symbol"), Str(c, "period"), Str(c, "title")));
        }
        return list;
    }

    /// <summary>symbol 为空时先解析 MCP 实际支持的全品种工具，不用 Market Watch 列表替代。</summary>
    public async Task<IReadOnlyList<SymbolInfo>> GetSymbolsAsync(string? symbol, CancellationToken ct)
    {
        // With a symbol, the Market Watch tool is queried for just that symbol. Without one, the
        // resolver picks a full-catalog tool and adds its own flags to args.
        var args = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(symbol)) args["symbol"] = symbol;
        var tool = string.IsNullOrWhiteSpace(symbol)
            ? await ResolveAllSymbolsToolAsync(args, ct).ConfigureAwait(false)
            : "get_marketwatch_symbols";
        return await ReadSymbolsAsync(tool, args, ct).ConfigureAwait(false);
    }

    /// <summary>Market Watch 显示列表，不得等同于经纪商全部交易品种。</summary>
    public Task<IReadOnlyList<SymbolInfo>> GetMarketWatchSymbolsAsync(CancellationToken ct)
        => ReadSymbolsAsync("get_marketwatch_symbols", new(), ct);

    private async Task<IReadOnlyList<SymbolInfo>> ReadSymbolsAsync(
        string tool, Dictionary<string, object?> args, CancellationToken ct)
    {
        var json = await _transport.CallToolAsync(tool, args, ct).ConfigureAwait(false);
        var list = new List<SymbolInfo>();
        using var doc = JsonDocument.Parse(json);
        // A missing symbols array throws, so the caller never mistakes a malformed reply for an
        // empty catalog.
        if (!doc.RootElement.TryGetProperty("symbols", out var syms) ||
            syms.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("MCP 品种应答缺少 symbols 数组");
        // trade_mode stays null when absent, so an unreported mode is distinguishable from mode 0.
        // Tick size and tick value try several field names.
        foreach (var s in syms.EnumerateArray())
            list.Add(new SymbolInfo(
                Str(s, "symbol"), Str(s, "description"),
                (int)Num(s, "digits"), Num(s, "point"), Num(s, "bid"), Num(s, "ask"),
                Num(s, "volume_min"), Num(s, "volume_max"), Num(s, "volume_step"),
                (int)Num(s, "trade_stops_level"),
                s.TryGetProperty("trade_mode", out _) ? (int)Num(s, "trade_mode") : null,
                Num(s, "trade_tick_size", "tick_size"),
                Num(s, "trade_tick_value_loss", "trade_tick_value", "tick_value")));
        return list;
    }

    private async Task<string> ResolveAllSymbolsToolAsync(
        Dictionary<string, object?> args, CancellationToken ct)
    {
        // The tools/list reply is cached in _tools until Configure clears it. Candidates are tried
        // in array order, not in the order the terminal lists them. If both get_all_symbols and
        // get_symbols exist, get_symbols wins. A dedicated catalog tool is accepted even when no
        // all-symbols flag is found.
        var tools = _tools ??= await _transport.ListToolsAsync(ct).ConfigureAwait(false);
        if (!tools.TryGetProperty("tools", out var entries)
            || entries.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("MCP tools/list 缺少工具列表");
        foreach (var candidate in new[] {
            "get_symbols", "get_all_symbols", "get_available_symbols", "get_trading_symbols" })
        {
            foreach (var entry in entries.EnumerateArray())
            {
                if (Str(entry, "name") != candidate) continue;
                SetAllSymbolsOption(entry, args);
                SetCatalogLimit(entry, args);
                return candidate;
            }
        }
        // Market Watch is a last resort, accepted only when its schema exposes a flag that widens
        // it beyond the selected symbols. Otherwise the method throws, because a Market Watch list
        // would give incomplete mapping data.
        foreach (var entry in entries.EnumerateArray())
        {
            if (Str(entry, "name") != "get_marketwatch_symbols") continue;
            if (!SetAllSymbolsOption(entry, args)) continue;
            SetCatalogLimit(entry, args);
            return "get_marketwatch_symbols";
        }
        throw new McpToolException("终端 MCP 未提供全部经纪商品种列表；不能以 Market Watch 列表代替跟单映射数据");
    }

    /// <summary>
    /// Sets only the first flag found in the tool's input schema. Selected-only style flags are
    /// checked first and set to false; failing those, all-style flags are set to true. Returns
    /// false when the schema has no properties or none of these names.
    /// </summary>
    private static bool SetAllSymbolsOption(
        JsonElement entry, Dictionary<string, object?> args)
    {
        if (!entry.TryGetProperty("inputSchema", out var schema)
            || !schema.TryGetProperty("properties", out var properties)) return false;
        foreach (var selectedProperty in new[] {
            "selected", "selected_only", "only_selected", "market_watch_only",
            "marketwatch_only" })
        {
            if (!properties.TryGetProperty(selectedProperty, out _)) continue;
            args[selectedProperty] = false;
            return true;
        }
        foreach (var allProperty in new[] { "all", "all_symbols", "include_hidden" })
        {
            if (!properties.TryGetProperty(allProperty, out _)) continue;
            args[allProperty] = true;
            return true;
        }
        return false;
    }

    private static void SetCatalogLimit(
        JsonElement entry, Dictionary<string, object?> args)
    {
        if (!entry.TryGetProperty("inputSchema", out var schema)
            || !schema.TryGetProperty("properties", out var properties)
            || !properties.TryGetProperty("limit", out _)) return;
        // When the tool accepts a limit, int.MaxValue is passed so the catalog is not cut off at
        // the tool's default.
        args["limit"] = int.MaxValue;
    }

    /// <summary>
    /// The order of steps matters. TradingAllowed is first set from the symbol's trade mode (4
    /// means full trading), and FillAccountAsync then ANDs account and terminal checks onto it. The
    /// symbol must match exactly by ordinal comparison; no match throws.
    /// </summary>
    public async Task<StatusSnapshot> GetStatusAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Symbol))
            throw new InvalidOperationException("未选定品种");
        var snap = new StatusSnapshot { Symbol = Symbol, Time = DateTime.UtcNow.ToString("O") };

        // 报价：由品种元数据取 bid/ask；last 以 bid 近似。
        var si = (await GetSymbolsAsync(Symbol, ct).ConfigureAwait(false))
            .FirstOrDefault(s => string.Equals(s.Symbol, Symbol, StringComparison.Ordinal));
        if (si is not null)
        {
            snap.Quote = new Quote { Bid = si.Bid, Ask = si.Ask, Last = si.Bid };
            snap.TradingAllowed = si.TradeMode == 4; // SYMBOL_TRADE_MODE_FULL
        }
        else
            throw new InvalidOperationException("MCP 未返回所选完整品种的元数据");

        // 账户（终端级，不含品种）。
        await FillAccountAsync(snap, ct).ConfigureAwait(false);

        await ApplyTradingSetupAsync(snap, ct).ConfigureAwait(false);

        await FillPositionsAsync(snap, ct).ConfigureAwait(false);
        // The login is re-read after positions and orders. A different login means the snapshot
        // could mix two accounts, so it is discarded by throwing.
        if (await GetAccountLoginAsync(ct).ConfigureAwait(false) != snap.Account.Login)
            throw new InvalidOperationException("MT5 在状态读取期间切换了账户");
        return snap;
    }

    public async Task<long> GetAccountLoginAsync(CancellationToken ct)
    {
        var snap = new StatusSnapshot();
        await FillAccountAsync(snap, ct).ConfigureAwait(false);
        return snap.Account.Login;
    }

    /// <summary>
    /// Some replies wrap the fields in an account object and others put them at the root; both
    /// shapes are read. Currency defaults to USD for display, while ReportedCurrency keeps the raw
    /// value, which may be empty. Broker falls back to company.
    /// </summary>
    private async Task FillAccountAsync(StatusSnapshot snap, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(await _transport.CallToolAsync(
            "get_trading_account_info", null, ct).ConfigureAwait(false));
        var acc = doc.RootElement;
        if (acc.TryGetProperty("account", out var wrapped)) acc = wrapped;
        var broker = Str(acc, "broker");
        snap.Account = new Account
        {
            HasMcpStatisticsEvidence = true,
            Login = Integer(acc, "login"),
            Balance = Num(acc, "balance"),
            Equity = Num(acc, "equity"),
            Margin = Num(acc, "margin"),
            FreeMargin = Num(acc, "margin_free", "free_margin"),
            Currency = Str(acc, "currency") is { Length: > 0 } c ? c : "USD",
            ReportedBalance = TryNum(acc, "balance"),
            ReportedEquity = TryNum(acc, "equity"),
            ReportedProfit = TryNum(acc, "profit"),
            ReportedCredit = TryNum(acc, "credit"),
            ReportedMargin = TryNum(acc, "margin"),
            ReportedFreeMargin = TryNum(acc, "margin_free") ?? TryNum(acc, "free_margin"),
            ReportedCurrency = Str(acc, "currency"),
            MarginMode = TryInt(acc, "margin_mode", "account_margin_mode", "margin_mode_id"),
            Server = Str(acc, "server"),
            Broker = string.IsNullOrWhiteSpace(broker) ? Str(acc, "company") : broker,
            Type = Str(acc, "type"), Leverage = TryNum(acc, "leverage")
        };
        // ANDed with the symbol's earlier result, so the account check can only revoke permission,
        // never grant it.
        snap.TradingAllowed = snap.TradingAllowed && AccountAllowsTrading(doc.RootElement, acc);
        if (doc.RootElement.TryGetProperty("terminal", out var terminal)) {
            if (int.TryParse(Str(terminal, "build"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var build) && build > 0)
                snap.TerminalBuild = build;
            if (TryBool(terminal, out var algo, "experts_trade_allowed"))
                snap.AlgorithmTradingAllowed = algo;
            if (TryBool(terminal, out var mcp, "mcp_trade_allowed"))
                snap.McpTradingAllowed = mcp;
        }
        // Reasons are collected only for flags explicitly reported as blocking. When none applies,
        // for example when only the symbol's trade mode is not full, the generic message is used.
        if (!snap.TradingAllowed)
        {
            var reasons = new List<string>();
            if (TryBool(acc, out var readOnly, "read_only") && readOnly)
                reasons.Add("当前 MT5 使用只读账户，请用交易密码登录");
            if (doc.RootElement.TryGetProperty("terminal", out var termState))
            {
                if (TryBool(termState, out var connected, "server_connected") && !connected)
                    reasons.Add("MT5 尚未连接券商服务器");
                if (TryBool(termState, out var algo, "experts_trade_allowed") && !algo)
                    reasons.Add("MT5 算法交易开关未开启");
                if (TryBool(termState, out var mcp, "mcp_trade_allowed") && !mcp)
                    reasons.Add("MT5 未允许 MCP 交易");
            }
            snap.TradingBlockReason = reasons.Count > 0 ? string.Join("；", reasons) : "账户、品种或终端未允许交易，请检查 MT5 设置";
        }
    }

    /// <summary>
    /// Any permission field that is present but not readable as true (or, for read_only, as false)
    /// blocks trading. When a terminal object exists, read_only must be explicitly false,
    /// server_connected must be absent or true, and the experts and MCP flags must be explicitly
    /// true. A reply with a terminal but no read_only field therefore blocks. Without a terminal,
    /// one of each pair of account trade and expert flags must be true.
    /// </summary>
    private static bool AccountAllowsTrading(JsonElement response, JsonElement account)
    {
        // 旧协议只有 account 布尔；只要暴露任一禁用字段即 fail-closed。
        if (account.TryGetProperty("read_only", out _)
            && (!TryBool(account, out var readOnly, "read_only") || readOnly)) return false;
        foreach (var names in new[] {
            new[] { "trade_allowed", "trading_allowed" },
            new[] { "trade_expert", "expert_allowed" } })
            foreach (var name in names)
                if (account.TryGetProperty(name, out _)
                    && (!TryBool(account, out var value, name) || !value)) return false;
        return response.TryGetProperty("terminal", out var terminal)
            ? terminal.ValueKind == JsonValueKind.Object
              && TryBool(account, out var accountReadOnly, "read_only") && !accountReadOnly
              && (!terminal.TryGetProperty("server_connected", out _)
                  || (TryBool(terminal, out var connected, "server_connected") && connected))
              && TryBool(terminal, out var experts, "experts_trade_allowed") && experts
              && TryBool(terminal, out var mcp, "mcp_trade_allowed") && mcp
            : TryBool(account, out var allowed, "trade_allowed", "trading_allowed") && allowed
              && TryBool(account, out var expertOn, "trade_expert", "expert_allowed") && expertOn;
    }

    private async Task FillPositionsAsync(StatusSnapshot snap, CancellationToken ct)
    {
        // 持仓。
        using var pos = JsonDocument.Parse(await _transport.CallToolAsync(
            "get_trading_open_positions", null, ct).ConfigureAwait(false));
        // Throws instead of assuming no positions, since an empty list would look like a flat
        // account.
        if (!pos.RootElement.TryGetProperty("positions", out var ps) || ps.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("MCP 持仓应答缺少 positions 数组，拒绝按空仓处理");
        foreach (var p in ps.EnumerateArray())
        {
            snap.Positions.Add(new PositionInfo
            {
                Ticket = Integer(p, "ticket", "position_id"),
                Mt5PositionIdentifier = Integer(p, "identifier", "position_identifier", "position_id"),
                CalendarProtectionUnreported = !(Integer(p, "ticket") > 0
                    && (TryNum(p, "sl") ?? TryNum(p, "stop_loss")) is not null
                    && (TryNum(p, "tp") ?? TryNum(p, "take_profit")) is not null)
                    || TryLong(p, "magic", "magic_number", "magicNumber") is null,
                Symbol = Str(p, "symbol"),
                Type = NormalizeSide(Str(p, "type", "action")),
                Volume = Num(p, "volume"), PriceOpen = Num(p, "price_open", "open_price"),
                Sl = Num(p, "sl", "stop_loss"), Tp = Num(p, "tp", "take_profit"),
                Profit = Num(p, "profit"), Swap = Num(p, "swap", "swaps"),
                Commission = Num(p, "commission"),
                Magic = Integer(p, "magic", "magic_number", "magicNumber"), OpenTime = BrokerSeconds(Str(p,
                    "create_time", "time", "open_time", "time_setup")),
                Comment = Str(p, "comment")
            });
        }

        // 挂单。
        using var ords = JsonDocument.Parse(await _transport.CallToolAsync(
            "get_trading_orders", null, ct).ConfigureAwait(false));
        // Same rule for pending orders: a missing array throws rather than meaning no orders.
        if (!ords.RootElement.TryGetProperty("orders", out var arr) || arr.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("MCP 挂单应答缺少 orders 数组，拒绝按无挂单处理");
        foreach (var o in arr.EnumerateArray())
        {
            snap.Orders.Add(new PendingOrderInfo
            {
                Ticket = Integer(o, "ticket", "order_id"),
                Symbol = Str(o, "symbol"), Type = Str(o, "type", "action"),
                Volume = Num(o, "volume", "volume_current", "volume_initial"),
                PriceOpen = Num(o, "price_open", "price"),
                Sl = Num(o, "sl", "stop_loss"), Tp = Num(o, "tp", "take_profit"),
                Magic = Integer(o, "magic", "magic_number", "magicNumber"), OpenTime = BrokerSeconds(Str(o,
                    "create_time", "time", "time_setup", "open_time")),
                Comment = Str(o, "comment")
            });
        }
        // Both arrays were read, so an empty list now does mean no positions.
        snap.PositionsAvailable = true;
    }

    /// <summary>
    /// Null or empty tickets return an empty payload without calling the terminal, and an
    /// unconfigured client returns null. The history window runs from broker time minus at least
    /// one day to broker time plus one day, so lookbackDays 0 still searches one day back.
    /// </summary>
    public async Task<AiTrader.Models.QueryResultPayload?> QueryClosedAsync(IEnumerable<long> tickets, int lookbackDays, CancellationToken ct)
    {
        var want = tickets?.ToHashSet() ?? new HashSet<long>();
        if (want.Count == 0) return new AiTrader.Models.QueryResultPayload();
        if (!IsConfigured) return null;
        var to = await GetBrokerNowAsync(ct).ConfigureAwait(false);
        var account = await GetAccountLoginAsync(ct).ConfigureAwait(false);
        var batch = await CallHistoryRawAsync(account, to.AddDays(-Math.Max(1, lookbackDays)),
            to.AddDays(1), null, null, want, ct).ConfigureAwait(false);
        var result = new AiTrader.Models.QueryResultPayload { Account = account };
        foreach (var ticket in want)
        {
            // A ticket matches by position id or by any of the trade's order tickets. Exactly one
            // matching trade is required; zero or several give Found false. Side is lowercased
            // here, unlike the uppercase side from ParseCloseProgress.
            var rows = batch.Trades.Where(t => t.PositionId == ticket || t.OrderTickets.Contains(ticket)).ToArray();
            var r = rows.Length == 1 ? rows[0] : null;
            result.Results.Add(r is null
                ? new AiTrader.Models.QueryTicketResult { Ticket = ticket, Found = false, Closed = false }
                : new AiTrader.Models.QueryTicketResult {
                    Ticket = ticket,
                    Found = true,
                    Closed = true,
                    Symbol = r.Symbol,
                    Side = r.Side.ToLowerInvariant(),
                    Volume = r.Volume,
                    OpenPrice = r.OpenPrice,
                    OpenTime = ToUnix(r.OpenedAtUtc),
                    ClosePrice = r.ClosePrice,
                    CloseTime = ToUnix(r.ClosedAtUtc),
                    Profit = r.Profit
                });
        }
        return result;
    }

    public async Task<IReadOnlyList<BarDto>> GetChartHistoryAsync(
        string symbol, string period, DateTime fromBroker, DateTime toBroker, int limit, CancellationToken ct)
    {
        // The bounds are sent in broker time as ISO strings, and limit is passed through
        // unchanged.
        var args = new Dictionary<string, object?> {
            ["symbol"] = symbol,
            ["period"] = period,
            ["datetime_from"] = Iso(fromBroker),
            ["datetime_to"] = Iso(toBroker),
            ["limit"] = limit
        };
        var json = await _transport.CallToolAsync("get_chart_history", args, ct).ConfigureAwait(false);
        var bars = new List<BarDto>();
        using var doc = JsonDocument.Parse(json);
        // A reply with no array gives an empty list. Bars whose time cannot be parsed are skipped
        // rather than failing the read. Tick volume falls back to volume and is truncated to a
        // whole number.
        if (!TryFindArray(doc.RootElement, out var arr)) return bars;
        foreach (var b in arr.EnumerateArray())
        {
            if (ParseBrokerTime(Str(b, "time")) is not { } time) continue;
            bars.Add(new BarDto { OpenTime = ToUnix(time), Open = Num(b, "open"), High = Num(b, "high"),
                Low = Num(b, "low"), Close = Num(b, "close"), TickVolume = (long)Num(b, "tick_volume", "volume") });
        }
        return bars;
    }
}
