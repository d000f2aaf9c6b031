// Stands in for the MetaTrader 5 terminal's MCP server: the MCP tools AiTrader calls, with the
// argument names it sends and the JSON text replies it parses, answered from the simulated account
// in Mt5Terminal.
using System.Globalization;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace Mt5McpServer;

/// <summary>A tool failure reported to the client as an isError result carrying this text.</summary>
public sealed class ToolError(string message) : Exception(message);

/// <summary>Tool arguments; numbers and tickets may come as JSON numbers or as text.</summary>
public sealed class ToolArgs(IDictionary<string, JsonElement>? raw)
{
    private JsonElement? Get(string name) =>
        raw is not null && raw.TryGetValue(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? v : null;

    public bool Has(string name) => Get(name) is not null;

    public string Str(string name) => Get(name) is { } v
        ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()
        : "";

    public double? Num(string name)
    {
        if (Get(name) is not { } v) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var d)) return d;
        throw new ToolError($"argument '{name}' is not a number");
    }

    public long? Long(string name) => Num(name) is { } d ? (long)d : null;

    public bool Bool(string name) => Get(name) is { } v
        && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b) && b);

    public string Required(string name) =>
        Str(name) is { Length: > 0 } s ? s : throw new ToolError($"argument '{name}' is required");

    public DateTime? Time(string name)
    {
        var text = Str(name).Trim().TrimEnd('Z');
        if (text.Length == 0) return null;
        string[] formats = ["yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy.MM.dd HH:mm:ss", "yyyy.MM.dd HH:mm",
            "yyyy-MM-dd", "yyyy.MM.dd"];
        return DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
            ? t
            : throw new ToolError($"argument '{name}' is not a date and time");
    }
}

public sealed class Mt5Tools
{
    private sealed record Spec(string Name, string Description, string[] Properties, Func<ToolArgs, object> Run);

    private readonly Mt5Terminal _terminal;
    private readonly Dictionary<string, Spec> _specs;

    public Mt5Tools(Mt5Terminal terminal)
    {
        _terminal = terminal;
        Spec[] specs =
        [
            new("get_trading_account_info", "Trading account and terminal state", [], _ => Account()),
            new("get_marketwatch_symbols", "Market Watch symbols with quotes and specifications",
                ["symbol:string", "select:string"], MarketWatch),
            new("get_symbols", "All symbols of the trade server", ["limit:integer"], AllSymbols),
            new("get_trading_open_positions", "Open positions", ["include_orders:boolean"], OpenPositions),
            new("get_trading_orders", "Pending orders", [], _ => new { orders = _terminal.PendingOrders().Select(OrderRow) }),
            new("get_chart_history", "OHLC bars of a symbol and period",
                ["symbol:string", "period:string", "datetime_from:string", "datetime_to:string", "limit:integer"], ChartHistory),
            new("get_time_information", "Trade server and terminal local time", [], _ => TimeInfo()),
            new("get_workspace_info", "Terminal data folders", [], _ => new
            {
                workspace = new { mql5_folder = _terminal.Mql5Folder }
            }),
            new("list_open_charts", "Open charts", [], _ => new { charts = Charts.Select(ChartRow) }),
            new("get_trading_history_positions", "Closed position aggregates",
                ["datetime_from:string", "datetime_to:string", "limit:integer"], HistoryPositions),
            new("get_trading_history_orders", "Historical orders and deals",
                ["datetime_from:string", "datetime_to:string", "limit:integer"], HistoryOrders),
            new("trade_send_market_order", "Market order",
                ["symbol:string", "type:string", "volume:number", "sl:number", "tp:number", "comment:string", "magic:integer"],
                a => Trade(_terminal.Market(a.Required("symbol"), Side(a.Required("type")), a.Num("volume") ?? 0,
                    a.Num("sl") ?? 0, a.Num("tp") ?? 0, a.Long("magic") ?? 0, a.Str("comment")))),
            new("trade_send_pending_order", "Pending limit or stop order",
                ["symbol:string", "type:string", "volume:number", "price:number", "sl:number", "tp:number",
                    "stoplimit:number", "comment:string", "magic:integer"],
                a => Trade(_terminal.Pending(a.Required("symbol"), a.Required("type"), a.Num("volume") ?? 0,
                    a.Num("price") ?? 0, a.Num("stoplimit") ?? 0, a.Num("sl") ?? 0, a.Num("tp") ?? 0,
                    a.Long("magic") ?? 0, a.Str("comment")))),
            new("trade_close_single_position", "Close a position in full",
                ["symbol:string", "position_ticket:string"],
                a => Trade(_terminal.Close(Ticket(a, "position_ticket"), 0, a.Str("symbol")))),
            new("trade_delete_order", "Delete a pending order", ["symbol:string", "order_ticket:string"],
                a => Trade(_terminal.Delete(Ticket(a, "order_ticket"), a.Str("symbol")))),
            new("trade_modify_sl_tp", "Change SL/TP of a position",
                ["symbol:string", "position_ticket:string", "sl:number", "tp:number"],
                a => Trade(_terminal.Modify(Ticket(a, "position_ticket"), a.Str("symbol"), a.Num("sl"), a.Num("tp")))),
            new("write_binary_file", "Write a file under the MQL5 folder from hex content",
                ["path:string", "content:string", "only_if_changed:boolean"], WriteBinaryFile),
            new("list_available_mql5_programs", "Compiled MQL5 programs", ["type:string"], Programs),
            new("chart_add_script", "Run a script on a chart",
                ["chart_id:string", "script_path:string", "parameters:string"], AddScript),
            new("get_expert_journal", "Experts journal records",
                ["from:string", "to:string", "pattern:string", "from_time:string", "to_time:string",
                    "message_contains:string", "limit:integer"], Journal),
        ];
        _specs = specs.ToDictionary(s => s.Name, StringComparer.Ordinal);
    }

    /// <summary>Charts open in the terminal: one H1 chart for each of these symbols.</summary>
    public static readonly string[] Charts = ["EURUSD", "GBPUSD", "USDJPY", "XAUUSD"];

    private static long ChartId(int index) => 133_000_000_000_000_001 + index;

    private static object ChartRow(string symbol, int index) => new
    {
        chart_id = ChartId(index), symbol, period = "H1", timeframe = "PERIOD_H1", title = symbol + ",H1"
    };

    public ListToolsResult List() => new()
    {
        Tools = [.. _specs.Values.Select(s => new Tool
        {
            Name = s.Name,
            Description = s.Description,
            InputSchema = JsonSerializer.SerializeToElement(new
            {
                type = "object",
                properties = s.Properties.Select(p => p.Split(':'))
                    .ToDictionary(p => p[0], p => new { type = p[1] })
            })
        })]
    };

    public CallToolResult Call(CallToolRequestParams? request)
    {
        string text;
        bool error = false;
        try
        {
            if (request is null || !_specs.TryGetValue(request.Name, out var spec))
                throw new ToolError($"Tool '{request?.Name}' not found");
            text = JsonSerializer.Serialize(spec.Run(new ToolArgs(request.Arguments)));
        }
        catch (ToolError ex)
        {
            text = ex.Message;
            error = true;
        }
        return new CallToolResult { Content = [new TextContentBlock { Text = text }], IsError = error };
    }

    private static bool Side(string type) => type.Trim().ToLowerInvariant() switch
    {
        "buy" => true,
        "sell" => false,
        _ => throw new ToolError("type must be buy or sell")
    };

    private static long Ticket(ToolArgs a, string name) =>
        a.Long(name) is > 0 and var t ? t : throw new ToolError($"argument '{name}' is required");

    private static object Trade(TradeReply r) => new
    {
        retcode = r.Retcode, retcode_description = r.Comment, order = r.Order, position = r.Position,
        price = r.Price, volume = r.Volume
    };

    private object Account()
    {
        var (balance, equity, profit, margin) = _terminal.AccountState();
        return new
        {
            account = new
            {
                login = Mt5Terminal.Login, name = "Stand-in demo", server = Mt5Terminal.Server,
                company = Mt5Terminal.Company, currency = "USD", accounting_unit = "USD", leverage = Mt5Terminal.Leverage, type = "demo",
                margin_mode = 2, balance, equity, profit, credit = 0.0, margin,
                margin_free = Math.Round(equity - margin, 2),
                read_only = false, trade_allowed = true, trade_expert = true
            },
            terminal = new
            {
                build = 5000, server_connected = true, experts_trade_allowed = true, mcp_trade_allowed = true
            }
        };
    }

    private object SymbolRow(SymbolSpec s)
    {
        var now = Mt5Terminal.Now;
        double bid = Mt5Terminal.Bid(s, now), tickValue = Math.Round(Mt5Terminal.TickValue(s, bid), 5);
        return new
        {
            symbol = s.Name, name = s.Name, description = s.Description, digits = s.Digits, point = s.Point,
            bid, ask = Mt5Terminal.Ask(s, now), time = Mt5Terminal.BrokerText(now),
            volume_min = 0.01, volume_max = 100.0, volume_step = 0.01, trade_stops_level = s.StopsLevel,
            trade_mode = 4, trade_exemode = 2, trade_filling_mode = 3, trade_tick_size = s.Point,
            trade_tick_value = tickValue, trade_tick_value_loss = tickValue
        };
    }

    private object MarketWatch(ToolArgs a)
    {
        if (a.Str("select") is { Length: > 0 } selected)
        {
            var s = _terminal.Find(selected) ?? throw new ToolError("unknown symbol " + selected);
            _terminal.Select(s);
            return new { symbols = new[] { SymbolRow(s) } };
        }
        if (a.Str("symbol") is { Length: > 0 } one)
            return new { symbols = _terminal.Find(one) is { } s ? new[] { SymbolRow(s) } : [] };
        return new { symbols = _terminal.Symbols.Where(_terminal.InMarketWatch).Select(SymbolRow) };
    }

    private object AllSymbols(ToolArgs a) =>
        new { symbols = _terminal.Symbols.Take((int)Math.Clamp(a.Long("limit") ?? int.MaxValue, 0, int.MaxValue)).Select(SymbolRow) };

    private object PositionRow(Position p) => new
    {
        ticket = p.Ticket, identifier = p.Ticket, symbol = p.Symbol, type = p.Buy ? "buy" : "sell", volume = p.Volume,
        price_open = p.PriceOpen, sl = p.Sl, tp = p.Tp,
        profit = _terminal.PositionProfit(p), swap = 0.0, commission = 0.0, magic = p.Magic, comment = p.Comment,
        time = Mt5Terminal.BrokerText(p.Time)
    };

    private static object OrderRow(PendingOrder o) => new
    {
        ticket = o.Ticket, symbol = o.Symbol, type = o.Type, volume = o.Volume, price_open = o.Price,
        stoplimit = o.StopLimit, sl = o.Sl, tp = o.Tp, magic = o.Magic, comment = o.Comment,
        time_setup = Mt5Terminal.BrokerText(o.TimeSetup)
    };

    private object OpenPositions(ToolArgs a)
    {
        var positions = _terminal.OpenPositions().Select(PositionRow).ToArray();
        return a.Bool("include_orders")
            ? new { positions, orders = _terminal.PendingOrders().Select(OrderRow).ToArray() }
            : new { positions };
    }

    private static object ChartHistoryReply(SymbolSpec s, string period, List<Mt5Terminal.BarRow> bars) => new
    {
        symbol = s.Name, period,
        bars = bars.Select(b => new
        {
            time = Mt5Terminal.BrokerText(b.Time), open = b.Open, high = b.High, low = b.Low, close = b.Close,
            tick_volume = b.TickVolume
        })
    };

    private object ChartHistory(ToolArgs a)
    {
        var s = _terminal.Find(a.Required("symbol")) ?? throw new ToolError("unknown symbol " + a.Str("symbol"));
        var period = a.Required("period");
        if (!Mt5Terminal.IsPeriod(period)) throw new ToolError("unknown period " + period);
        int limit = (int)Math.Clamp(a.Long("limit") ?? 1000, 0, 100_000);
        var bars = Mt5Terminal.Bars(s, period, a.Time("datetime_from") ?? DateTime.UnixEpoch,
            a.Time("datetime_to") ?? Mt5Terminal.Now, limit);
        return ChartHistoryReply(s, period, bars);
    }

    private static object TimeInfo()
    {
        var local = DateTime.Now;
        return new
        {
            trade_server_last_known_time = Mt5Terminal.BrokerText(Mt5Terminal.Now),
            local_time = local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
        };
    }

    private static (DateTime From, DateTime To, int Limit) Window(ToolArgs a) =>
        (a.Time("datetime_from") ?? DateTime.MinValue, a.Time("datetime_to") ?? DateTime.MaxValue,
            (int)Math.Clamp(a.Long("limit") ?? 100_000, 0, int.MaxValue));

    private object HistoryPositions(ToolArgs a)
    {
        var (from, to, limit) = Window(a);
        var rows = _terminal.Deals().Where(d => d.PositionId > 0).GroupBy(d => d.PositionId)
            .Where(g => g.Any(d => d.Entry == "out"))
            .Select(g =>
            {
                var ins = g.Where(d => d.Entry == "in").ToArray();
                var outs = g.Where(d => d.Entry == "out").ToArray();
                double openVolume = ins.Sum(d => d.Volume), closeVolume = outs.Sum(d => d.Volume);
                return new
                {
                    Close = outs.Max(d => d.Time),
                    Row = new
                    {
                        position_id = g.Key, type = ins[0].Action, symbol = ins[0].Symbol,
                        open_time = Mt5Terminal.IsoText(ins.Min(d => d.Time)),
                        close_time = Mt5Terminal.IsoText(outs.Max(d => d.Time)),
                        open_volume = Math.Round(openVolume, 2), close_volume = Math.Round(closeVolume, 2),
                        open_price = Math.Round(ins.Sum(d => d.Price * d.Volume) / openVolume, 8),
                        close_price = Math.Round(outs.Sum(d => d.Price * d.Volume) / closeVolume, 8),
                        profit = Math.Round(outs.Sum(d => d.Profit), 2), commission = 0.0, swap = 0.0,
                        magic = ins[0].Magic, comment = ins[0].Comment
                    }
                };
            })
            .Where(x => x.Close >= from && x.Close <= to).OrderBy(x => x.Close).Take(limit).Select(x => x.Row);
        return new { positions = rows };
    }

    private object HistoryOrders(ToolArgs a)
    {
        var (from, to, limit) = Window(a);
        var orders = _terminal.HistoryOrders().Where(o => o.TimeDone >= from && o.TimeDone <= to).Take(limit)
            .Select(o => new
            {
                order_id = o.OrderId, ticket = o.OrderId, position_id = o.PositionId, symbol = o.Symbol, type = o.Type,
                state = o.State, volume_initial = o.Volume, price_open = o.Price, sl = o.Sl, tp = o.Tp,
                magic = o.Magic, comment = o.Comment, time_setup = Mt5Terminal.IsoText(o.TimeSetup)
            });
        var deals = _terminal.Deals().Where(d => d.Time >= from && d.Time <= to).Take(limit)
            .Select(d => new
            {
                deal_id = d.DealId, order_id = d.OrderId, position_id = d.PositionId, symbol = d.Symbol,
                action = d.Action, entry = d.Entry, volume = d.Volume, price = d.Price, profit = d.Profit,
                commission = 0.0, swap = 0.0, fee = 0.0, magic = d.Magic, comment = d.Comment, reason = d.Reason,
                currency = "USD", open_time = Mt5Terminal.IsoText(d.Time), time = Mt5Terminal.IsoText(d.Time)
            });
        return new { orders, deals };
    }

    /// <summary>A path under the MQL5 folder: relative paths start there, others must lie inside it.</summary>
    private string InMql5(string path, string relativeTo)
    {
        var full = Path.GetFullPath(Path.Combine(relativeTo, path));
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(_terminal.Mql5Folder) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            throw new ToolError("path is outside the MQL5 folder: " + path);
        return full;
    }

    private object WriteBinaryFile(ToolArgs a)
    {
        var path = InMql5(a.Required("path"), _terminal.Mql5Folder);
        byte[] bytes;
        try { bytes = Convert.FromHexString(a.Str("content")); }
        catch (FormatException) { throw new ToolError("content is not hexadecimal"); }
        bool same = a.Bool("only_if_changed") && File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes);
        if (!same)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
        }
        return new { path };
    }

    /// <summary>The compiled scripts (the only program type AiTrader asks for).</summary>
    private object Programs(ToolArgs a)
    {
        if (a.Str("type").Trim().ToLowerInvariant().TrimEnd('s') is not ("" or "script"))
            throw new ToolError("the stand-in lists scripts only");
        return new
        {
            scripts = Directory.EnumerateFiles(Path.Combine(_terminal.Mql5Folder, "Scripts"), "*.ex5", SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal)
                .Select(path => new { name = Path.GetFileNameWithoutExtension(path), path }).ToArray()
        };
    }

    private object AddScript(ToolArgs a)
    {
        var chartId = a.Required("chart_id");
        int index = Enumerable.Range(0, Charts.Length)
            .FirstOrDefault(i => ChartId(i).ToString(CultureInfo.InvariantCulture) == chartId.Trim(), -1);
        if (index < 0) throw new ToolError("chart " + chartId + " not found");
        var scriptPath = a.Required("script_path");
        if (!Path.HasExtension(scriptPath)) scriptPath += ".ex5";
        string full;
        try { full = InMql5(scriptPath, Path.Combine(_terminal.Mql5Folder, "Scripts")); }
        catch (ToolError) { full = ""; }
        if (full.Length == 0 || !File.Exists(full))
            throw new ToolError("Tool 'chart_add_script' specified script not found in base");
        // Only the file's existence is checked, and the same Mt5Scripts.Run call is made whatever
        // script file was named, so the .ex5 program itself is never executed; MT5 loads and runs
        // the compiled program on the chart.
        Mt5Scripts.Run(_terminal, a.Str("parameters"));
        return new { chart_id = chartId, script = Path.GetFileNameWithoutExtension(full) };
    }

    private object Journal(ToolArgs a)
    {
        var from = a.Time(a.Has("from_time") ? "from_time" : "from") ?? DateTime.MinValue;
        var to = a.Time(a.Has("to_time") ? "to_time" : "to") ?? DateTime.MaxValue;
        var pattern = a.Has("message_contains") ? a.Str("message_contains") : a.Str("pattern");
        int limit = (int)Math.Clamp(a.Long("limit") ?? 100, 0, 10_000);
        var records = _terminal.Journal()
            .Where(r => r.LocalTime >= from && r.LocalTime <= to && r.Message.Contains(pattern, StringComparison.Ordinal))
            .TakeLast(limit)
            .Select(r => new
            {
                time = r.LocalTime.ToString("yyyy.MM.dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                message = r.Message
            });
        return new { records };
    }
}
