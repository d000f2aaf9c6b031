/*
 * These are the shapes for personal performance data read from JSON: an account list entry, a full
 * response with summary figures, risk, growth points and orders, plus a paging record and a symbol
 * count record. The account and response classes pin camelCase names with JsonPropertyName. The
 * risk, growth and order classes carry no attributes, so their JSON names depend on the serializer
 * options of whoever reads them. Display on the account class is the only computed member.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace AiTrader.Services;

public sealed record PersonalPerformanceOrdersPageDto(
    IReadOnlyList<PersonalPerformanceOrderDto> Orders,
    int? NextOrderOffset);

public sealed record PersonalPerformanceSymbolCountDto(string Symbol, int TradeCount);

public sealed class PersonalPerformanceAccountDto
{
    [JsonPropertyName("mt5Account")] public long Mt5Account { get; set; }
    [JsonPropertyName("isCurrent")] public bool IsCurrent { get; set; }
    [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    [JsonPropertyName("lastGeneratedAtUtc")] public DateTime? LastGeneratedAtUtc { get; set; }

    /// <summary>
    /// A blank currency gives the bare account number in invariant form, such as 12345678;
    /// otherwise the result looks like "12345678 (USD)".
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Currency)
            ? Mt5Account.ToString(CultureInfo.InvariantCulture)
            : $"{Mt5Account} ({Currency})";
}

public sealed class PersonalPerformanceResponseDto
{
    [JsonPropertyName("mt5Account")] public long Mt5Account { get; set; }
    [JsonPropertyName("cutoffUtc")] public DateTime? CutoffUtc { get; set; }
    [JsonPropertyName("generatedAtUtc")] public DateTime? GeneratedAtUtc { get; set; }
    [JsonPropertyName("hasSnapshot")] public bool HasSnapshot { get; set; }
    [JsonPropertyName("closedTrades")] public int ClosedTrades { get; set; }
    [JsonPropertyName("winningTrades")] public int WinningTrades { get; set; }
    [JsonPropertyName("losingTrades")] public int LosingTrades { get; set; }
    [JsonPropertyName("breakevenTrades")] public int BreakevenTrades { get; set; }
    [JsonPropertyName("unknownProfitTrades")] public int UnknownProfitTrades { get; set; }
    [JsonPropertyName("totalProfit")] public double TotalProfit { get; set; }
    /// <summary>
    /// Nullable unlike TotalProfit, so an absent value stays null rather than reading as 0.
    /// </summary>
    [JsonPropertyName("tradeProfit")] public double? TradeProfit { get; set; }
    [JsonPropertyName("fees")] public double Fees { get; set; }
    [JsonPropertyName("swap")] public double Swap { get; set; }
    [JsonPropertyName("accountCosts")] public double AccountCosts { get; set; }
    [JsonPropertyName("grossProfit")] public double GrossProfit { get; set; }
    [JsonPropertyName("grossLoss")] public double GrossLoss { get; set; }
    [JsonPropertyName("avgHoldMinutes")] public double AvgHoldMinutes { get; set; }
    [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    [JsonPropertyName("ordersTruncated")] public bool OrdersTruncated { get; set; }
    [JsonPropertyName("ordersSnapshotId")] public Guid? OrdersSnapshotId { get; set; }
    [JsonPropertyName("nextOrderOffset")] public int? NextOrderOffset { get; set; }
    /// <summary>
    /// Initializers leave Risk, Growth, Orders and Funding as empty objects when the property is
    /// absent from the JSON.
    /// </summary>
    [JsonPropertyName("risk")] public PersonalPerformanceRiskDto Risk { get; set; } = new();
    [JsonPropertyName("growth")] public List<PersonalPerformanceGrowthPointDto> Growth { get; set; } = [];
    [JsonPropertyName("orders")] public List<PersonalPerformanceOrderDto> Orders { get; set; } = [];
    /// <summary>
    /// SymbolDistribution and AccountStatistics have no initializer, so they are null whenever the
    /// JSON omits them.
    /// </summary>
    [JsonPropertyName("symbolDistribution")] public List<PersonalPerformanceSymbolCountDto>? SymbolDistribution { get; set; }
    /// <summary>
    /// Three-state flag: null when absent, distinct from false.
    /// </summary>
    [JsonPropertyName("fundingCurrencyConflict")] public bool? FundingCurrencyConflict { get; set; }
    [JsonPropertyName("funding")] public PersonalPerformanceFundingDto Funding { get; set; } = new();
    [JsonPropertyName("accountStatistics")] public PersonalPerformanceAccountStatisticsDto? AccountStatistics { get; set; }
    [JsonPropertyName("broker")] public string Broker { get; set; } = "";
    [JsonPropertyName("server")] public string Server { get; set; } = "";
    [JsonPropertyName("accountType")] public string AccountType { get; set; } = "";
    [JsonPropertyName("leverage")] public double? Leverage { get; set; }
    [JsonPropertyName("scopeNote")] public string ScopeNote { get; set; } = "";
}

public sealed class PersonalPerformanceRiskDto
{
    /// <summary>
    /// Plain property names without attributes; camelCase JSON matches only with case-insensitive
    /// or camelCase options on the reader.
    /// </summary>
    public double BestTrade { get; set; }
    public double WorstTrade { get; set; }
    public double MaxDrawdown { get; set; }
    public double MaxDrawdownPercent { get; set; }
}

public sealed class PersonalPerformanceGrowthPointDto
{
    public DateTime ClosedAtUtc { get; set; }
    public double CumulativeProfit { get; set; }
}

public sealed class PersonalPerformanceOrderDto
{
    /// <summary>
    /// Source has no default and can be null, while Symbol and Side default to empty strings.
    /// </summary>
    public string? Source { get; set; }
    public long Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public string Side { get; set; } = "";
    public double Volume { get; set; }
    public double OpenPrice { get; set; }
    /// <summary>
    /// ClosePrice and both profit fields are nullable, so an unknown value stays distinct from
    /// zero; Fees and Swap default to 0.
    /// </summary>
    public double? ClosePrice { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    /// <summary>
    /// Non-nullable, so it reads as DateTime.MinValue when absent.
    /// </summary>
    public DateTime ClosedAtUtc { get; set; }
    public double? RealizedProfit { get; set; }
    public double? TradeProfit { get; set; }
    public double Fees { get; set; }
    public double Swap { get; set; }
}
