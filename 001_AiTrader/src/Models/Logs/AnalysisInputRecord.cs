/*
 * Holds the frozen inputs of one AI run as two JSON strings keyed by the run's ClientGuid, so each
 * run has at most one input row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>一次 AI 运行冻结的输入（analysis_inputs），以 run 的 ClientGuid 为主键。</summary>
[Table("analysis_inputs")]
public sealed class AnalysisInputRecord
{
    [Key]
    public string RunClientGuid { get; set; } = "";
    public string MarketJson { get; set; } = "";
    public string PromptsJson { get; set; } = "";
}
