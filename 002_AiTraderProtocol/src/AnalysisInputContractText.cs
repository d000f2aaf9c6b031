/*
 * Removes the auto-analysis K-line data contract blocks from analysis text. StripForDisplay also
 * cuts off a leftover or truncated contract header and everything after it.
 */
using System.Text.RegularExpressions;

namespace AiTrader.Protocol;

/// <summary>
/// 移除自动分析末尾拼接的 K 线数据约定块。
/// </summary>
public static class AnalysisInputContractText
{
    /// <summary>
    /// Lazy matching ends each block at its nearest end marker, so text between two blocks is kept.
    /// Matching that runs longer than one second throws.
    /// </summary>
    private static readonly Regex Block = new(
        @"【自动分析 K 线数据约定 v\d+】[\s\S]*?【数据约定结束】(?:\r?\n){0,2}",
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    private const string DiagnosticHeader = "【自动分析 K 线数据约定";

    public static string Strip(string text) => Block.Replace(text, "");

    /// <summary>在移除约定块后，再截去残留或被截断的约定标题及其后的内容，仅用于展示。</summary>
    public static string StripForDisplay(string text)
    {
        var stripped = Strip(text);
        var diagnosticStart = stripped.IndexOf(DiagnosticHeader, StringComparison.Ordinal);
        if (diagnosticStart >= 0) return stripped[..diagnosticStart];

        // Header prefixes are tried longest first, so text ending in the header's first three
        // characters loses exactly those three.
        for (var length = Math.Min(DiagnosticHeader.Length - 1, stripped.Length); length > 0; length--)
            if (stripped.EndsWith(DiagnosticHeader[..length], StringComparison.Ordinal))
                return stripped[..^length];
        return stripped;
    }
}
