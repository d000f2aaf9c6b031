/*
 * Account-level copy-trading settings as plain properties with defaults: each copied trade uses a
 * fixed 0.01 lot, at most three positions may be open, and the free-margin and equity floors start
 * at zero.
 */
namespace AiTrader.Models;

/// <summary>复制交易（账户级）：跟单手数、护栏与发布信号的昵称和品种白名单。</summary>
public sealed class CopyTradingOptions
{
    /// <summary>0 = 固定手数，1 = 按倍数。</summary>
    public int VolumeMode { get; set; }
    public double Volume { get; set; } = 0.01;
    public double VolumeMultiplier { get; set; } = 1;
    public int MaxOpenPositions { get; set; } = 3;
    public double MinFreeMargin { get; set; }
    /// <summary>偏离超限：0 = 弹窗询问，1 = 直接跳过。</summary>
    public int DeviationAction { get; set; }
    /// <summary>单笔最大手数，0 为不限。</summary>
    public double MaxVolumePerTrade { get; set; }
    public double MinEquity { get; set; }
    public string Nickname { get; set; } = "";
    /// <summary>发布信号的品种白名单，逗号分隔；空 = 全部品种。</summary>
    public string SymbolWhitelist { get; set; } = "";
}
