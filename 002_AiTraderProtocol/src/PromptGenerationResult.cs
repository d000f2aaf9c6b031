/*
 * Splits generated text into the three prompt sections by their bracketed title markers and checks
 * that all three came back exactly once.
 */
using System.Linq;

namespace AiTrader.Protocol;

public static class PromptGenerationResult
{
    public static IReadOnlyList<string> Titles { get; } =
        Array.AsReadOnly(new[] { "AI分析提示词", "AI风控提示词", "AI持仓监控提示词" });

    public static IReadOnlyDictionary<string, string> ReadSections(string raw)
    {
        var result = new Dictionary<string, string>();
        // Only the first occurrence of each marker is located, then the hits are sorted by
        // position, so sections may come in any order. Each section runs to the next found marker
        // or to the end of the text, and a repeated marker stays inside the preceding section's
        // text.
        var starts = Titles.Select(title => (title: title, marker: "【" + title + "】"))
            .Select(item => (item.title, item.marker, index: raw.IndexOf(item.marker, StringComparison.Ordinal)))
            .Where(item => item.index >= 0).OrderBy(item => item.index).ToArray();
        for (var index = 0; index < starts.Length; index++)
        {
            var begin = starts[index].index + starts[index].marker.Length;
            var end = index + 1 < starts.Length ? starts[index + 1].index : raw.Length;
            result[starts[index].title] = AnalysisInputContractText.Strip(raw[begin..end].Trim());
        }
        return result;
    }
    public static bool IsComplete(string raw)
    {
        var sections = ReadSections(raw);
        return Titles.All(title => sections.TryGetValue(title, out var text)
            && !string.IsNullOrWhiteSpace(text)
            && Count(raw, "【" + title + "】") == 1);
    }
    /// <summary>
    /// Counts non-overlapping occurrences by restarting the search after each match.
    /// </summary>
    static int Count(string text, string value)
    {
        var count = 0;
        for (var index = text.IndexOf(value, StringComparison.Ordinal); index >= 0;
            index = text.IndexOf(value, index + value.Length, StringComparison.Ordinal)) count++;
        return count;
    }
}
