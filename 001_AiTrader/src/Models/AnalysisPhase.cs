/*
 * Idle is the first member, so a default AnalysisPhase value reads as Idle.
 */
namespace AiTrader.Models;

/// <summary>自动分析一轮所处的阶段（主界面进度显示）。</summary>
public enum AnalysisPhase
{
    Idle,
    RequestingBars,
    ValidatingBars,
    CallingAnalysis,
    CallingRisk,
    CallingMonitor,
    SendingTrade,
}
