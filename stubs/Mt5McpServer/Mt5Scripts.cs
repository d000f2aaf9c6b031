// Stands in for the MQL5 scripts AiTrader installs in the MT5 terminal and starts with
// chart_add_script: the IOC market order, the market-session probe and the calendar-follow order.
// Each job reads the script's "Key=Value,..." inputs, acts on the simulated account and writes its
// receipt line ("AiTraderIOC:", "AiTraderMarket:" or "AiTraderCalendar:" + request id + JSON) to the
// experts journal, where the client reads it with get_expert_journal.
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Mt5McpServer;

public static class Mt5Scripts
{
    /// <summary>Magic number the calendar-follow script puts on its orders.</summary>
    public const long CalendarFollowMagic = 7_700_100_000L;

    public static void Run(Mt5Terminal terminal, string parameters)
    {
        var p = parameters.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .Where(kv => kv.Length == 2)
            .GroupBy(kv => kv[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        var id = p.GetValueOrDefault("RequestId", "");
        var inputs = new Inputs(p);
        // The inputs tell the jobs apart: each script takes its own set.
        if (p.ContainsKey("ProbeSymbol"))
            Write(terminal, "AiTraderMarket:", id, MarketSession(terminal, inputs));
        else if (p.ContainsKey("OrderTag"))
            Write(terminal, "AiTraderCalendar:", id, Calendar(terminal, inputs));
        else if (p.ContainsKey("TradeSymbol"))
            Write(terminal, "AiTraderIOC:", id, Ioc(terminal, inputs));
        else
            terminal.Log("script has no inputs it understands: " + parameters);
    }

    private static void Write(Mt5Terminal terminal, string marker, string id, object receipt) =>
        terminal.Log(marker + id + " " + JsonSerializer.Serialize(receipt));

    private sealed class Inputs(Dictionary<string, string> p)
    {
        public string Str(string name) => p.GetValueOrDefault(name, "");
        public double Num(string name) =>
            double.TryParse(Str(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        public long Long(string name) =>
            long.TryParse(Str(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>Market order (or, with PositionTicket, a partial close) with the requested filling.</summary>
    private static object Ioc(Mt5Terminal terminal, Inputs p)
    {
        bool validate = p.Long("ExecutionMode") == 0;
        if (p.Long("ExpectedLogin") != Mt5Terminal.Login)
            return new { validation_only = validate, valid = false, attempted = false, retcode = 0, comment = "account mismatch" };
        // The stand-in's symbols allow FOK (0) and IOC (1), not RETURN.
        if (p.Long("FillingMode") is not (0 or 1))
            return new { validation_only = validate, valid = false, attempted = false, retcode = Mt5Terminal.InvalidFill,
                comment = "Invalid order filling type" };
        double lots = p.Num("Lots");
        long closeTicket = p.Long("PositionTicket");
        TradeReply reply;
        if (closeTicket > 0)
        {
            reply = validate
                ? terminal.OpenPositions().Any(x => x.Ticket == closeTicket)
                    ? new(0, "Done") : new(Mt5Terminal.PositionClosed, "Position not found")
                : terminal.Close(closeTicket, lots, p.Str("TradeSymbol"));
        }
        else
        {
            var s = terminal.Find(p.Str("TradeSymbol"));
            bool buy = p.Long("Side") == 0;
            double sl = p.Num("StopLoss"), tp = p.Num("TakeProfit");
            if (s is not null)
            {
                var now = Mt5Terminal.Now;
                double entry = buy ? Mt5Terminal.Ask(s, now) : Mt5Terminal.Bid(s, now);
                if (sl <= 0 && p.Long("StopLossPoints") > 0)
                    sl = Math.Round(entry + (buy ? -1 : 1) * p.Long("StopLossPoints") * s.Point, s.Digits);
                if (tp <= 0 && p.Long("TakeProfitPoints") > 0)
                    tp = Math.Round(entry + (buy ? 1 : -1) * p.Long("TakeProfitPoints") * s.Point, s.Digits);
            }
            reply = terminal.Market(p.Str("TradeSymbol"), buy, lots, sl, tp, p.Long("Magic"),
                FromHex(p.Str("CommentHex")), checkOnly: validate);
        }
        return validate
            ? new { validation_only = true, valid = reply.Retcode == 0, attempted = false, retcode = reply.Retcode,
                comment = reply.Comment }
            : new { validation_only = false, valid = reply.Done, attempted = true, retcode = reply.Retcode,
                comment = reply.Comment, order = reply.Order, position = reply.Position,
                price = reply.Price, volume = reply.Volume };
    }

    /// <summary>Comment text sent as four hex digits per UTF-16 unit.</summary>
    private static string FromHex(string hex)
    {
        var sb = new StringBuilder();
        for (int i = 0; i + 4 <= hex.Length; i += 4)
            if (int.TryParse(hex.AsSpan(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var c))
                sb.Append((char)c);
        return sb.ToString();
    }

    /// <summary>Session state (1 open, 2 closed, 0 unknown), quote and seconds left in the session.
    /// The stand-in's symbols trade around the clock; a session ends at broker midnight.</summary>
    private static object MarketSession(Mt5Terminal terminal, Inputs p)
    {
        var s = terminal.Find(p.Str("ProbeSymbol"));
        if (s is null || p.Long("ExpectedLogin") != Mt5Terminal.Login)
            return new { state = 0, bid = 0.0, ask = 0.0, sessionFor = 0 };
        var now = Mt5Terminal.Now;
        return new
        {
            state = 1, bid = Mt5Terminal.Bid(s, now), ask = Mt5Terminal.Ask(s, now),
            sessionFor = (int)(now.Date.AddDays(1) - now).TotalSeconds
        };
    }

    /// <summary>Calendar-follow order. ExecutionMode 0 checks, 1 opens, 2 reports a tagged
    /// position's protection, 3 closes part of a tagged position.</summary>
    private static object Calendar(Mt5Terminal terminal, Inputs p)
    {
        string serverHex = string.Concat(Mt5Terminal.Server.ToUpperInvariant()
            .Select(c => ((int)c).ToString("X4", CultureInfo.InvariantCulture)));
        long mode = p.Long("ExecutionMode");
        string tag = p.Str("OrderTag");
        bool buy = p.Long("Side") == 0;
        if (p.Long("ExpectedLogin") != Mt5Terminal.Login
            || !p.Str("ExpectedServerHex").Equals(serverHex, StringComparison.OrdinalIgnoreCase))
            return new { reason = "account", attempted = false, retcode = 0 };
        var s = terminal.Find(p.Str("TradeSymbol"));
        if (s is null) return new { reason = "symbol", attempted = false, retcode = 0 };
        if (p.Str("Side") is not ("0" or "1")) return new { reason = "direction", attempted = false, retcode = 0 };

        if (mode is 2 or 3)
        {
            long ticket = p.Long("InspectTicket"), identifier = p.Long("InspectIdentifier");
            // A position's identifier is its ticket here; whichever of the two is given must match.
            var position = terminal.OpenPositions().FirstOrDefault(x =>
                (ticket > 0 || identifier > 0) && (ticket <= 0 || x.Ticket == ticket)
                && (identifier <= 0 || x.Ticket == identifier)
                && x.Symbol == s.Name && x.Comment == tag && x.Buy == buy);
            // Mode 2 reports the ticket as the identifier as well. In a real MT5 terminal, a
            // position's identifier can differ from its ticket, for example after the server
            // re-opens the position during a service operation.
            if (mode == 2)
                return position is null
                    ? new { reason = "position_changed", attempted = false, retcode = 0 }
                    : new
                    {
                        reason = "position", attempted = false, retcode = 0, ticket = position.Ticket,
                        identifier = position.Ticket, magic = position.Magic, volume = position.Volume,
                        stop_loss = position.Sl, take_profit = position.Tp
                    };
            double lots = p.Num("Lots");
            if (position is null || position.Magic != CalendarFollowMagic
                || Math.Abs(position.Volume - p.Num("ExpectedVolume")) > 1e-8
                || !Mt5Terminal.VolumeOk(lots) || lots >= position.Volume)
                return new { reason = "position_changed", attempted = false, retcode = 0, position = position?.Ticket ?? 0 };
            var closed = terminal.Close(position.Ticket, lots, s.Name);
            return new
            {
                reason = closed.Done ? "close_submitted" : "close_failed", attempted = true, retcode = closed.Retcode,
                position = position.Ticket
            };
        }

        double lotsToOpen = p.Num("Lots");
        long slPoints = p.Long("StopLossPoints"), tpPoints = p.Long("TakeProfitPoints");
        var now = Mt5Terminal.Now;
        double bid = Mt5Terminal.Bid(s, now), ask = Mt5Terminal.Ask(s, now), entry = buy ? ask : bid;
        double sl = Math.Round(entry + (buy ? -1 : 1) * slPoints * s.Point, s.Digits);
        double tp = tpPoints > 0 ? Math.Round(entry + (buy ? 1 : -1) * tpPoints * s.Point, s.Digits) : 0;
        object Receipt(string reason, bool valid, bool attempted, int retcode, long position) => new
        {
            reason, valid, attempted, retcode, position, point = s.Point, tick_size = s.Point,
            stops_level = s.StopsLevel, stop_loss = sl, stop_distance_points = slPoints
        };
        if (!Mt5Terminal.VolumeOk(lotsToOpen)) return Receipt("volume", false, false, 0, 0);
        if (slPoints <= 0 || !Mt5Terminal.StopsOk(s, buy, buy ? bid : ask, sl, 0))
            return Receipt("loss_range", false, false, 0, 0);
        if (tpPoints < 0 || !Mt5Terminal.StopsOk(s, buy, buy ? bid : ask, 0, tp))
            return Receipt("target", false, false, 0, 0);
        var check = terminal.Market(s.Name, buy, lotsToOpen, sl, tp, CalendarFollowMagic, tag, checkOnly: true);
        if (check.Retcode != 0) return Receipt("check", false, false, check.Retcode, 0);
        if (mode == 0) return Receipt("ready", true, false, 0, 0);
        var sent = terminal.Market(s.Name, buy, lotsToOpen, sl, tp, CalendarFollowMagic, tag);
        return Receipt(sent.Done ? "submitted" : "send_failed", false, true, sent.Retcode, sent.Position);
    }
}
