/*
 * Grid strategy settings for the Eagle-Eye engine as plain properties with defaults: both
 * directions traded, 0.01-lot first and add-on orders, a 50-order and 10-lot cap, and every
 * spacing at 200 points.
 */
namespace AiTrader.Models;

/// <summary>鹰眼网格策略参数（见 EagleEyeStrategyEngine）；间隔以点数存储。</summary>
public sealed class EagleEyeOptions
{
    /// <summary>0 = 只做多，1 = 只做空，2 = 多空都做。</summary>
    public int Direction { get; set; } = 2;
    /// <summary>
    /// InitLots sizes the first order; AddLotsBase is the step used for add-ons when AddLotsFree is
    /// empty.
    /// </summary>
    public double InitLots { get; set; } = 0.01;
    public double AddLotsBase { get; set; } = 0.01;
    /// <summary>第 N 次加仓的完整手数档位，逗号分隔；空 = 按 AddLotsBase 计算。</summary>
    public string AddLotsFree { get; set; } = "";
    public int NoSellBuyCnt { get; set; }
    public int NoBuySellCnt { get; set; }
    public int MaxOrders { get; set; } = 50;
    public double MaxLots { get; set; } = 10;
    public double CloseBiasBuy { get; set; }
    public double CloseBiasSell { get; set; }
    public double TpCoef { get; set; } = 1;
    public double SlAmount { get; set; }
    public long MagicNumber { get; set; } = 20250101;
    /// <summary>
    /// Twenty-one spacing values, Interval1 to Interval21, each defaulting to 200 points; they are
    /// separate properties rather than a list, so another step means another property.
    /// </summary>
    public double Interval1 { get; set; } = 200;
    public double Interval2 { get; set; } = 200;
    public double Interval3 { get; set; } = 200;
    public double Interval4 { get; set; } = 200;
    public double Interval5 { get; set; } = 200;
    public double Interval6 { get; set; } = 200;
    public double Interval7 { get; set; } = 200;
    public double Interval8 { get; set; } = 200;
    public double Interval9 { get; set; } = 200;
    public double Interval10 { get; set; } = 200;
    public double Interval11 { get; set; } = 200;
    public double Interval12 { get; set; } = 200;
    public double Interval13 { get; set; } = 200;
    public double Interval14 { get; set; } = 200;
    public double Interval15 { get; set; } = 200;
    public double Interval16 { get; set; } = 200;
    public double Interval17 { get; set; } = 200;
    public double Interval18 { get; set; } = 200;
    public double Interval19 { get; set; } = 200;
    public double Interval20 { get; set; } = 200;
    public double Interval21 { get; set; } = 200;
}
