/*
 * Wraps one profit/loss group for display. The constructor builds bar rows in ordinal descending
 * Period order, plus a reversed copy for the chart. It shares the largest absolute profit with
 * every bar as a symmetric axis range. Title combines account, currency and accounting unit and is
 * also handed to each bar row.
 */
using System.Globalization;
using AiTrader.Services;

namespace AiTrader.ViewModels;

public sealed class ProfitLossGroupRow
{
    private readonly ProfitLossGroupDto _group;

    public ProfitLossGroupRow(ProfitLossGroupDto group, string period = "day")
    {
        // Must be assigned before Rows is built, because the Select below reads Title, which reads
        // _group.
        _group = group;
        // Any period other than "month", including the default, gets the daily title.
        ChartTitle = period == "month" ? "每月盈亏" : "每日盈亏";
        // Max throws on an empty sequence, so an empty group uses 0. For example, profits 30 and
        // -80 give 80, and the axis runs from +80 to -80.
        var max = group.Rows.Count == 0
            ? 0d
            : group.Rows.Max(x => Math.Abs(x.Profit));
        AxisMaximum = max;
        // The sort compares Period strings ordinally, so it is newest first only when the strings
        // sort chronologically. ChartRows reverses this into ascending order.
        Rows = group.Rows
            .OrderByDescending(x => x.Period, StringComparer.Ordinal)
            .Select(x => new ProfitLossBarRow(x, max, Title))
            .ToArray();
        ChartRows = Rows.Reverse().ToArray();
    }

    public string Title
    {
        get
        {
            var currency = string.IsNullOrWhiteSpace(_group.Currency) ? "币种未知" : _group.Currency;
            var unit = string.IsNullOrWhiteSpace(_group.AccountingUnit) ? "记账单位未知" : _group.AccountingUnit;
            // USD is dropped from the title after trimming and ignoring case; for example, " usd "
            // shows only the unit, and "EUR" shows "EUR · unit".
            var account = string.Equals(currency.Trim(), "USD", StringComparison.OrdinalIgnoreCase)
                ? unit
                : $"{currency} · {unit}";
            // A null or non-positive account number omits the MT5 prefix.
            return _group.Mt5Account is > 0
                ? $"MT5 {_group.Mt5Account} · {account}"
                : account;
        }
    }

    /// <summary>
    /// Raw MT5 currency code.
    /// </summary>
    public string Currency => _group.Currency;

    public string ChartTitle { get; }
    public string AccountingUnit => _group.AccountingUnit;
    public int TradeCount => _group.TradeCount;
    public string VolumeText => _group.Volume.ToString("0.########", CultureInfo.CurrentCulture);
    /// <summary>
    /// Explicit sign sections: 12.5 gives "+12.50", -3 gives "-3.00", and 0 gives "0.00".
    /// </summary>
    public string ProfitText => _group.Profit.ToString("+#,##0.00;-#,##0.00;0.00", CultureInfo.CurrentCulture);
    /// <summary>
    /// When TradeProfit is null, the group's total Profit is shown instead.
    /// </summary>
    public string TradeProfitText => (_group.TradeProfit ?? _group.Profit).ToString("N2", CultureInfo.CurrentCulture);
    public string FeesText => _group.Fees.ToString("N2", CultureInfo.CurrentCulture);
    public string SwapText => _group.Swap.ToString("N2", CultureInfo.CurrentCulture);
    public string AccountCostsText => _group.AccountCosts.ToString("N2", CultureInfo.CurrentCulture);
    public bool IsPositive => _group.Profit > 0;
    public bool IsNegative => _group.Profit < 0;
    public string TotalText => $"合计：{TradeCount} 笔　·　{VolumeText} 手　·　{ProfitText} {Title}";
    public double AxisMaximum { get; }
    public string AxisTopText => AxisMaximum.ToString("#,##0.00", CultureInfo.CurrentCulture);
    public string AxisBottomText => (-AxisMaximum).ToString("#,##0.00", CultureInfo.CurrentCulture);
    public IReadOnlyList<ProfitLossBarRow> Rows { get; }
    public IReadOnlyList<ProfitLossBarRow> ChartRows { get; }
}
