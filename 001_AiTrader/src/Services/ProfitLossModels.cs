/*
 * Plain data classes that System.Text.Json fills from a profit-and-loss JSON payload, mapping
 * camelCase keys to properties through the attributes. A response carries the date span, the read
 * time and a list of groups; each group holds totals for one account and currency and its own list
 * of per-period rows. Properties left out of the JSON keep their initializers, so strings become
 * empty and lists empty rather than null.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace AiTrader.Services;

public sealed class ProfitLossAccountDto
{
    [JsonPropertyName("mt5Account")] public long Mt5Account { get; set; }
    [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    [JsonPropertyName("accountingUnit")] public string AccountingUnit { get; set; } = "";
    [JsonPropertyName("isCurrent")] public bool IsCurrent { get; set; }
    /// <summary>
    /// A blank or USD currency adds nothing; any other is appended in parentheses. For example,
    /// account 12345 with "EUR" gives "12345 (EUR)", and with " usd " gives "12345". The invariant
    /// culture keeps the number free of group separators.
    /// </summary>
    public string Display => Mt5Account.ToString(CultureInfo.InvariantCulture) +
        (string.IsNullOrWhiteSpace(Currency) || string.Equals(Currency.Trim(), "USD", StringComparison.OrdinalIgnoreCase) ? "" : $" ({Currency})");
}

public sealed class ProfitLossResponseDto
{
    /// <summary>
    /// Nullable, so a payload without an account number deserializes to null instead of 0.
    /// </summary>
    [JsonPropertyName("mt5Account")] public long? Mt5Account { get; set; }
    /// <summary>
    /// Falls back to "day" only when the JSON omits the key.
    /// </summary>
    [JsonPropertyName("period")] public string Period { get; set; } = "day";
    [JsonPropertyName("from")] public DateOnly From { get; set; }
    [JsonPropertyName("to")] public DateOnly To { get; set; }
    [JsonPropertyName("readAtUtc")] public DateTime ReadAtUtc { get; set; }
    [JsonPropertyName("groups")] public List<ProfitLossGroupDto> Groups { get; set; } = new();
}

public sealed class ProfitLossGroupDto
{
    [JsonPropertyName("mt5Account")] public long? Mt5Account { get; set; }
    [JsonPropertyName("currency")] public string Currency { get; set; } = "";
    [JsonPropertyName("accountingUnit")] public string AccountingUnit { get; set; } = "";
    [JsonPropertyName("tradeCount")] public int TradeCount { get; set; }
    [JsonPropertyName("volume")] public double Volume { get; set; }
    [JsonPropertyName("profit")] public double Profit { get; set; }
    /// <summary>
    /// Nullable, unlike Profit, so an absent value stays distinguishable from a real zero.
    /// </summary>
    [JsonPropertyName("tradeProfit")] public double? TradeProfit { get; set; }
    [JsonPropertyName("fees")] public double Fees { get; set; }
    [JsonPropertyName("swap")] public double Swap { get; set; }
    [JsonPropertyName("accountCosts")] public double AccountCosts { get; set; }
    [JsonPropertyName("rows")] public List<ProfitLossRowDto> Rows { get; set; } = new();
}

public sealed class ProfitLossRowDto
{
    [JsonPropertyName("period")] public string Period { get; set; } = "";
    [JsonPropertyName("tradeCount")] public int TradeCount { get; set; }
    [JsonPropertyName("volume")] public double Volume { get; set; }
    [JsonPropertyName("profit")] public double Profit { get; set; }
    [JsonPropertyName("tradeProfit")] public double? TradeProfit { get; set; }
    [JsonPropertyName("fees")] public double Fees { get; set; }
    [JsonPropertyName("swap")] public double Swap { get; set; }
    [JsonPropertyName("accountCosts")] public double AccountCosts { get; set; }
    /// <summary>
    /// OpeningBalance and ProfitPercent are nullable and stay null when the payload leaves them
    /// out.
    /// </summary>
    [JsonPropertyName("openingBalance")] public double? OpeningBalance { get; set; }
    [JsonPropertyName("profitPercent")] public double? ProfitPercent { get; set; }
}
