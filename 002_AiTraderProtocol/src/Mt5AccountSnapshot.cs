/*
 * Holds account balance and profile snapshots, and works out account equity, using reported equity
 * when present and otherwise rebuilding it from balance, credit and floating profit.
 */
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>
/// JsonRequired makes deserialization fail when any of these four properties is missing from the
/// JSON.
/// </summary>
public sealed record Mt5AccountBalanceSnapshot([property: JsonRequired] long Mt5Account,
    [property: JsonRequired] double Balance, [property: JsonRequired] string Currency,
    [property: JsonRequired] DateTime CapturedAtUtc);

public static class Mt5AccountEquity
{
    /// <summary>
    /// A finite equity wins outright; otherwise, for example, balance 1000, credit null and profit
    /// -50 give 950.
    /// </summary>
    public static double? Resolve(double? equity, double? balance, double? floatingProfit, double? credit)
    {
        if (equity is { } resolvedEquity && double.IsFinite(resolvedEquity)) return resolvedEquity;
        if (balance is not { } resolvedBalance || !double.IsFinite(resolvedBalance) ||
            floatingProfit is not { } resolvedProfit || !double.IsFinite(resolvedProfit)) return null;
        // Missing credit counts as zero, but a missing balance or profit yields null.
        var resolvedCredit = credit.GetValueOrDefault();
        if (!double.IsFinite(resolvedCredit)) return null;
        var resolved = resolvedBalance + resolvedCredit + resolvedProfit;
        return double.IsFinite(resolved) ? resolved : null;
    }
}

public sealed record Mt5AccountProfileSnapshot(long Mt5Account, string Broker, string Server,
    DateTime CapturedAtUtc, string? AccountType = null, double? Leverage = null)
{
    public const int MaxNameLength = 191;
}
