/*
 * One saved chart indicator for an account and symbol; its shape lives as JSON in GeometryJson,
 * Seq orders it, and new rows start visible.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>用户保存的 K 线自定义指标（chart_indicators），按 (账户, 品种) 归属。</summary>
[Table("chart_indicators")]
public sealed class ChartIndicatorRow
{
    public int Id { get; set; }
    public string AccountKey { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Name { get; set; } = "";
    public string ColorHex { get; set; } = "";
    public bool IsVisible { get; set; } = true;
    public int Seq { get; set; }

    /// <summary>序列化的 IndicatorGeometryDto。</summary>
    public string GeometryJson { get; set; } = "";
    /// <summary>
    /// Unlike the upload records, SyncGuid has no generated default and starts empty.
    /// </summary>
    public string SyncGuid { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}
