/*
 * Holds one closed-order record for the history table as init-only values and derives display text
 * from them for binding. Times are shown as "yyyy-MM-dd HH:mm", and prices, profit, fees and swap
 * with two decimals. A missing open time, close price or profit is shown as "-". SourceText
 * classifies where the order came from using its trade GUID, comment, analysis GUID and
 * copy-leader code.
 */
using System;
using AiTrader.Models.Logs;
using AiTrader.Protocol;

namespace AiTrader.ViewModels;

/// <summary>
/// 历史订单表的行模型。
/// </summary>
public sealed class HistoryOrderRow
{
    public DateTime ClosedAt { get; init; }
    public long Mt5Account { get; init; }
    public long Ticket { get; init; }
    public DateTime? OpenedAt { get; init; }
    public string Symbol { get; init; } = "";
    public string Side { get; init; } = "";
    public double Volume { get; init; }

    /// <summary>UI 显示用的状态文本。</summary>
    public string StatusText => Status != default ? "已平仓" : "部分平仓";
    public CloseRecordStatus Status { get; init; } = CloseRecordStatus.Closed;
    public double OpenPrice { get; init; }
    public double? ClosePrice { get; init; }
    public double? RealizedProfit { get; init; }
    public double Fees { get; init; }
    public double Swap { get; init; }
    public string? Comment { get; init; }
    public string? TradeGuid { get; init; }
    public string? AnalysisGuid { get; init; }
    public string? CopyLeaderCode { get; init; }

    public string SourceText => OrderSourceClassifier.Describe(OrderSourceClassifier.Classify(TradeGuid, Comment, AnalysisGuid, CopyLeaderCode));

    public string ClosedAtText => ClosedAt.ToString("yyyy-MM-dd HH:mm");
    public string OpenedAtText => OpenedAt.HasValue ? OpenedAt.Value.ToString("yyyy-MM-dd HH:mm") : "-";
    public string OpenPriceText => OpenPrice.ToString("F2");
    public string ClosePriceText => ClosePrice.HasValue ? ClosePrice.Value.ToString("F2") : "-";
    /// <summary>
    /// When profit is null or zero, neither this flag nor HasRealizedLoss is set.
    /// </summary>
    public bool HasRealizedProfit => RealizedProfit is > 0;
    public bool HasRealizedLoss => RealizedProfit is < 0;
    public string ProfitText => RealizedProfit.HasValue ? RealizedProfit.Value.ToString("F2") : "-";
    public string FeesText => Fees.ToString("F2");
    public string SwapText => Swap.ToString("F2");
}
