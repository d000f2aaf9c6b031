/*
 * Pulls pending-order plans out of an AI reply and strips them from display text. Both methods
 * find the last ```json fence case-insensitively. Each ends the block at the next ``` after that
 * fence, or at the end of the text when no closing fence follows.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>从 AI 回复中提取 ```json [...] ``` 代码块里的挂单方案。</summary>
public static class PendingPlanParser
{
    private static readonly JsonSerializerOptions s_opts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>返回方案列表；没有代码块或解析失败时返回空列表（不抛异常）。</summary>
    public static List<PendingPlan> Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return new List<PendingPlan>();

        const string fence = "```";
        const string jsonTag = "```json";

        // 取最后一个 ```json ... ``` 块（模型可能先写推荐再写方案，以最后一组为准）
        var start = raw.LastIndexOf(jsonTag, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return new List<PendingPlan>();

        var contentStart = start + jsonTag.Length;
        var end = raw.IndexOf(fence, contentStart, StringComparison.Ordinal);
        var json = end >= 0 ? raw[contentStart..end] : raw[contentStart..];
        json = json.Trim();
        if (json.Length == 0) return new List<PendingPlan>();

        try
        {
            // Only a JSON array fits; an object or malformed text throws JsonException and yields
            // an empty list, and a literal null also becomes empty.
            return JsonSerializer.Deserialize<List<PendingPlan>>(json, s_opts) ?? new List<PendingPlan>();
        }
        catch (JsonException)
        {
            return new List<PendingPlan>();
        }
    }

    /// <summary>
    /// 从展示文本里去掉 ```json ... ``` 代码块（延迟执行挂单时，消息区不应继续露出原始方案）。
    /// 没有代码块时原样返回。
    /// </summary>
    public static string StripPlanBlock(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw ?? "";

        const string fence = "```";
        const string jsonTag = "```json";

        var start = raw.LastIndexOf(jsonTag, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return raw;

        var contentStart = start + jsonTag.Length;
        var end = raw.IndexOf(fence, contentStart, StringComparison.Ordinal);
        // Text before the fence is joined to text after its close, and an unclosed block drops
        // everything after it; for example "A ```json [] ``` B" becomes "A  B".
        var after = end >= 0 ? raw[(end + fence.Length)..] : "";
        return (raw[..start] + after).Trim();
    }
}
