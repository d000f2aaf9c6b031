/*
 * Reads the AI's summary and content JSON reply in two modes. ReadProgress shows a best-effort
 * partial result while the reply is still streaming, and TryParse accepts only a complete,
 * well-formed reply. Both tolerate a wrapping code fence.
 */
using System.Text;
using System.Text.Json;

namespace AiTrader.Protocol;

/// <summary>AI 二次修改的成功契约：需要非空的 summary 和 content 两个字段。</summary>
public sealed record PromptRevisionResult(string Summary, string Content)
{
    /// <summary>最佳努力读取生成中的对象；只宽容 JSON 字符串缺少的结束引号。</summary>
    public static PromptRevisionResult ReadProgress(string raw)
    {
        var trimmed = raw.TrimStart();
        if (trimmed.StartsWith("```", StringComparison.Ordinal))
        {
            var newline = trimmed.IndexOf('\n');
            // While the fence line is unfinished there is nothing to read yet.
            if (newline < 0) return new("", "");
            trimmed = trimmed[(newline + 1)..];
        }
        var bytes = Encoding.UTF8.GetBytes(trimmed);
        // With isFinalBlock false, Read stops at truncated input instead of throwing, leaving
        // BytesConsumed at the end of the last complete token.
        var reader = new Utf8JsonReader(bytes, isFinalBlock: false, state: default);
        var summary = ""; var content = ""; string? name = null;
        try
        {
            while (reader.Read())
            {
                // Depth 1 means the direct members of the top-level object; nested values are
                // ignored.
                if (reader.CurrentDepth != 1) continue;
                if (reader.TokenType == JsonTokenType.PropertyName) { name = reader.GetString(); continue; }
                if (reader.TokenType == JsonTokenType.String)
                {
                    // nameof yields "summary" and "content", so these local names double as the
                    // JSON keys, matched case-sensitively.
                    if (name == nameof(summary)) summary = reader.GetString() ?? "";
                    else if (name == nameof(content)) content = reader.GetString() ?? "";
                }
                // Any non-string value at depth 1 clears the pending name so it cannot pair with a
                // later token.
                name = null;
            }
            var tail = Encoding.UTF8.GetString(bytes, (int)reader.BytesConsumed, bytes.Length - (int)reader.BytesConsumed).TrimStart();
            // If the last complete token was a property name, the unread tail holds its unfinished
            // string value, decoded up to where it was cut.
            var partial = DecodePartialString(tail);
            if (name == nameof(summary)) summary = partial;
            if (name == nameof(content)) content = partial;
        }
        catch (JsonException) { }
        return new(summary, content);
    }

    static string DecodePartialString(string text)
    {
        if (!text.StartsWith('"')) return "";
        var builder = new StringBuilder();
        for (var index = 1; index < text.Length; index++)
        {
            var ch = text[index];
            if (ch == '"' || ch < ' ') break;
            if (ch != '\\') { builder.Append(ch); continue; }
            if (++index >= text.Length) break;
            ch = text[index];
            if (ch == 'u')
            {
                if (index + 4 >= text.Length || !ushort.TryParse(text.AsSpan(index + 1, 4), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var code)) break;
                ch = (char)code; index += 4;
            }
            else
            {
                ch = ch switch { '"' => '"', '\\' => '\\', '/' => '/', 'b' => '\b', 'f' => '\f', 'n' => '\n', 'r' => '\r', 't' => '\t', _ => '\0' };
                if (ch == '\0') break;
            }
            builder.Append(ch);
        }
        // Drops a trailing high surrogate whose pair has not arrived yet.
        if (builder.Length > 0 && char.IsHighSurrogate(builder[^1])) builder.Length--;
        return builder.ToString();
    }

    public static bool TryParse(string raw, out PromptRevisionResult? result)
    {
        result = null;
        var text = raw.Trim();
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            var fence = text.IndexOf('\n');
            if (fence < 0 || !text.EndsWith("```", StringComparison.Ordinal)) return false;
            // Removes the opening fence line, such as one carrying a language tag, and the closing
            // three backticks.
            text = text[(fence + 1)..^3].Trim();
        }
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("summary", out var summary) || summary.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(summary.GetString()) || string.IsNullOrWhiteSpace(content.GetString())) return false;
            // Content must stay non-blank after Strip as well as before it; the summary is only
            // trimmed.
            var cleaned = AnalysisInputContractText.Strip(content.GetString()!.Trim());
            if (string.IsNullOrWhiteSpace(cleaned)) return false;
            result = new(summary.GetString()!.Trim(), cleaned);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
