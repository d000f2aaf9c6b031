using System.Text.Json.Serialization;

namespace AiTrader.Models;

/// <summary>
/// One read of the MT5 terminal: account, quote, open positions and pending orders of the selected
/// symbol. Built field by field from MCP replies, or read from the legacy EA status.json, whose
/// keys are camelCase.
/// </summary>
public sealed class StatusSnapshot
{
    [JsonPropertyName("time")] public string Time { get; set; } = "";
    [JsonPropertyName("symbol")] public string? Symbol { get; set; }
    [JsonPropertyName("account")] public Account Account { get; set; } = new();
    [JsonPropertyName("quote")] public Quote Quote { get; set; } = new();
    [JsonPropertyName("positions")] public List<PositionInfo> Positions { get; set; } = new();
    [JsonPropertyName("orders")] public List<PendingOrderInfo> Orders { get; set; } = new();
    /// <summary>True only when the positions list was actually read; an empty list alone is not
    /// proof of a flat account.</summary>
    [JsonIgnore] public bool PositionsAvailable { get; set; }
    [JsonPropertyName("atr_h1")] public double AtrH1 { get; set; }
    /// <summary>1 when the EA reader batch is the first of a pass.</summary>
    [JsonPropertyName("readerBatch")] public int ReaderBatch { get; set; }
    [JsonPropertyName("tradingAllowed")] public bool TradingAllowed { get; set; }
    [JsonPropertyName("tradingBlockReason")] public string TradingBlockReason { get; set; } = "";
    /// <summary>Null while the terminal did not report the flag.</summary>
    [JsonIgnore] public bool? AlgorithmTradingAllowed { get; set; }
    [JsonIgnore] public bool? McpTradingAllowed { get; set; }
    [JsonIgnore] public int TerminalBuild { get; set; }
}

public sealed class Account
{
    [JsonPropertyName("login")] public long Login { get; set; }
    [JsonPropertyName("balance")] public double Balance { get; set; }
    [JsonPropertyName("equity")] public double Equity { get; set; }
    [JsonPropertyName("margin")] public double Margin { get; set; }
    [JsonPropertyName("freeMargin")] public double FreeMargin { get; set; }
    [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    [JsonPropertyName("server")] public string Server { get; set; } = "";
    [JsonPropertyName("broker")] public string Broker { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("leverage")] public double? Leverage { get; set; }
    /// <summary>MT5 ACCOUNT_MARGIN_MODE (see <see cref="MarginAccountMode"/>); null when unreported.</summary>
    [JsonPropertyName("marginMode")] public int? MarginMode { get; set; }
    /// <summary>True when the figures come from the MCP account tool, not from a file.</summary>
    [JsonIgnore] public bool HasMcpStatisticsEvidence { get; set; }
    // The Reported* values keep "absent" apart from an explicit 0.
    [JsonIgnore] public double? ReportedBalance { get; set; }
    [JsonIgnore] public double? ReportedEquity { get; set; }
    [JsonIgnore] public double? ReportedProfit { get; set; }
    [JsonIgnore] public double? ReportedCredit { get; set; }
    [JsonIgnore] public double? ReportedMargin { get; set; }
    [JsonIgnore] public double? ReportedFreeMargin { get; set; }
    [JsonIgnore] public string ReportedCurrency { get; set; } = "";
}

/// <summary>MT5 ACCOUNT_MARGIN_MODE values (0 retail netting, 1 exchange, 2 retail hedging).</summary>
public static class MarginAccountMode
{
    public const int Hedging = 2;
}

public sealed class Quote
{
    [JsonPropertyName("bid")] public double Bid { get; set; }
    [JsonPropertyName("ask")] public double Ask { get; set; }
    [JsonPropertyName("last")] public double Last { get; set; }
    /// <summary>Unix seconds of the tick; 0 when unknown.</summary>
    [JsonPropertyName("time")] public long Time { get; set; }
}

public sealed class PositionInfo
{
    [JsonPropertyName("ticket")] public long Ticket { get; set; }
    /// <summary>MT5 POSITION_IDENTIFIER; it survives the ticket changes of partial closes.</summary>
    [JsonPropertyName("identifier")] public long Mt5PositionIdentifier { get; set; }
    [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
    /// <summary>"buy" or "sell".</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("volume")] public double Volume { get; set; }
    [JsonPropertyName("priceOpen")] public double PriceOpen { get; set; }
    [JsonPropertyName("sl")] public double Sl { get; set; }
    [JsonPropertyName("tp")] public double Tp { get; set; }
    [JsonPropertyName("profit")] public double Profit { get; set; }
    [JsonPropertyName("swap")] public double Swap { get; set; }
    [JsonPropertyName("commission")] public double Commission { get; set; }
    [JsonPropertyName("magic")] public long Magic { get; set; }
    /// <summary>Broker wall-clock as Unix seconds.</summary>
    [JsonPropertyName("openTime")] public long OpenTime { get; set; }
    [JsonPropertyName("comment")] public string Comment { get; set; } = "";
    /// <summary>True while MCP did not report the ticket, magic, SL and TP needed to trust a
    /// calendar-follow position; the calendar script fills them in.</summary>
    [JsonIgnore] public bool CalendarProtectionUnreported { get; set; }
}

public sealed class PendingOrderInfo
{
    [JsonPropertyName("ticket")] public long Ticket { get; set; }
    [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
    /// <summary>buy_limit, sell_stop, ...</summary>
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("volume")] public double Volume { get; set; }
    [JsonPropertyName("priceOpen")] public double PriceOpen { get; set; }
    [JsonPropertyName("sl")] public double Sl { get; set; }
    [JsonPropertyName("tp")] public double Tp { get; set; }
    [JsonPropertyName("magic")] public long Magic { get; set; }
    [JsonPropertyName("openTime")] public long OpenTime { get; set; }
    [JsonPropertyName("comment")] public string Comment { get; set; } = "";
}
