/*
 * Builds picker options from prompt-set rows. Build keeps only Custom rows, labels each one with
 * FormatDisplay, and marks it supported when TimeframePresets accepts its timeframe list.
 * FormatDisplay picks the label by kind and appends a notice when the current market source cannot
 * serve those timeframes.
 */
using System.Collections.Generic;
using System.Linq;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;

namespace AiTrader.Services;

public sealed record PromptSetOption(int Id, string Display, bool IsCustomTrigger, bool IsSupported);

public static class PromptSetOptions
{
    public static List<PromptSetOption> Build(IEnumerable<PromptSetRow> sets) => sets
        .Where(s => s.Kind == PromptSetKind.Custom.ToString())
        .Select(s => new PromptSetOption(
            s.Id,
            FormatDisplay(s),
            false,
            IsSupported(s.Timeframes)))
        .ToList();

    public static string FormatCustomDisplay(string name, string timeframes)
    {
        // Empty pieces are dropped and the rest are trimmed, so " M5, ,H1" becomes "M5,H1".
        var tfs = string.Join(",", timeframes.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries));
        if (!string.IsNullOrWhiteSpace(name)) return $"{name.Trim()}（{tfs}）";
        return $"{tfs}（自定义）";
    }

    public static string FormatDisplay(PromptSetRow set)
    {
        // Empty timeframes return the bare name without any support check.
        if (string.IsNullOrEmpty(set.Timeframes)) return set.Name;
        var display = set.Kind == PromptSetKind.ServerDefault.ToString() ? set.Name
                    : set.Kind == PromptSetKind.Custom.ToString() ? FormatCustomDisplay(set.Name, set.Timeframes)
                    : set.Timeframes;
        return IsSupported(set.Timeframes) ? display : display + " · 当前行情源不支持";
    }

    public static bool IsSupported(string timeframes) =>
        TimeframePresets.IsValidCustom(timeframes, out _);
}
