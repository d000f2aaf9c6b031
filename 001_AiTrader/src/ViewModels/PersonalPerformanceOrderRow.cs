using System.Globalization;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>个人战绩页订单表的一行（只读展示，金额与价格已格式化为文本）。</summary>
public sealed class PersonalPerformanceOrderRow
{
    public PersonalPerformanceOrderRow(PersonalPerformanceOrderDto order, string currencySuffix)
    {
        ClosedAt = order.ClosedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        OpenedAt = order.OpenedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        Ticket = order.Ticket;
        Symbol = order.Symbol;
        Side = order.Side.ToUpperInvariant();
        Volume = order.Volume.ToString("0.##", CultureInfo.InvariantCulture);
        OpenPrice = order.OpenPrice.ToString("0.#####", CultureInfo.InvariantCulture);
        // A missing close price or profit is unknown, not zero.
        ClosePrice = order.ClosePrice is { } close ? close.ToString("0.#####", CultureInfo.InvariantCulture) : "—";
        Profit = order.RealizedProfit is { } profit
            ? profit.ToString("+#,##0.00;-#,##0.00;0.00", CultureInfo.CurrentCulture) + currencySuffix
            : "暂无数据";
        Costs = (order.Fees + order.Swap).ToString("+#,##0.00;-#,##0.00;0.00", CultureInfo.CurrentCulture) + currencySuffix;
        Source = string.IsNullOrWhiteSpace(order.Source) ? "—" : order.Source!;
    }

    public string ClosedAt { get; }
    public long Ticket { get; }
    public string Symbol { get; }
    public string Side { get; }
    public string Volume { get; }
    public string OpenedAt { get; }
    public string OpenPrice { get; }
    public string ClosePrice { get; }
    public string Profit { get; }
    public string Costs { get; }
    public string Source { get; }
}
