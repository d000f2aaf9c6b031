/*
 * Maps ledger entry types and note codes to display labels. Type accepts either the code or the
 * label itself and falls back to a generic label, while Note passes unknown values through.
 */
using System;

namespace AiTrader.Services;

public static class LedgerDisplayText
{
    /// <summary>
    /// Null becomes empty and input is trimmed, so " Recharge " matches. Anything unlisted,
    /// including empty, gets the fallback label.
    /// </summary>
    public static string Type(string? value) => (value ?? "").Trim() switch
    {
        "Recharge" or "充值" => "充值",
        "AnalyzeDeduct" or "手动分析扣费" => "手动分析扣费",
        "自动分析扣费" or "AutoAnalyzeDeduct" => "自动分析扣费",
        "FreeAnalyze" or "免费分析" => "免费分析",
        "订阅" or "CopySubscribeDeduct" => "订阅",
        "订阅分成收入" or "CopySubscribeIncome" => "订阅分成收入",
        "PromptGenerateDeduct" or "提示词生成扣费" => "提示词生成扣费",
        "PromptRevisionDeduct" or "提示词修改扣费" => "提示词修改扣费",
        _ => "其他"
    };

    /// <summary>
    /// "ai1" and "auto" share one label. An unmatched value comes back trimmed, and null returns an
    /// empty string.
    /// </summary>
    public static string Note(string? value) => (value ?? "").Trim() switch
    {
        "ai1" => "自动分析",
        "ai2" => "风控审核",
        "ai3" => "持仓监控",
        "auto" => "自动分析",
        "manual" => "手动分析",
        "prompt" => "提示词生成",
        "prompt-revision" => "提示词修改",
        var raw => raw
    };
}
