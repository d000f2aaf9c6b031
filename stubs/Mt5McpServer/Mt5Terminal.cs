// Stands in for the MetaTrader 5 terminal behind its MCP server: one simulated hedging account
// kept in memory (symbols whose prices move with the clock, a balance, positions, pending orders,
// deal history and an experts journal), plus a data folder on disk that plays the terminal's.
// It lets AiTrader's MCP code run without MT5; it is not a trading engine.
using System.Globalization;

namespace Mt5McpServer;

public sealed record SymbolSpec(
    string Name, string Description, int Digits, double BasePrice, double ContractSize,
    int SpreadPoints, int StopsLevel, bool ProfitInUsd)
{
    public double Point => Math.Round(Math.Pow(10, -Digits), Digits);
}

public sealed class Position
{
    public long Ticket { get; init; }
    public required string Symbol { get; init; }
    public bool Buy { get; init; }
    public double Volume { get; set; }
    public double PriceOpen { get; init; }
    public double Sl { get; set; }
    public double Tp { get; set; }
    public long Magic { get; init; }
    public string Comment { get; init; } = "";
    public DateTime Time { get; init; }
}

public sealed class PendingOrder
{
    public long Ticket { get; init; }
    public required string Symbol { get; init; }
    public required string Type { get; init; }
    public double Volume { get; init; }
    public double Price { get; init; }
    public double StopLimit { get; init; }
    public double Sl { get; set; }
    public double Tp { get; set; }
    public long Magic { get; init; }
    public string Comment { get; init; } = "";
    public DateTime TimeSetup { get; init; }
}

/// <summary>A deal: trade entries/exits ("buy"/"sell") and the opening deposit ("balance").</summary>
public sealed record Deal(
    long DealId, long OrderId, long PositionId, string Symbol, string Action, string Entry,
    double Volume, double Price, double Profit, long Magic, string Comment, string Reason, DateTime Time);

public sealed record HistoryOrder(
    long OrderId, long PositionId, string Symbol, string Type, string State, double Volume,
    double Price, double Sl, double Tp, long Magic, string Comment, DateTime TimeSetup, DateTime TimeDone);

public sealed record JournalRecord(DateTime LocalTime, string Message);

/// <summary>Outcome of a trade request, with MT5 return codes.</summary>
public sealed record TradeReply(int Retcode, string Comment, long Order = 0, long Position = 0,
    double Price = 0, double Volume = 0)
{
    public bool Done => Retcode == Mt5Terminal.Done;
}

public sealed class Mt5Terminal
{
    public const int Done = 10009, Invalid = 10013, InvalidVolume = 10014, InvalidPrice = 10015,
        InvalidStops = 10016, NoMoney = 10019, InvalidFill = 10030, PositionClosed = 10036;

    public const long Login = 51_234_567;
    public const string Server = "AiTrader-StandIn";
    public const string Company = "MT5 terminal stand-in";
    public const int Leverage = 100;
    public const double Deposit = 10_000;

    private readonly object _sync = new();
    private readonly List<Position> _positions = [];
    private readonly List<PendingOrder> _orders = [];
    private readonly List<Deal> _deals = [];
    private readonly List<HistoryOrder> _historyOrders = [];
    private readonly List<JournalRecord> _journal = [];
    private readonly HashSet<string> _marketWatch;
    private long _nextTicket = 5_000_001, _nextDeal = 8_000_001;

    public IReadOnlyList<SymbolSpec> Symbols { get; } =
    [
        new("EURUSD", "Euro vs US Dollar", 5, 1.0850, 100_000, 12, 10, true),
        new("GBPUSD", "Great Britain Pound vs US Dollar", 5, 1.2700, 100_000, 15, 10, true),
        new("USDJPY", "US Dollar vs Japanese Yen", 3, 150.00, 100_000, 15, 10, false),
        new("XAUUSD", "Gold vs US Dollar", 2, 2350.00, 100, 30, 20, true),
        new("AUDUSD", "Australian Dollar vs US Dollar", 5, 0.6600, 100_000, 14, 10, true),
    ];

    public double Balance { get; private set; }
    public string DataFolder { get; }
    public string Mql5Folder { get; }

    public Mt5Terminal(string dataFolder)
    {
        DataFolder = Path.GetFullPath(dataFolder);
        Mql5Folder = Path.Combine(DataFolder, "MQL5");
        foreach (var sub in new[] { "Scripts", "Files" })
            Directory.CreateDirectory(Path.Combine(Mql5Folder, sub));
        // The terminal settings the program checks before trading: MCP trading and algo trading on.
        Directory.CreateDirectory(Path.Combine(DataFolder, "config"));
        WriteIfMissing(Path.Combine(DataFolder, "config", "assistant.ini"), "[Assistant]\r\nPermissionsTrade=0\r\n");
        WriteIfMissing(Path.Combine(DataFolder, "config", "common.ini"), "[Experts]\r\nEnabled=1\r\n");
        _marketWatch = ["EURUSD", "GBPUSD", "USDJPY", "XAUUSD"];
        var opened = Now.Date.AddDays(-30);
        Balance = Deposit;
        _deals.Add(new(_nextDeal++, 0, 0, "", "balance", "in", 0, 0, Deposit, 0, "Deposit", "client", opened));
    }

    private static void WriteIfMissing(string path, string text)
    {
        if (!File.Exists(path)) File.WriteAllText(path, text);
    }

    /// <summary>Trade server time: the stand-in's broker runs on UTC, to whole seconds.</summary>
    public static DateTime Now
    {
        get
        {
            var now = DateTime.UtcNow;
            return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);
        }
    }

    public SymbolSpec? Find(string? name) =>
        Symbols.FirstOrDefault(s => s.Name.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

    public bool InMarketWatch(SymbolSpec s) { lock (_sync) return _marketWatch.Contains(s.Name); }

    public void Select(SymbolSpec s) { lock (_sync) _marketWatch.Add(s.Name); }

    // ---- prices ---------------------------------------------------------------------------

    /// <summary>Mid price at a time: a few slow waves plus per-second noise, the same on every call.</summary>
    public static double Mid(SymbolSpec s, DateTime time)
    {
        double t = (time - DateTime.UnixEpoch).TotalSeconds;
        double seed = Seed(s);
        double wave = 0.0004 * Math.Sin(t / 97.0 + seed)
                      + 0.0015 * Math.Sin(t / 1_907.0 + seed * 2)
                      + 0.003 * Math.Sin(t / 13_331.0 + seed * 3)
                      + 0.006 * Math.Sin(t / 97_001.0 + seed * 5)
                      + 0.015 * Math.Sin(t / 1_234_567.0 + seed * 7);
        double noise = Noise((long)seed, (long)Math.Floor(t)) * 0.0002;
        return s.BasePrice * (1 + wave + noise);
    }

    private static int Seed(SymbolSpec s) => s.Name.Aggregate(7, (h, c) => (h * 31 + c) % 10_007);

    /// <summary>Deterministic value in [-1, 1] for a seed and a second (splitmix64).</summary>
    public static double Noise(long seed, long second)
    {
        ulong z = unchecked((ulong)(seed * 1_000_003 + second) + 0x9E3779B97F4A7C15UL);
        z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
        z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
        z ^= z >> 31;
        return (z % 2_000_001) / 1_000_000.0 - 1;
    }

    public static double Bid(SymbolSpec s, DateTime time) =>
        Math.Round(Mid(s, time) - s.SpreadPoints * s.Point / 2, s.Digits);

    public static double Ask(SymbolSpec s, DateTime time) =>
        Math.Round(Bid(s, time) + s.SpreadPoints * s.Point, s.Digits);

    /// <summary>Account-currency (USD) value of one point for one lot at a price.</summary>
    public static double TickValue(SymbolSpec s, double price) =>
        s.ProfitInUsd ? s.ContractSize * s.Point : s.ContractSize * s.Point / price;

    private static double Profit(SymbolSpec s, bool buy, double volume, double open, double close)
    {
        double diff = (buy ? close - open : open - close) * volume * s.ContractSize;
        return Math.Round(s.ProfitInUsd ? diff : diff / close, 2);
    }

    private static double Margin(SymbolSpec s, double volume, double price) =>
        volume * s.ContractSize * (s.ProfitInUsd ? price : 1) / Leverage;

    public double PositionProfit(Position p)
    {
        var s = Find(p.Symbol)!;
        var now = Now;
        return Profit(s, p.Buy, p.Volume, p.PriceOpen, p.Buy ? Bid(s, now) : Ask(s, now));
    }

    public (double Balance, double Equity, double Profit, double Margin) AccountState()
    {
        lock (_sync)
        {
            double profit = Math.Round(_positions.Sum(PositionProfit), 2);
            double margin = Math.Round(_positions.Sum(p => Margin(Find(p.Symbol)!, p.Volume, p.PriceOpen)), 2);
            return (Balance, Math.Round(Balance + profit, 2), profit, margin);
        }
    }

    // ---- reads ----------------------------------------------------------------------------

    public List<Position> OpenPositions() { lock (_sync) return [.. _positions]; }
    public List<PendingOrder> PendingOrders() { lock (_sync) return [.. _orders]; }
    public List<Deal> Deals() { lock (_sync) return [.. _deals]; }
    public List<HistoryOrder> HistoryOrders() { lock (_sync) return [.. _historyOrders]; }

    public void Log(string message)
    {
        lock (_sync) _journal.Add(new(DateTime.Now, message));
    }

    public List<JournalRecord> Journal() { lock (_sync) return [.. _journal]; }

    // ---- trading --------------------------------------------------------------------------

    private static string Describe(int retcode) => retcode switch
    {
        Done => "Request completed",
        Invalid => "Invalid request",
        InvalidVolume => "Invalid volume in the request",
        InvalidPrice => "Invalid price in the request",
        InvalidStops => "Invalid stops in the request",
        NoMoney => "There is not enough money to complete the request",
        InvalidFill => "Invalid order filling type",
        PositionClosed => "Position with the specified POSITION_IDENTIFIER has already been closed",
        _ => "Request rejected"
    };

    private static TradeReply Fail(int retcode, string? why = null) =>
        new(retcode, why is null ? Describe(retcode) : Describe(retcode) + ": " + why);

    public static bool VolumeOk(double volume)
    {
        double steps = volume / 0.01;
        return double.IsFinite(volume) && volume >= 0.01 && volume <= 100
               && Math.Abs(steps - Math.Round(steps)) < 1e-6;
    }

    /// <summary>SL below and TP above the reference price for a buy (mirrored for a sell), at least
    /// the stops level away; 0 means none.</summary>
    public static bool StopsOk(SymbolSpec s, bool buy, double reference, double sl, double tp)
    {
        double gap = s.StopsLevel * s.Point;
        if (sl < 0 || tp < 0 || !double.IsFinite(sl) || !double.IsFinite(tp)) return false;
        if (sl > 0 && (buy ? sl > reference - gap : sl < reference + gap)) return false;
        if (tp > 0 && (buy ? tp < reference + gap : tp > reference - gap)) return false;
        return true;
    }

    /// <summary>Opens a position at market; checkOnly runs the checks without trading.</summary>
    public TradeReply Market(string symbol, bool buy, double volume, double sl, double tp, long magic,
        string comment, bool checkOnly = false)
    {
        var s = Find(symbol);
        if (s is null) return Fail(Invalid, "unknown symbol " + symbol);
        if (!VolumeOk(volume)) return Fail(InvalidVolume);
        lock (_sync)
        {
            var now = Now;
            double bid = Bid(s, now), ask = Ask(s, now), price = buy ? ask : bid;
            if (!StopsOk(s, buy, buy ? bid : ask, sl, tp)) return Fail(InvalidStops);
            var (_, equity, _, margin) = AccountState();
            if (equity - margin < Margin(s, volume, price)) return Fail(NoMoney);
            if (checkOnly) return new(0, "Done", Price: price, Volume: volume);
            long ticket = _nextTicket++, deal = _nextDeal++;
            comment = comment.Length > 31 ? comment[..31] : comment;
            // The SL and TP stored here are never compared with later prices, so the position
            // stays open until Close is called, whereas in MT5 the server closes a position when
            // the price reaches either level.
            _positions.Add(new Position
            {
                Ticket = ticket, Symbol = s.Name, Buy = buy, Volume = volume, PriceOpen = price,
                Sl = Math.Round(sl, s.Digits), Tp = Math.Round(tp, s.Digits), Magic = magic, Comment = comment, Time = now
            });
            _marketWatch.Add(s.Name);
            _historyOrders.Add(new(ticket, ticket, s.Name, buy ? "buy" : "sell", "filled", volume, price, sl, tp,
                magic, comment, now, now));
            _deals.Add(new(deal, ticket, ticket, s.Name, buy ? "buy" : "sell", "in", volume, price, 0, magic, comment,
                "expert", now));
            return new(Done, Describe(Done), ticket, ticket, price, volume);
        }
    }

    /// <summary>Closes a position in full (volume 0 or at least its volume) or in part.</summary>
    public TradeReply Close(long ticket, double volume, string? symbol = null)
    {
        lock (_sync)
        {
            var p = _positions.FirstOrDefault(x => x.Ticket == ticket);
            if (p is null) return Fail(PositionClosed);
            if (!string.IsNullOrWhiteSpace(symbol) && !p.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                return Fail(Invalid, "symbol does not match the position");
            if (volume == 0 || volume >= p.Volume - 1e-9) volume = p.Volume;
            else if (!VolumeOk(volume)) return Fail(InvalidVolume);
            var s = Find(p.Symbol)!;
            var now = Now;
            double price = p.Buy ? Bid(s, now) : Ask(s, now);
            double profit = Profit(s, p.Buy, volume, p.PriceOpen, price);
            long order = _nextTicket++, deal = _nextDeal++;
            string side = p.Buy ? "sell" : "buy";
            _historyOrders.Add(new(order, p.Ticket, s.Name, side, "filled", volume, price, 0, 0, p.Magic, p.Comment,
                now, now));
            _deals.Add(new(deal, order, p.Ticket, s.Name, side, "out", volume, price, profit, p.Magic, p.Comment,
                "expert", now));
            Balance = Math.Round(Balance + profit, 2);
            p.Volume = Math.Round(p.Volume - volume, 2);
            if (p.Volume <= 1e-9) _positions.Remove(p);
            return new(Done, Describe(Done), order, p.Ticket, price, volume);
        }
    }

    public TradeReply Pending(string symbol, string type, double volume, double price, double stopLimit,
        double sl, double tp, long magic, string comment)
    {
        var s = Find(symbol);
        if (s is null) return Fail(Invalid, "unknown symbol " + symbol);
        type = type.Trim().ToLowerInvariant();
        if (type is not ("buy_limit" or "sell_limit" or "buy_stop" or "sell_stop" or "buy_stop_limit"
            or "sell_stop_limit"))
            return Fail(Invalid, "unknown order type " + type);
        if (!VolumeOk(volume)) return Fail(InvalidVolume);
        bool buy = type.StartsWith("buy", StringComparison.Ordinal);
        lock (_sync)
        {
            var now = Now;
            double bid = Bid(s, now), ask = Ask(s, now), gap = s.StopsLevel * s.Point;
            bool priceOk = double.IsFinite(price) && price > 0 && type switch
            {
                "buy_limit" => price <= ask - gap,
                "sell_limit" => price >= bid + gap,
                "buy_stop" => price >= ask + gap,
                "sell_stop" => price <= bid - gap,
                "buy_stop_limit" => price >= ask + gap && stopLimit > 0 && stopLimit < price,
                _ => price <= bid - gap && stopLimit > price
            };
            if (!priceOk) return Fail(InvalidPrice);
            double entry = type.EndsWith("stop_limit", StringComparison.Ordinal) ? stopLimit : price;
            if (!StopsOk(s, buy, entry, sl, tp)) return Fail(InvalidStops);
            long ticket = _nextTicket++;
            comment = comment.Length > 31 ? comment[..31] : comment;
            // The order stays in this list until Delete removes it, because no code turns it into
            // a position when the price reaches its level; in MT5 the server fills a pending order
            // once it triggers.
            _orders.Add(new PendingOrder
            {
                Ticket = ticket, Symbol = s.Name, Type = type, Volume = volume, Price = Math.Round(price, s.Digits),
                StopLimit = Math.Round(stopLimit, s.Digits), Sl = Math.Round(sl, s.Digits), Tp = Math.Round(tp, s.Digits),
                Magic = magic, Comment = comment, TimeSetup = now
            });
            _marketWatch.Add(s.Name);
            return new(Done, Describe(Done), ticket, Price: price, Volume: volume);
        }
    }

    public TradeReply Delete(long ticket, string? symbol)
    {
        lock (_sync)
        {
            var o = _orders.FirstOrDefault(x => x.Ticket == ticket);
            if (o is null) return Fail(Invalid, "order " + ticket + " not found");
            if (!string.IsNullOrWhiteSpace(symbol) && !o.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                return Fail(Invalid, "symbol does not match the order");
            _orders.Remove(o);
            _historyOrders.Add(new(o.Ticket, 0, o.Symbol, o.Type, "canceled", o.Volume, o.Price, o.Sl, o.Tp, o.Magic,
                o.Comment, o.TimeSetup, Now));
            return new(Done, Describe(Done), o.Ticket);
        }
    }

    /// <summary>Changes SL/TP of a position; a null level stays as it is, 0 removes it.</summary>
    public TradeReply Modify(long ticket, string? symbol, double? sl, double? tp)
    {
        lock (_sync)
        {
            var p = _positions.FirstOrDefault(x => x.Ticket == ticket);
            if (p is null) return Fail(PositionClosed);
            var s = Find(p.Symbol)!;
            if (!string.IsNullOrWhiteSpace(symbol) && !s.Name.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                return Fail(Invalid, "symbol does not match the position");
            // Levels that match the current ones still give Done here, whereas MT5 rejects such a
            // request with retcode 10025 (no changes).
            double newSl = sl ?? p.Sl, newTp = tp ?? p.Tp;
            var now = Now;
            if (!StopsOk(s, p.Buy, p.Buy ? Bid(s, now) : Ask(s, now), newSl, newTp)) return Fail(InvalidStops);
            p.Sl = Math.Round(newSl, s.Digits);
            p.Tp = Math.Round(newTp, s.Digits);
            return new(Done, Describe(Done), p.Ticket, Position: p.Ticket);
        }
    }

    // ---- chart history --------------------------------------------------------------------

    private static readonly Dictionary<string, int> PeriodSeconds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["M1"] = 60, ["M2"] = 120, ["M3"] = 180, ["M4"] = 240, ["M5"] = 300, ["M6"] = 360, ["M10"] = 600,
        ["M12"] = 720, ["M15"] = 900, ["M20"] = 1200, ["M30"] = 1800, ["H1"] = 3600, ["H2"] = 7200,
        ["H3"] = 10800, ["H4"] = 14400, ["H6"] = 21600, ["H8"] = 28800, ["H12"] = 43200, ["D1"] = 86400,
        ["W1"] = 604800, ["MN1"] = 0
    };

    public static bool IsPeriod(string period) => PeriodSeconds.ContainsKey(TrimPeriod(period));

    private static string TrimPeriod(string period) =>
        period.Trim().StartsWith("PERIOD_", StringComparison.OrdinalIgnoreCase) ? period.Trim()[7..] : period.Trim();

    private static DateTime Align(string period, DateTime t)
    {
        if (period == "MN1") return new DateTime(t.Year, t.Month, 1);
        if (period == "W1")
            return t.Date.AddDays(-(int)t.DayOfWeek); // MT5 weeks start on Sunday
        long size = PeriodSeconds[period] * TimeSpan.TicksPerSecond;
        return new DateTime(t.Ticks - t.Ticks % size);
    }

    private static DateTime Next(string period, DateTime start) =>
        period == "MN1" ? start.AddMonths(1) : start.AddSeconds(PeriodSeconds[period]);

    private static DateTime Previous(string period, DateTime start) =>
        period == "MN1" ? start.AddMonths(-1) : start.AddSeconds(-PeriodSeconds[period]);

    public sealed record BarRow(DateTime Time, double Open, double High, double Low, double Close, long TickVolume);

    /// <summary>Bid bars opened within [from, to] and not after now, the newest <paramref name="limit"/>
    /// of them, oldest first; the last bar is still forming.</summary>
    public static List<BarRow> Bars(SymbolSpec s, string period, DateTime from, DateTime to, int limit)
    {
        period = TrimPeriod(period).ToUpperInvariant();
        var now = Now;
        var bars = new List<BarRow>();
        var end = to < now ? to : now;
        if (from < DateTime.UnixEpoch) from = DateTime.UnixEpoch;
        // A bar is made for every period counted back from the end, weekends included, whereas MT5
        // forms bars only from ticks that arrived, so hours with the market closed have no bars
        // there.
        for (var start = Align(period, end); start >= from && bars.Count < limit; start = Previous(period, start))
        {
            var close = Next(period, start).AddSeconds(-1);
            if (close > now) close = now;
            double open = Bid(s, start), last = Bid(s, close), high = Math.Max(open, last), low = Math.Min(open, last);
            long span = (long)(close - start).TotalSeconds;
            // High and low come only from the open, the close and 15 sampled seconds, so swings
            // between samples are missed; MT5 takes them from every tick in the bar.
            for (int k = 1; k < 16; k++)
            {
                double price = Bid(s, start.AddSeconds(span * k / 16));
                high = Math.Max(high, price);
                low = Math.Min(low, price);
            }
            // Tick volume is made up from the bar length and the noise value rather than counted
            // from ticks as in MT5: for an H1 bar, span is 3599 seconds, 3599 / 60 + 1 = 60, and
            // 60 times 20 to 60 gives 1200 to 3600.
            long ticks = (span / 60 + 1) * (20 + (long)(Math.Abs(Noise(Seed(s), start.Ticks / TimeSpan.TicksPerSecond)) * 40));
            bars.Add(new(start, open, high, low, last, ticks));
        }
        bars.Reverse();
        return bars;
    }

    public static string BrokerText(DateTime t) => t.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture);
    public static string IsoText(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
}
