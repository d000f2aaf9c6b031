/*
 * Settings for the three AI stages, each a plain class whose property defaults give a fresh
 * instance usable thresholds; AI-3 starts disabled, AI-2 starts enabled.
 */
namespace AiTrader.Models;

/// <summary>AI-1（交易分析师）：低于最低置信度的开仓建议不下单。</summary>
public sealed class Ai1Options
{
    public int MinConfidence { get; set; } = 60;
}

/// <summary>AI-2（风控审核师）：开启时开仓前先审核，批准置信度低于门槛不下单。</summary>
public sealed class Ai2Options
{
    public bool Enabled { get; set; } = true;
    public int MinApproveConfidence { get; set; } = 70;
}

/// <summary>AI-3（持仓监控）：按间隔审查持仓，可自动平仓或收紧止损。</summary>
public sealed class Ai3Options
{
    public bool Enabled { get; set; }
    public int MonitorIntervalMinutes { get; set; } = 15;
    /// <summary>
    /// By default closing needs more confidence (85) than AI-2 approval (70).
    /// </summary>
    public int MinCloseConfidence { get; set; } = 85;
    public int ProfitProtectionPoints { get; set; }
    public int MinHoldMinutes { get; set; } = 3;
    public bool AllowAutoClose { get; set; } = true;
    public bool AllowTightenSl { get; set; } = true;
}
