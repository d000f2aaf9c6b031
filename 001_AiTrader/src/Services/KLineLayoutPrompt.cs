/*
 * Holds the fixed system prompt and builds the user prompt that asks an AI model to read a K-line
 * screenshot. The prompt describes the symbol, the timeframes stacked in the image and the last
 * close. It then asks for a Chinese explanation and a json block holding one plan or an empty
 * array. KLineLayoutResult pairs that plan with the explanation.
 */
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// K线布局分析的固定提示词——角色设定与输出格式自包含于此；
/// 调用方只负责传入品种、周期与收盘价等信息。
/// </summary>
public static class KLineLayoutPrompt
{
    public const string SystemPrompt =
        "你是一名专业的交易t析师。用户会给你一张 K 线截图（含可能标注的支撑、阻力与趋势线），" +
        "请只依据图上可见的价格结构给出一个可直接执行的挂单方案。不要编造图上看不到的信息。";

    /// <summary>
    /// 拼装用户提示词，末尾要求输出长度为 1 的 JSON 方案数组（单周期与多周期相同）。
    /// <paramref name="timeframes"/>：图上按顺序（从上到下）出现的周期。
    /// </summary>
    public static string BuildUserPrompt(
        string symbol, IReadOnlyList<string> timeframes, double? lastClose, int digits)
    {
        var sym = string.IsNullOrWhiteSpace(symbol) ? "当前品种" : symbol;
        var b = new System.Text.StringBuilder();

        if (timeframes.Count > 1)
        {
            b.Append($"这是 {sym} 的多周期 K 线图，一张图纵向拼接了 {timeframes.Count} 个周期，从上到下依次是 {string.Join('、', timeframes)}。");
        }
        else
        {
            // An empty timeframe list leaves the period blank in the single-chart sentence.
            var tf = timeframes.Count > 0 ? timeframes[0] : "";
            b.Append($"这是 {sym} {tf} 周期的 K 线图。");
        }

        // The close is mentioned only when it is given and above zero, and it is attributed to the
        // first, topmost timeframe.
        if (lastClose is { } lc && lc > 0)
        {
            var scope = timeframes.Count > 0 ? timeframes[0] : "当前";
            // Digits are clamped to 0–8, so 5 gives F5 and 1.08234, while 12 becomes F8.
            b.Append($"{scope} 周期最后一根 K 线的收盘价约为 {lc.ToString("F" + Math.Clamp(digits, 0, 8))}。");
        }

        b.AppendLine();
        b.AppendLine();
        b.AppendLine("请按以下格式回复：");
        // Step 0, weighing larger against smaller periods, is requested only when there is more
        // than one timeframe.
        if (timeframes.Count > 1)
            b.AppendLine("0) 先综合各周期的结构（大周期定方向、小周期找入场），只给出一个方案。");
        b.AppendLine("1) 先用中文写出下单说明：当前结构判断、为什么这样挂单、入场/止损/止盈的依据、主要风险。");
        b.AppendLine("2) 最后输出一个 ```json 代码块，内容为长度为 1 的方案数组，字段为：direction（\"BUY\" 或 \"SELL\"）、entry（挂单价）、sl（止损价）、tp（止盈价）、reason（一句话中文理由）。");
        b.AppendLine("价格用数字，不要带引号。若当前图形不适合挂单，请输出空数组 []，并在说明中写清原因。");
        return b.ToString();
    }
}

/// <summary>K线布局分析的最终结果：一个可直接执行的挂单方案 + AI 的中文说明。</summary>
public sealed record KLineLayoutResult(PendingPlan Plan, string Explanation);
