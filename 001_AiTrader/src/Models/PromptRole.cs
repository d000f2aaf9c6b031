namespace AiTrader.Models;

/// <summary>提示词集中的三段提示词：AI-1 分析、AI-2 风控、AI-3 持仓监控。</summary>
public enum PromptRole
{
    Analysis,
    Risk,
    Monitor,
}
