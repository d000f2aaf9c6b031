/*
 * Drives an MT5 terminal through an embedded Expert-Advisor script for calendar-follow trades, and
 * reconciles those trades against the broker's trading history. Opening, protection inspection and
 * half-close requests all follow the same path. Each one validates the symbol and tag, then hands
 * TryDiscoverScriptAsync a builder for a comma-separated key=value parameter string, which
 * receives a request id and a hex server value. The JSON receipt that comes back is mapped to a
 * result record. The history methods fill row lists through ReadHistoryWindowsAsync, give up on
 * any reported gap, and rebuild close progress from deal rows with ParseDealCloseProgress.
 */
using System.Collections.Immutable;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AiTrader.Models;
using AiTrader.Protocol;

namespace AiTrader.Services.Mcp;

/// <summary>MT5 Expert-Advisor backed broker access.</summary>
public sealed partial class Mt5McpClient : IDisposable
{
    private readonly McpTransport _transport;
    private JsonElement? _tools;
    private const int HistoryLimit = 100000;
    /// <summary>
    /// Magic number that history deals must carry before ReadCalendarOrderHistoryAsync accepts them
    /// as calendar-follow opens.
    /// </summary>
    internal const long CalendarFollowMagic = 7_700_100_000L;
    private string? _iocScriptPath, _calendarFollowScriptPath, _marketProbePath;
    private bool _setupEnabled, _scriptNeedsRestart;
    private volatile bool _setupChecking;
    private bool _nativePermissionRejected;
    private string? _setupDirectory, _setupProblem;
    private LocalMt5Target? _setupTarget;

    /// <summary>Prewrite the embedded script for a local MT5 terminal; remote endpoints are skipped.</summary>
    internal async Task PrepareCalendarScriptOnConnectAsync(
        string mql5Folder,
        CancellationToken ct)
    {
        // Only local endpoints get the script written; remote ones return without touching the
        // folder.
        if (!LocalMt5Terminal.IsLocalEndpoint(_setupEndpoint)) return;
        try
        {
            // An unavailable trading environment is swallowed, so a failed prewrite never makes
            // the connect itself fail.
            await InstallCalendarScriptLocallyAsync(mql5Folder, refreshAfterCopy: true, ct).ConfigureAwait(false);
        }
        catch (Mt5TradingEnvironmentUnavailableException)
        {
        }
    }

    /// <summary>Refuses a script path that is a reparse point.</summary>
    private static void RejectRedirectedScriptPath(string path)
    {
        // A missing file or directory passes silently, because there is nothing to redirect yet;
        // any other attribute error propagates.
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("MT5 脚本路径存在重解析点：" + path);
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// Opens or only checks a calendar-follow order: submit=true sends ExecutionMode=1 and false
    /// sends 0. With 0, ParseCalendarOrderResult reports the order as valid only for an unattempted
    /// "ready" receipt.
    /// </summary>
    internal async Task<CalendarOrderResult> RunCalendarOrderAsync(
        long account,
        string server,
        string symbol,
        bool buy,
        decimal volume,
        int stopLossPoints,
        int takeProfitPoints,
        string orderTag,
        bool submit,
        CancellationToken ct)
    {
        // Quotes, commas, equals signs, control characters and whitespace would break the
        // comma-separated key=value parameter string, so such symbols are refused before anything
        // is sent.
        if (string.IsNullOrWhiteSpace(symbol) || symbol.Any(c =>
                c is '"' or ',' or '=' ||
                char.IsControl(c) || char.IsWhiteSpace(c)) ||
            !OrderSourceClassifier.IsCalendarFollowTag(orderTag))
            throw new McpOperationRejectedException("日历跟单品种或订单标识无效。");
        // The guard is read once here, so the allowed callback checks the guard that was current
        // when the call began.
        var operationGuard = OperationGuard.Value;
        // A null CanExecute or null guard counts as permission; both must pass for the script to
        // run.
        var result = await TryDiscoverScriptAsync(
            symbol,
            parameters: (id, serverHex) => FormattableString.Invariant(
                $"RequestId={id},ExpectedLogin={account},ExpectedServerHex={serverHex},TradeSymbol={symbol},Side={(buy ? 0 : 1)},Lots={volume},StopLossPoints={stopLossPoints},TakeProfitPoints={takeProfitPoints},OrderTag={orderTag},ExecutionMode={(submit ? 1 : 0)}"),
            account: account, server: server,
            allowed: () => (CanExecute?.Invoke() ?? true) && (operationGuard?.Invoke() ?? true),
            verifyTrading: true,
            ct: ct).ConfigureAwait(false);
        // A missing receipt becomes a non-valid result that keeps the submit flag, with every
        // number zero and no reason.
        if (result is not { } value)
            return new(false, submit, 0, 0, 0, 0, 0,
                "未收到 " + symbol + " 日历跟单的 MT5 回执。", null, 0, 0);
        return ParseCalendarOrderResult(value, symbol);
    }

    /// <summary>Read only EA-owned tags; ordinary manual/GUI position IDs are never trusted.</summary>
    internal async Task ReadCalendarPositionProtectionAsync(
        long account,
        string server,
        AiTrader.Models.PositionInfo position,
        CancellationToken ct)
    {
        // Inspection with ExecutionMode=2 fills in ticket, magic, SL and TP from the EA. It leaves
        // the position unchanged whenever the symbol, tag or receipt fails a check.
        string symbol = position.Symbol, tag = position.Comment;
        if (symbol.Length == 0 || symbol.Any(c =>
                c is '"' or ',' or '=' || char.IsControl(c) || char.IsWhiteSpace(c)) ||
            !OrderSourceClassifier.IsCalendarFollowTag(tag)) return;
        var result = await TryDiscoverScriptAsync(
            symbol,
            parameters: (id, serverHex) => FormattableString.Invariant(
                $"RequestId={id},ExpectedLogin={account},ExpectedServerHex={serverHex},TradeSymbol={symbol},Side={(position.Type.Equals("buy", StringComparison.OrdinalIgnoreCase) ? 0 : 1)},OrderTag={tag},ExecutionMode=2,InspectIdentifier={position.Mt5PositionIdentifier},InspectTicket={position.Ticket}"),
            account: account, server: server, allowed: null,
            verifyTrading: false, ct: ct).ConfigureAwait(false);
        // The receipt must report a "position" with a positive ticket. It must match the known
        // identifier, or the ticket when no identifier is known, and carry a magic value plus
        // non-negative stop-loss and take-profit numbers.
        if (result is not { } value || Str(value, "reason") != "position" ||
            Integer(value, "ticket") <= 0 ||
            (position.Mt5PositionIdentifier > 0
                ? Integer(value, "identifier") != position.Mt5PositionIdentifier
                : Integer(value, "ticket") != position.Ticket) ||
            TryLong(value, "magic") is not { } magic ||
            TryNum(value, "stop_loss") is not >= 0 ||
            TryNum(value, "take_profit") is not >= 0) return;
        position.Ticket = Integer(value, "ticket");
        position.Magic = magic;
        position.Sl = Num(value, "stop_loss");
        position.Tp = Num(value, "take_profit");
        // The unreported flag is cleared only after every field above was written from a matching
        // receipt.
        position.CalendarProtectionUnreported = false;
    }

    /// <summary>Calendar-follow half close: the EA validates the ticket/side/tag/volume
    /// and MT5 magic immediately before its self-contained opposite market deal.</summary>
    internal async Task<TradeResult> CloseCalendarHalfAsync(
        long account,
        string server,
        AiTrader.Models.PositionInfo position,
        double volume,
        CancellationToken ct)
    {
        string symbol = position.Symbol;
        // The requested volume must lie strictly between zero and the position volume, so a full
        // close can never go through this path.
        if (symbol.Length == 0 || symbol.Any(c => c is '"' or ',' or '=' ||
                char.IsControl(c) || char.IsWhiteSpace(c)) ||
            !OrderSourceClassifier.IsCalendarFollowTag(position.Comment) ||
            position.Ticket <= 0 || !double.IsFinite(position.Volume) || !double.IsFinite(volume) ||
            volume <= 0 || volume >= position.Volume)
            throw new McpOperationRejectedException("日历跟单部分平仓参数无效，未提交。");
        var operationGuard = OperationGuard.Value;
        // ExecutionMode=3 passes both Lots and ExpectedVolume in round-trip "R" format. This lets
        // the EA compare the exact double volumes before it closes.
        var result = await TryDiscoverScriptAsync(
            symbol,
            parameters: (id, serverHex) => FormattableString.Invariant(
                $"RequestId={id},ExpectedLogin={account},ExpectedServerHex={serverHex},TradeSymbol={symbol},Side={(position.Type.Equals("buy", StringComparison.OrdinalIgnoreCase) ? 0 : 1)},OrderTag={position.Comment},ExecutionMode=3,InspectTicket={position.Ticket},InspectIdentifier={position.Mt5PositionIdentifier},Lots={volume:R},ExpectedVolume={position.Volume:R}"),
            account: account, server: server,
            allowed: () => (CanExecute?.Invoke() ?? true) && (operationGuard?.Invoke() ?? true),
            verifyTrading: true,
            ct: ct).ConfigureAwait(false);
        // No receipt is reported as not submitted, and the caller is told the position is being
        // re-checked.
        if (result is not { } value)
            return new(false, 0, "日历跟单部分平仓尚未确认，正在核对持仓。", 0, false, false, 0);
        var parsed = ParseCalendarOrderResult(value, symbol);
        // Counts as submitted only if the EA attempted a deal and the retcode is one of these
        // three values; every other retcode returns false with the parsed message.
        bool submitted = parsed.Attempted && parsed.Retcode is 10009 or 10008 or 10010;
        return new(submitted, parsed.Retcode, parsed.Message, 0, false, parsed.Rejected, 0);
    }

    /// <summary>
    /// Maps the EA receipt's reason to a user message; any unknown or missing reason falls back to
    /// the generic invalid-receipt text.
    /// </summary>
    internal static CalendarOrderResult ParseCalendarOrderResult(
        JsonElement result, string symbol)
    {
        string reason = Str(result, "reason");
        int code = (int)Num(result, "retcode");
        string text = reason switch
        {
            "ready" => "保护价校验通过",
            "permissions" => "请确认使用 MT5 对冲账户并允许自动交易",
            "symbol" => "MT5 无法加载该品种",
            "direction" => "MT5 不允许该方向开仓",
            "volume" => "手数不符合 MT5 品种规格",
            "quote" => "MT5 暂无有效买卖报价",
            "metadata" => "MT5 终端的点位或止损规格无效",
            "loss_range" => "无法设置有效的单笔止损价格，请检查止损点数和 MT5 行情",
            "target" => "固定止盈点数不满足 MT5 最小保护距离",
            "filling" => "MT5 无法确认该品种的成交方式",
            "check" => "MT5 拒绝开仓预检",
            "position_changed" => "日历跟单持仓或手数已变化，部分平仓未提交",
            "close_submitted" => "MT5 已返回部分平仓结果",
            "close_failed" => "MT5 报告部分平仓失败",
            "submitted" => "MT5 已返回开仓结果",
            "send_failed" => "MT5 报告开仓失败",
            _ => "MT5 日历跟单参数或回执无效"
        };
        // Any receipt counts as attempted unless "attempted" is literally false, so a missing
        // field is treated as a possible live deal.
        bool attempted = !result.TryGetProperty("attempted", out var att) || att.ValueKind != JsonValueKind.False;
        // Example message: symbol "EURUSD", reason "quote" and retcode 10021 give "EURUSD MT5
        // 暂无有效买卖报价（MT5 10021）。"; a retcode of 0 drops the bracketed part.
        return new(reason == "ready" && !attempted &&
            result.TryGetProperty("valid", out var valid) && valid.ValueKind == JsonValueKind.True,
            attempted, code, Integer(result, "position"),
            Num(result, "point"), Num(result, "tick_size"), (int)Num(result, "stops_level"),
            $"{symbol} {text}{(code == 0 ? "" : $"（MT5 {code}）")}。",
            reason,
            Num(result, "stop_loss"),
            Num(result, "stop_distance_points"));
    }

    /// <summary>Reconcile an ambiguous calendar-follow submit by exact symbol/magic/comment
    /// plus at most one open deal.</summary>
    internal async Task<(long Position, QueryTicketResult? Result)>
        ReadCalendarOrderHistoryAsync(
        long account, string symbol, string tag, long positionId,
        DateTime submittedAt, CancellationToken ct)
    {
        // The history window runs from two days before submission to one day past the broker's
        // current time.
        var checkedAt = await GetBrokerNowAsync(ct).ConfigureAwait(false);
        var orders = new List<JsonElement>();
        var deals = new List<JsonElement>();
        var gaps = new List<string>();
        var cache = HistoryReadCache.Open(null, account,
            submittedAt.AddDays(-2), checkedAt.AddDays(1));
        await ReadHistoryWindowsAsync("get_trading_history_orders",
            ["orders", "deals"], account, cache, [orders, deals], gaps, ct).ConfigureAwait(false);
        // Any unread window returns (0, null) rather than a partial answer.
        if (gaps.Count > 0) return default;
        // Collects the distinct position ids of opening deals whose symbol, comment and magic all
        // match exactly.
        var opens = deals.Where(d => Str(d, "symbol") == symbol &&
                Str(d, "comment") == tag &&
                Integer(d, "magic", "magic_number", "magicNumber") == CalendarFollowMagic &&
                Str(d, "entry").Equals("in", StringComparison.OrdinalIgnoreCase))
            .Select(d => Integer(d, "position_id")).Where(id => id > 0).Distinct().ToArray();
        // Two candidate opens, or one that disagrees with a known position id, is ambiguous and
        // yields (0, null).
        if (opens.Length > 1 || (positionId > 0 && opens.Length == 1 && opens[0] != positionId))
            return default;
        if (positionId <= 0 && opens.Length == 1) positionId = opens[0];
        if (positionId <= 0) return default;
        var result = ParseDealCloseProgress(deals, positionId);
        // The position id is still returned when its deals cannot be parsed or belong to another
        // symbol, so the caller learns the position without its progress.
        if (result is null || result.Symbol != symbol) return (positionId, null);
        // Adds commission and fee from the opening deals, taking one row per deal_id so duplicate
        // rows are not charged twice.
        result.Profit += deals.Where(d => Integer(d, "position_id") == positionId &&
                Str(d, "entry").Equals("in", StringComparison.OrdinalIgnoreCase))
            .GroupBy(d => Integer(d, "deal_id"))
            .Sum(g => Num(g.First(), "commission") + Num(g.First(), "fee"));
        return (positionId, result);
    }

    /// <summary>Read only the broker historical aggregate for a known native ticket, so
    /// manual closes contribute their archived P&L even when the original local trade
    /// record has disappeared.</summary>
    public async Task<QueryTicketResult?> QueryCloseProgressAsync(
        long account, long ticket, CancellationToken ct)
    {
        var checkedAt = await GetBrokerNowAsync(ct).ConfigureAwait(false);
        var rows = new List<JsonElement>();
        var gaps = new List<string>();
        // The positions read starts with no lower bound, and the same cache is reused for the
        // deals read below.
        var cache = HistoryReadCache.Open(null, account, null, checkedAt.AddDays(1));
        await ReadHistoryWindowsAsync("get_trading_history_positions",
            ["positions"], account, cache, [rows], gaps, ct).ConfigureAwait(false);
        if (gaps.Count > 0) return null;
        var result = ParseCloseProgress(rows, ticket);
        // Falls back to deal rows when the positions history gives no result or no positive close
        // price.
        if (result is null || result.ClosePrice <= 0)
        {
            var orders = new List<JsonElement>();
            var deals = new List<JsonElement>();
            await ReadHistoryWindowsAsync("get_trading_history_orders",
                ["orders", "deals"], account, cache, [orders, deals], gaps, ct).ConfigureAwait(false);
            if (gaps.Count > 0) return null;
            // A failed deal parse keeps the earlier positions result, if there was one.
            result = ParseDealCloseProgress(deals, ticket) ?? result;
        }
        if (result is null || result.ClosePrice > 0) return result;
        // Without a close price, it is estimated from the realised profit using the symbol's tick
        // size and tick value.
        using var symbolResponse = JsonDocument.Parse(await ReadHistoryToolAsync(
            "get_marketwatch_symbols", account,
            new Dictionary<string, object?> { ["symbol"] = result.Symbol }, ct).ConfigureAwait(false));
        if (!symbolResponse.RootElement.TryGetProperty("symbols", out var symbols) ||
            symbols.ValueKind != JsonValueKind.Array) return null;
        foreach (var row in symbols.EnumerateArray())
        {
            if (Str(row, "symbol") != result.Symbol) continue;
            double tickSize = Num(row, "trade_tick_size", "tick_size");
            double tickValue = Num(row, "trade_tick_value", "tick_value");
            if (tickSize <= 0 || tickValue <= 0 || result.OpenPrice <= 0) return null;
            double direction = result.Side?.Equals("BUY", StringComparison.OrdinalIgnoreCase) == true ? 1 : -1;
            // Example: a BUY at 1.1000 with profit 50, tick size 0.00001, closed volume 1 and tick
            // value 1 gives 1.1000 + 50 × 0.00001 / 1 = 1.1005; a SELL subtracts instead.
            result.ClosePrice = result.OpenPrice + direction * result.Profit *
                tickSize / (result.ClosedVolume * tickValue);
            // A zero closed volume makes the division non-finite, so the estimate is dropped here.
            return double.IsFinite(result.ClosePrice) && result.ClosePrice > 0 ? result : null;
        }
        return null;
    }

    /// <summary>Derive the exact opposite close price from a completed MT5 deal pair.</summary>
    internal static QueryTicketResult? ParseDealCloseProgress(
        IEnumerable<JsonElement> rows, long ticket)
    {
        // Rows are grouped by deal_id because the same deal may appear more than once; duplicates
        // are accepted only when SameValues finds them identical.
        var groups = rows.Where(r => Integer(r, "position_id") == ticket)
            .GroupBy(r => Integer(r, "deal_id")).ToArray();
        // A non-positive deal id, or duplicates that disagree, makes the whole position
        // unreadable.
        if (groups.Any(g => g.Key <= 0 || g.Skip(1).Any(r => !SameValues(r, g.First()))))
            return null;
        var deals = groups.Select(g => g.First()).ToList();
        var openDeals = deals.Where(r => Str(r, "entry").Equals("in", StringComparison.OrdinalIgnoreCase)).ToArray();
        var closeDeals = deals.Where(r => Str(r, "entry").Equals("out", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Requires at least one open and one close, and every deal must be an "in" or an "out", so
        // reversals and other entry kinds yield null.
        if (openDeals.Length == 0 || closeDeals.Length == 0 || openDeals.Length + closeDeals.Length != deals.Count) return null;
        var side = Str(openDeals[0], "action").ToUpperInvariant();
        var opposite = side == "BUY" ? "SELL" : "BUY";
        // All opens must share the first open's side and every close must be the opposite side.
        if (side is not ("BUY" or "SELL") || openDeals.Any(r => Str(r, "action").ToUpperInvariant() != side) ||
            closeDeals.Any(r => Str(r, "action").ToUpperInvariant() != opposite)) return null;
        if (deals.Any(r => Str(r, "entry").Equals("out_by", StringComparison.OrdinalIgnoreCase))) return null;
        if (closeDeals.Any(r => !Str(r, "entry").Equals("out", StringComparison.OrdinalIgnoreCase))) return null;
        double volume = openDeals.Sum(r => Num(r, "volume"));
        double closed = closeDeals.Sum(r => Num(r, "volume"));
        // Closing more than was opened, beyond a 1e-9 tolerance, is rejected; within that
        // tolerance the position counts as fully closed.
        if (closed > volume + 1e-9) return null;
        // Prices are volume-weighted, so opens of 0.5 at 1.10 and 0.5 at 1.20 give 1.15. Open time
        // is the earliest open, close time the latest close, and profit sums the close deals only.
        return new()
        {
            Ticket = ticket, Found = true, Closed = Math.Abs(volume - closed) < 1e-9,
            Symbol = Str(openDeals[0], "symbol"), Side = side,
            Volume = volume, ClosedVolume = closed,
            OpenPrice = openDeals.Sum(r => Num(r, "price") * Num(r, "volume")) / volume,
            OpenTime = ToUnix(openDeals.Min(r => DealTime(r)).Value),
            CloseTime = ToUnix(closeDeals.Max(r => DealTime(r)).Value),
            ClosePrice = closeDeals.Sum(r => Num(r, "price") * Num(r, "volume")) / closed,
            Profit = closeDeals.Sum(r => Num(r, "profit")),
        };
    }
}
