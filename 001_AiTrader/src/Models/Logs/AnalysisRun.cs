/*
 * One row per analysis run for every stage: a run fills the column group of its stage and leaves
 * the rest at defaults or null. It takes part in upload sync through IUploadable, identified by
 * ClientGuid rather than the local Id.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>
/// 一条分析日志（analysis_runs）。Stage: AI1 = 自动分析（含 AI-2 / 下单回填），AI3 = 持仓监控，
/// MANUAL = 手动查询，LAYOUT = 一键布局。
/// </summary>
[Table("analysis_runs")]
public sealed class AnalysisRun : IUploadable
{
    public int Id { get; set; }
    public DateTime StartedAt { get; set; }

    /// <summary>Sync identity; a new run gets a fresh one unless the caller supplies it.</summary>
    public string ClientGuid { get; set; } = Guid.NewGuid().ToString("N");
    public bool Uploaded { get; set; }

    public string Symbol { get; set; } = "";
    public string ModelName { get; set; } = "";
    /// <summary>
    /// Defaults to AI1, so a run created without a stage is logged as automatic analysis.
    /// </summary>
    public string Stage { get; set; } = "AI1";
    public long Mt5Account { get; set; }

    // ---------- AI-1 ----------
    public string AnalysisDecision { get; set; } = "";
    public int AnalysisConfidence { get; set; }
    public int AnalysisSlPoints { get; set; }
    public int AnalysisTpPoints { get; set; }
    public string AnalysisMarketState { get; set; } = "";
    public string? SupportLevels { get; set; }
    public string AnalysisReason { get; set; } = "";

    // ---------- AI-2（APPROVE / REJECT / SKIPPED） ----------
    public string? RiskVerdict { get; set; }
    public string? RiskLevel { get; set; }
    public string? RiskReason { get; set; }

    // ---------- AI-3（HOLD / TIGHTEN / CLOSE / SKIPPED） ----------
    public string? MonitorAction { get; set; }
    /// <summary>
    /// The AI-3 columns are nullable, so a run without a monitor step holds null here rather than
    /// zero.
    /// </summary>
    public int? MonitorConfidence { get; set; }
    public int? MonitorNewSlPoints { get; set; }
    public string? MonitorReason { get; set; }

    // ---------- 下单 / 平仓回填 ----------
    public string? TradeSentAction { get; set; }
    public double? TradeSentVolume { get; set; }
    public DateTime? TradeSentAt { get; set; }
    /// <summary>
    /// TradeConfirmed is the one non-nullable flag among these fill-in columns and starts false.
    /// </summary>
    public bool TradeConfirmed { get; set; }
    public string? ErrorMessage { get; set; }
    public double? RealizedProfit { get; set; }
    public string? CloseReason { get; set; }

    // ---------- 手动查询 / 一键布局 ----------
    public string? PromptText { get; set; }
    public string? ResultText { get; set; }
    public string? ScreenshotPath { get; set; }
    public string? ConversationId { get; set; }
    /// <summary>
    /// TurnIndex is not nullable, so rows outside a conversation store 0.
    /// </summary>
    public int TurnIndex { get; set; }
}
