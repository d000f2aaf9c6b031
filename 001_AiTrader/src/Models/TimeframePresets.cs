/*
 * Maps the capture timeframe preset to a comma-separated period list and validates user-typed
 * lists. Resolve returns a fixed Presets entry for the built-in presets, or for Custom sends the
 * user's string through IsValidCustom and uses the normalized form when it passes. Both validators
 * share TryNormalize and differ only in the list of allowed periods, and Minutes converts a single
 * period name to its length.
 */
using AiTrader.Protocol;

namespace AiTrader.Models;

/// <summary>截图周期预设；未知或缺省时为 Standard。</summary>
public enum TimeframePreset
{
    /// <summary>
    /// Standard is member 0, so default(TimeframePreset) and any value Resolve does not name
    /// explicitly both give the first Presets entry.
    /// </summary>
    Standard,
    Short,
    MidLong,
    Custom,
}

/// <summary>
/// 周期组合：预设对应的逗号串，以及自定义组合的校验与规范化（去空白、转大写、保留输入顺序、不许重复）。
/// </summary>
public static class TimeframePresets
{
    /// <summary>可截图、可画图的周期（M1–D1）；提示词周期只能用服务器采集的 M5–D1。</summary>
    public static IReadOnlyList<string> SupportedPeriods => MarketBarTimeframes.All;

    /// <summary>内置预设（周期串, 显示名），与 TimeframePreset 的前三项一一对应。</summary>
    public static IReadOnlyList<(string Csv, string Label)> Presets { get; } =
    [
        ("M5,M15,H1,H4", "标准 (M5, M15, H1, H4)"),
        ("M1,M5,M15,M30", "短线 (M1, M5, M15, M30)"),
        ("M15,H1,H4,D1", "中长线 (M15, H1, H4, D1)"),
    ];

    /// <summary>预设 → 周期串；Custom 取自定义串（合法时为规范化形式，否则原样交给调用方的校验）。</summary>
    public static string Resolve(TimeframePreset preset, string custom) => preset switch
    {
        TimeframePreset.Short => Presets[1].Csv,
        TimeframePreset.MidLong => Presets[2].Csv,
        TimeframePreset.Custom => IsValidCustom(custom, out var normalized) ? normalized : (custom ?? "").Trim(),
        _ => Presets[0].Csv,
    };

    /// <summary>逗号分隔的周期串是否只含 SupportedPeriods，例如 " h4, D1 " → "H4,D1"。</summary>
    public static bool IsValidCustom(string? csv, out string normalized) =>
        TryNormalize(csv, SupportedPeriods, out normalized);

    /// <summary>同 IsValidCustom，但只接受服务器采集的周期（不含 M1）。</summary>
    public static bool IsValidPromptTimeframes(string? csv, out string normalized) =>
        TryNormalize(csv, MarketBarTimeframes.Server, out normalized);

    /// <summary>周期的分钟数；未知周期为 0。</summary>
    public static int Minutes(string? timeframe) => (timeframe ?? "").Trim().ToUpperInvariant() switch
    {
        "M1" => 1,
        "M5" => 5,
        "M15" => 15,
        "M30" => 30,
        "H1" => 60,
        "H4" => 240,
        "D1" => 1440,
        _ => 0,
    };

    /// <summary>
    /// Example: " m5,,H1 " splits into ["M5","H1"] (blank entries dropped, whitespace trimmed,
    /// upper-cased) and yields "M5,H1"; "H1,h1" fails as a duplicate once both become "H1".
    /// </summary>
    private static bool TryNormalize(string? csv, IReadOnlyList<string> allowed, out string normalized)
    {
        // Normalized is empty on every failing path, so callers must not use it when false is
        // returned.
        normalized = "";
        var parts = (csv ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.ToUpperInvariant())
            .ToList();
        // A string of only commas or blanks leaves zero parts and is rejected, not turned into an
        // empty list.
        if (parts.Count == 0 || parts.Any(p => !allowed.Contains(p)) || parts.Distinct().Count() != parts.Count)
            return false;
        normalized = string.Join(",", parts);
        return true;
    }
}
