/*
 * Turns MT5 deal JSON and account events into a fee and swap pair, with flags that record which
 * components the source actually supplied. Merge folds a later reading over an earlier one
 * component by component, so a partial update never wipes a known value.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>提供方明确返回的 MT5 交易费用分量。</summary>
public sealed record Mt5TradingCosts(
    double Fees,
    double Swap,
    bool HasFees = true,
    bool HasSwap = true)
{
    public const string AccountPrefix = "account:";
    public const string PositionPrefix = "position:";

    [JsonIgnore] public double Total => Fees + Swap;
    [JsonIgnore] public bool IsFinite => double.IsFinite(Fees) && double.IsFinite(Swap) && double.IsFinite(Total);

    public static Mt5TradingCosts FromDeal(JsonElement deal, string action)
    {
        var hasCommission = TryRead(deal, "commission", out var commission);
        var hasFee = TryRead(deal, "fee", out var fee);
        // The plural field wins; the singular one is read only when "swaps" is absent or
        // unreadable.
        var hasSwap = TryRead(deal, "swaps", out var swap) || TryRead(deal, "swap", out swap);
        var hasProfit = TryRead(deal, "profit", out var profit);
        // For a fee-type action the deal's profit is itself the charge: commission -1.5, fee -0.5
        // and profit -2 with action "commission daily" give Fees -4 and HasFees true, with Swap 0
        // and HasSwap false.
        var feeKind = hasProfit && IsFee(action);
        var swapKind = hasProfit && IsSwap(action);
        return new(
            commission + fee + (feeKind ? profit : 0),
            swap + (swapKind ? profit : 0),
            hasCommission || hasFee || feeKind,
            hasSwap || swapKind);
    }

    public static Mt5TradingCosts? Merge(Mt5TradingCosts? previous, Mt5TradingCosts? incoming)
    {
        if (incoming is null || previous is null) return incoming ?? previous;
        // Each side takes the incoming value only if incoming has it, and the flags are combined:
        // previous (-3, -1) merged with incoming (-4, no swap) gives (-4, -1) with both flags set.
        return new(
            incoming.HasFees ? incoming.Fees : previous.Fees,
            incoming.HasSwap ? incoming.Swap : previous.Swap,
            incoming.HasFees || previous.HasFees,
            incoming.HasSwap || previous.HasSwap);
    }

    public static bool IsFee(string action) =>
        action.StartsWith("commission", StringComparison.Ordinal) ||
        action is "charge" or "fee" or "agent daily" or "agent monthly";

    public static bool IsSwap(string action) => action is "swap" or "interest";
    public static bool IsCost(string action) => IsFee(action) || IsSwap(action);
    public static bool IsAccountCost(string action) =>
        action.StartsWith(AccountPrefix, StringComparison.Ordinal) &&
        IsCost(action[AccountPrefix.Length..]);

    public static Mt5TradingCosts FromAccountEvent(string action, double amount)
    {
        // Only "account:swap" and "account:interest" land on Swap; every other action, even one
        // without the prefix, is booked as Fees.
        return IsAccountCost(action) && IsSwap(action[AccountPrefix.Length..])
            ? new(0, amount)
            : new(amount, 0);
    }

    private static bool TryRead(JsonElement deal, string field, out double amount)
    {
        amount = 0;
        // Reads the element's text, so both JSON numbers and numeric strings parse; missing,
        // non-numeric or non-finite values leave 0 and report the field as absent.
        if (!deal.TryGetProperty(field, out var value) ||
            !double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ||
            !double.IsFinite(parsed))
            return false;
        amount = parsed;
        return true;
    }

    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(Mt5TradingCosts));
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
}
