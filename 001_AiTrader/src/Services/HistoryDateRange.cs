using System;

namespace AiTrader.Services;

/// <summary>
/// 历史订单时间筛选的预设换算：把「今日 / 最近一周 / 最近一月」折算成起止日。
///
/// 换算一律以「本地日历日」为单位（天数包含今天）：
///     今日       → [今天, 今天]
///     最近一周   → [今天 - 6 天, 今天]   （含今天共 7 天）
///     最近一月   → [今天 - 1 月, 今天]
///     全部       → 两端 null（不限制）
/// </summary>
public static class HistoryDateRange
{
    /// <summary>
    /// 按预设返回 [from, to]（`from` / `to` 均为本地日期 00:00:00 的零点，`to` 仅取日期部分）。
    /// 「全部」返回 (null, null)，表示不下推时间下限 / 上限。「自定义」由调用方直接用用户选的
    /// 日期，这里不处理（传进来同样返回 (null, null)）。
    /// </summary>
    public static (DateTime? from, DateTime? to) Resolve(HistoryRangePreset preset, DateTime today)
    {
        // Time of day is dropped so results compare equal across calls on the same day.
        var d = today.Date;
        switch (preset)
        {
            case HistoryRangePreset.Today:
                return (d, d);
            case HistoryRangePreset.LastWeek:
                // Minus 6, not 7, because today is included: on the 10th this gives the 4th to the
                // 10th.
                return (d.AddDays(-6), d);
            case HistoryRangePreset.LastMonth:
                // AddMonths clamps to month end, e.g. 31 March gives 28 or 29 February.
                return (d.AddMonths(-1), d);
            // Custom and All both land here and return (null, null).
            default:
                return (null, null);
        }
    }

    /// <summary>预设的中文名，供 UI 显示。</summary>
    public static string Describe(HistoryRangePreset preset) => preset switch
    {
        HistoryRangePreset.Today => "今日",
        HistoryRangePreset.LastWeek => "最近一周",
        HistoryRangePreset.LastMonth => "最近一月",
        HistoryRangePreset.Custom => "自定义",
        _ => "全部",
    };

    /// <summary>
    /// 给定一对起止日，判断它最接近哪个预设（用于打开窗口时回填选择器）：
    /// 两端都为 null → 全部；等于某个预设换算结果 → 该预设；其余 → 自定义。
    /// </summary>
    public static HistoryRangePreset Match(DateTime? from, DateTime? to, DateTime today)
    {
        // Only one null end is not All; it cannot match a preset below, so it becomes Custom.
        if (from == null && to == null) return HistoryRangePreset.All;
        // Order matters only when presets coincide; today-only checks first.
        foreach (var preset in new[] { HistoryRangePreset.Today, HistoryRangePreset.LastWeek, HistoryRangePreset.LastMonth })
        {
            var (pf, pt) = Resolve(preset, today);
            // Times of day are ignored on both ends; a lifted null never equals a preset date.
            if (from?.Date == pf && to?.Date == pt)
                return preset;
        }

        return HistoryRangePreset.Custom;
    }
}
