using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// The balance history for one account, together with the currency and accounting-unit
/// labels of its amounts.
/// </summary>
/// <param name="Mt5Account">Account number.</param>
/// <param name="Currency">Deposit currency code (e.g. "USD").</param>
/// <param name="AccountingUnit">Labeled accounting unit.</param>
/// <param name="History">The account's balance movement history.</param>
public sealed record Mt5LocalBalanceHistory(
    long Mt5Account,
    string Currency,
    string AccountingUnit,
    Mt5BalanceHistory History)
{
    /// <summary>
    /// Label used as Basis for views whose amounts exclude costs.
    /// </summary>
    public const string CostExcludedBasis = "cost-excluded-v1";

    /// <summary>Naming basis of this balance view (see <see cref="CostExcludedBasis"/>).</summary>
    public string Basis { get; init; } = "";
}
