using System.Text.Json.Serialization;
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>Balance movements of a period. Every money field is nullable.</summary>
public sealed class PersonalPerformanceFundingDto
{
    /// <summary>
    /// Null means the value is unknown and is kept distinct from zero, so reports show it as empty.
    /// </summary>
    public double? InitialDeposit { get; set; }

    public double? Deposits { get; set; }

    /// <summary>Total deposits of the period, computed by
    /// PersonalPerformanceFunding.TotalDeposits from <see cref="InitialDeposit"/> and
    /// <see cref="Deposits"/>; not serialized.</summary>
    [JsonIgnore]
    public double? TotalDeposits =>
        PersonalPerformanceFunding.TotalDeposits(InitialDeposit, Deposits);

    public double? Withdrawals { get; set; }

    public int EventCount { get; set; }

    /// <summary>
    /// Counts events that could not be sorted into deposits or withdrawals; it is at most
    /// EventCount when both come from the same event list.
    /// </summary>
    public int UnclassifiedEventCount { get; set; }
}

/// <summary>Account-level statistics at the period end. Every money value is nullable.</summary>
public sealed class PersonalPerformanceAccountStatisticsDto
{
    public string Currency { get; set; } = "";

    /// <summary>
    /// Balance, equity and margin stay null when not reported rather than defaulting to zero.
    /// </summary>
    public double? Balance { get; set; }
    public double? Equity { get; set; }
    public double? Margin { get; set; }

    public double? FreeMargin { get; set; }

    public double? Leverage { get; set; }

    /// <summary>
    /// Null when the statistics carry no report time.
    /// </summary>
    public System.DateTime? ReportedAtUtc { get; set; }

    public string Server { get; set; } = "";

    public string Broker { get; set; } = "";

    public string AccountType { get; set; } = "";
}
