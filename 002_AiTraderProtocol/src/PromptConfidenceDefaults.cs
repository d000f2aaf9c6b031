/*
 * Holds the three default confidence values and validates how they are entered and changed.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace AiTrader.Protocol;

/// <summary>AI-1/2/3 输出分别使用的默认置信度。</summary>
public sealed record PromptConfidenceDefaults
{
    public static PromptConfidenceDefaults Standard { get; } = new(60, 70, 85);
    public int Ai1 { get; } public int Ai2 { get; } public int Ai3 { get; }
    public PromptConfidenceDefaults(int ai1, int ai2, int ai3)
    {
        // Only the constructor checks the 0–100 range, so every path to an instance, FromNullable
        // and Parse included, is range-checked here.
        if (ai1 is < 0 or > 100 || ai2 is < 0 or > 100 || ai3 is < 0 or > 100)
            throw new ValidationException("默认置信度必须为 0–100 的整数。");
        Ai1 = ai1; Ai2 = ai2; Ai3 = ai3;
    }
    /// <summary>
    /// All three null means not set; a partial set such as (60, null, 85) throws rather than
    /// filling the gap.
    /// </summary>
    public static PromptConfidenceDefaults? FromNullable(int? ai1, int? ai2, int? ai3) =>
        ai1 is null && ai2 is null && ai3 is null ? null :
        ai1 is { } one && ai2 is { } two && ai3 is { } three ? new(one, two, three) :
        throw new ValidationException("默认置信度必须完整填写 AI-1、AI-2、AI-3 三项。");
    public static PromptConfidenceDefaults? Parse(string ai1, string ai2, string ai3) => FromNullable(Read(ai1), Read(ai2), Read(ai3));
    static int? Read(string value) => string.IsNullOrWhiteSpace(value) ? null : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : throw new ValidationException("默认置信度必须为 0–100 的整数。");
    public static void ValidateChange(PromptConfidenceDefaults? current, PromptConfidenceDefaults? next, bool isNew = false)
    {
        // Rejects clearing an existing value and leaving a new prompt without values; going from
        // unset to unset on an existing prompt is allowed.
        if (next is null && (current is not null || isNew))
            throw new ValidationException(isNew ? "新建提示词必须填写三个默认置信度。" : "已设置的默认置信度不能清空。");
    }
}
