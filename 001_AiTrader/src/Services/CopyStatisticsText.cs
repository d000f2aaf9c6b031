/*
 * Builds the statistics note: a Local cutoff is converted to UTC, any other kind is taken as UTC,
 * and 8 hours are added for Beijing time, so 16:30 UTC shows as 00:30 the next day.
 */
using System;
using System.Globalization;

namespace AiTrader.Services;

public static class CopyStatisticsText
{
    public static string Note(bool available, DateTime? cutoffUtc) =>
        !available
            ? "暂无统计；业绩每日北京时间 00:00 更新"
            : cutoffUtc is { } cutoff
                ? "统计截至 " + (cutoff.Kind == DateTimeKind.Local ? cutoff.ToUniversalTime() : cutoff)
                    .AddHours(8)
                    .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) +
                  "（北京时间）；业绩每日北京时间 00:00 更新"
                : "业绩每日北京时间 00:00 更新";
}
