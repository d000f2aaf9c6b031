using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 会话窗口过滤 (Session Filter) 纯核心方法集合。
///
/// 设计要点:
///   - 北京时间固定 UTC+8 (中国大陆不实行夏令时, 永久 +8)。
///   - Custom 模式: 勾选的内置时段 + 3 个自定义区间:
///     · A == B                  → 跳过 (该区间不生效)
///     · A < B  (如 01:00-03:00) → 普通区间, [A, B) 半开
///     · A > B  (如 16:30-00:30) → 跨夜区间, 拆段为 [A, 24:00) + [00:00, B)
///   - 内置 preset 的跨夜区间同样已拆段。
/// </summary>
public static class SessionWindow
{
    // 预设语义 (北京时间):
    //  亚盘 08:00-16:00, 欧盘 16:00-21:00, 美盘 21:00-05:00 (次日), 尾盘 05:00-08:00。
    private static readonly (int startMin, int endMin)[] WindowAsia = new[] { (480, 960) };
    private static readonly (int startMin, int endMin)[] WindowEurope = new[] { (960, 1260) };
    /// <summary>
    /// US session crosses midnight, so it is stored as two segments: 21:00-24:00 and 00:00-05:00.
    /// </summary>
    private static readonly (int startMin, int endMin)[] WindowUs = new[] { (1260, 1440), (0, 300) };
    private static readonly (int startMin, int endMin)[] WindowTail = new[] { (300, 480) };

    /// <summary>北京时间 DateTime — 固定 +8 (中国大陆无夏令时)。Utc.ToOffset 不依赖机器本地时区。</summary>
    public static DateTime BeijingNow()
    {
        // Reading UTC and shifting by +8 gives Beijing time regardless of the machine's local
        // zone.
        var utcNow = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8));
        return utcNow.DateTime;
    }

    /// <summary>判定 now 是否落在允许交易时段内。</summary>
    public static bool IsAllowed(SessionFilterOptions? opts, DateTime nowBeijing, out string? reason)
    {
        reason = null;
        if (opts == null || !opts.Enabled)
            return true; // 总开关关闭 = 全天交易

        // Seconds are dropped, so 15:59:59 counts as minute 959 and is still inside a window
        // ending at 960.
        var nowTotalMinutes = nowBeijing.Hour * 60 + nowBeijing.Minute;
        var (windows, presetName) = ResolveWindows(opts);
        // Only Custom can produce an empty list, when no session is ticked and no custom range is
        // valid.
        if (windows.Count == 0)
        {
            // 没有任何允许区间 → 一律拒绝
            reason = $"不在允许的交易时段（{presetName}）";
            return false;
        }

        foreach (var (startMin, endMin) in windows)
        {
            // End is exclusive: at 16:00 (960) the Asia window [480, 960) no longer allows
            // trading.
            if (nowTotalMinutes >= startMin && nowTotalMinutes < endMin)
            {
                return true;
            }
        }

        reason = $"不在允许的交易时段（{presetName}）";
        return false;
    }

    /// <summary>
    /// 解析当前 preset → 一组 [startMinutes, endMinutes) 半开区间 (0..1440)。
    /// 跨日点统一拆段: 如排除亚盘拆为 [0, 480) + [960, 1440) 两段。
    /// </summary>
    public static (List<(int startMin, int endMin)> windows, string presetName) ResolveWindows(
        SessionFilterOptions opts)
    {
        // A null preset and any unknown name both mean all day.
        var preset = opts.Preset ?? "AllDay";
        var result = new List<(int startMin, int endMin)>();
        switch (preset)
        {
            case "AllDay":
                result.Add((0, 1440));
                return (result, "全天交易 (不限时段)");
            case "ExcludeAsia":
                result.Add((0, 480));
                result.Add((960, 1440));
                return (result, "排除亚盘 (北京 8-16 时不交易)");
            case "ExcludeEurope":
                result.Add((0, 960));
                result.Add((1260, 1440));
                return (result, "排除欧盘 (北京 16-21 时不交易)");
            case "ExcludeUs":
                result.Add((300, 1260));
                return (result, "排除美盘 (北京 21-次日 5 时不交易)");
            case "ExcludeTail":
                result.Add((0, 300));
                result.Add((480, 1440));
                return (result, "排除尾盘 (北京 5-8 时不交易)");
            case "OnlyAsia":
                result.AddRange(WindowAsia);
                return (result, "仅亚盘 (北京 8-16 时)");
            case "OnlyEurope":
                result.AddRange(WindowEurope);
                return (result, "仅欧盘 (北京 16-21 时)");
            case "OnlyUs":
                result.AddRange(WindowUs);
                return (result, "仅美盘 (北京 21-次日 5 时)");
            case "AsiaEurope":
                result.Add((480, 1260));  // 480..960 ∪ 960..1260 = 480..1260 连续单段
                return (result, "亚盘 + 欧盘 (北京 8-21 时)");
            case "EuropeUs":
                result.Add((960, 1440));  // 960..1260 ∪ 1260..1440 = 960..1440 当日段
                result.Add((0, 300));     // 0..300 = 当日凌晨段
                return (result, "欧盘 + 美盘 (北京 16-次日 5 时)");
            case "Custom":
                if (opts.AllowAsia) result.AddRange(WindowAsia);
                if (opts.AllowEurope) result.AddRange(WindowEurope);
                if (opts.AllowUs) result.AddRange(WindowUs);
                if (opts.AllowTail) result.AddRange(WindowTail);
                AppendCustomRange(result, opts.CustomRange1);
                AppendCustomRange(result, opts.CustomRange2);
                AppendCustomRange(result, opts.CustomRange3);
                return (result, "★ 自定义");
            default:
                result.Add((0, 1440));
                return (result, "全天交易 (不限时段)");
        }
    }

    /// <summary>
    /// Custom 区间解析:
    ///   - A == B                  → 不生效, 跳过
    ///   - A < B  (如 01:00-03:00) → 普通区间, [A, B) 半开
    ///   - A > B  (如 16:30-00:30) → 跨夜区间, 拆段 [A, 24:00) + [00:00, B)
    /// </summary>
    private static void AppendCustomRange(List<(int startMin, int endMin)> list, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return;
        if (!TryParseRange(raw, out var startMin, out var endMin))
            return;

        // Equal endpoints are skipped, not read as a full day; "00:00-00:00" allows nothing.
        if (endMin == startMin)
        {
            // A == B → 该自定义段不生效 (skip)
            return;
        }
        if (endMin > startMin)
        {
            // 普通区间 [start, end) 半开
            list.Add((startMin, endMin));
        }
        else
        {
            // A > B = 跨夜区间: 拆为 [start, 当日午夜) + [当日 00:00, end)
            // 如 16:30-00:30 = [990, 1440) + [0, 30)
            list.Add((startMin, 24 * 60));          // [start, 24:00) = 当日尾段
            // Ending at 00:00 adds an empty [0, 0) segment, which never matches.
            list.Add((0, endMin));                    // [00:00, end)  = 次日窗口
        }
    }

    /// <summary>
    /// 解析 "HH:mm-HH:mm" → (startMinutesOfDay, endMinutesOfDay)。
    /// 跨日区间 A > B (如 19:00-07:00) 保留原样; A == B 也保留原样 (caller 负责判定)。
    /// </summary>
    public static bool TryParseRange(string raw, out int startMin, out int endMin)
    {
        startMin = 0;
        endMin = 0;
        // Splitting on '-' means extra dashes or a missing dash make the range invalid.
        var parts = raw.Trim().Split('-');
        if (parts.Length != 2)
            return false;
        if (!TryParseHm(parts[0], out startMin)) return false;
        if (!TryParseHm(parts[1], out endMin)) return false;
        // 只校验两个端点都合法; 跨日拆段由 AppendCustomRange 处理。
        return true;
    }

    private static bool TryParseHm(string s, out int minutes)
    {
        minutes = 0;
        var parts = s.Trim().Split(':');
        if (parts.Length != 2) return false;
        // Hour 24 is rejected, so a range ending at midnight must be written as 00:00.
        if (!int.TryParse(parts[0], out var h) || h < 0 || h > 23) return false;
        if (!int.TryParse(parts[1], out var m) || m < 0 || m > 59) return false;
        minutes = h * 60 + m;
        return true;
    }
}
