/*
 * Display rows for account screens: two plain label/value records, a position row, and a
 * profit/loss bar row. PositionRowViewModel derives trailing eligibility and open-time text from
 * its init-only fields. ProfitLossBarRow wraps a ProfitLossRowDto and turns it into
 * culture-formatted text plus a bar height scaled against a caller-supplied maximum.
 */
using System;
using AiTrader.Services;

namespace AiTrader.ViewModels;

public sealed record PersonalPerformanceFundingRow(
    string Label,
    string ValueText,
    double Magnitude,
    double Fraction);

public sealed record PersonalPerformanceAccountInfoRow(
    string Label,
    string Value);

public sealed class PositionRowViewModel
{
    public long Ticket { get; init; }
    public long Mt5Account { get; init; }
    public string Symbol { get; init; } = "";
    public bool IsTrailing { get; init; }
    public bool IsCopyPosition { get; init; }
    public bool IsCalendarFollow { get; init; }
    /// <summary>
    /// Trailing can be enabled only for a position whose status is "持仓" that is not already
    /// trailing, copied or calendar-following.
    /// </summary>
    public bool CanEnableTrailing => Status == "持仓" && !IsTrailing && !IsCopyPosition && !IsCalendarFollow;
    public string Type { get; init; } = "";
    public double Volume { get; init; }
    public double PriceOpen { get; init; }
    public double Profit { get; init; }
    public long Magic { get; init; }
    public string Source { get; init; } = "";
    public string Comment { get; init; } = "";
    public double Sl { get; init; }
    public double Tp { get; init; }
    public long OpenTime { get; init; }
    public string Status { get; init; } = "";
    public string ProfitText { get; init; } = "";
    /// <summary>
    /// OpenTime is read as Unix seconds and shown in UTC; zero or negative shows "-".
    /// </summary>
    public string OpenTimeText => OpenTime <= 0 ? "-" : DateTimeOffset.FromUnixTimeSeconds(OpenTime).UtcDateTime.ToString("yyyy-MM-dd HH:mm");
}

public sealed class ProfitLossBarRow
{
    public ProfitLossBarRow(ProfitLossRowDto row, double max, string unit)
    {
        Row = row;
        // Scales so a profit whose magnitude equals max gets height 96, e.g. profit -50 with max
        // 200 gives 24; a non-positive max gives 0.
        Height = max <= 0 ? 0 : Math.Abs(row.Profit) / max * 96d;
        // Must follow the Row assignment, because Period, ProfitText, TradeCount and VolumeText
        // all read Row.
        Description = $"{Period} · {ProfitText} {unit} · {TradeCount} 笔 · {VolumeText} 手";
    }
    public ProfitLossRowDto Row { get; }
    public string Period => Row.Period;
    public int TradeCount => Row.TradeCount;
    /// <summary>
    /// Signed format: 1234.5 gives "+1,234.50", zero gives "0.00".
    /// </summary>
    public string ProfitText => Row.Profit.ToString("+#,##0.00;-#,##0.00;0.00", System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Falls back to the total profit when no separate trade profit is given.
    /// </summary>
    public string TradeProfitText => FormatAmount(Row.TradeProfit ?? Row.Profit);
    public string FeesText => FormatAmount(Row.Fees);
    public string SwapText => FormatAmount(Row.Swap);
    public string AccountCostsText => FormatAmount(Row.AccountCosts);
    private static string FormatAmount(double amount) =>
        amount.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    public string VolumeText => Row.Volume.ToString("0.########", System.Globalization.CultureInfo.CurrentCulture);
    public string OpeningBalanceText => Row.OpeningBalance is { } opening && double.IsFinite(opening)
        ? opening.ToString("#,##0.00", System.Globalization.CultureInfo.CurrentCulture)
        : "—";
    /// <summary>
    /// A percentage is shown only with a positive opening balance and a finite percent.
    /// </summary>
    public string ProfitPercentText => Row.OpeningBalance is > 0 && Row.ProfitPercent is { } percent && double.IsFinite(percent)
        ? percent.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.CurrentCulture) + "%"
        : "—";
    public double Height { get; }
    public bool IsPositive => Row.Profit > 0;
    public bool IsNegative => Row.Profit < 0;
    public string Description { get; }
}
