/*
 * Account-level news blackout settings: off by default, pausing from 30 minutes before to 15 after
 * an event, with USD, NFP, FOMC and CPI chosen initially.
 */
namespace AiTrader.Models;

/// <summary>消息过滤（账户级）：所选货币或事件的新闻前后暂停开仓。</summary>
public sealed class NewsFilterOptions
{
    public bool Enabled { get; set; }
    public int BeforeMinutes { get; set; } = 30;
    public int AfterMinutes { get; set; } = 15;
    public bool UseUsd { get; set; } = true;
    public bool UseEur { get; set; }
    public bool UseGbp { get; set; }
    public bool UseJpy { get; set; }
    public bool UseCny { get; set; }
    public bool UseNfp { get; set; } = true;
    public bool UseFomc { get; set; } = true;
    public bool UseCpi { get; set; } = true;
}
