/*
 * Defines the wire records for a market-data snapshot and a static helper that decides whether a
 * market is closed at a given instant and how long it stays open. A snapshot carries a bar batch,
 * which CompactMarketBatchConverter writes, plus optional trading hours, server time and the
 * stream generation and revision. The hours and snapshot records use short JSON names. Hours are
 * minutes since local midnight at a fixed UTC offset. The weekend is a span on a week-minute cycle
 * and the daily break is a span on a day-minute cycle. IsClosed and TimeUntilClose both call
 * Validate first, so an invalid schedule throws InvalidDataException instead of producing an
 * answer.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

public sealed record MarketBarBatchDto(
    int Version,
    string SourceId,
    string BatchId,
    string Symbol,
    int Digits,
    string TimeBasis,
    DateTime CapturedFromUtc,
    DateTime CapturedToUtc,
    IReadOnlyList<MarketBarFrameDto> Timeframes,
    MarketQuoteDto? Quote = null);

public sealed record MarketHoursDto(
    [property: JsonPropertyName("V")] string Version,
    [property: JsonPropertyName("O")] int UtcOffsetMinutes,
    [property: JsonPropertyName("DC")] int DailyCloseMinute,
    [property: JsonPropertyName("DO")] int DailyOpenMinute,
    [property: JsonPropertyName("WC")] DayOfWeek WeekendCloseDay,
    [property: JsonPropertyName("WCM")] int WeekendCloseMinute,
    [property: JsonPropertyName("WO")] DayOfWeek WeekendOpenDay,
    [property: JsonPropertyName("WOM")] int WeekendOpenMinute,
    [property: JsonPropertyName("A")] bool AlwaysOpen = false);

public sealed record MarketDataSnapshotDto(
    [property: JsonPropertyName("B"), JsonConverter(typeof(CompactMarketBatchConverter))] MarketBarBatchDto Batch,
    [property: JsonPropertyName("H")] MarketHoursDto? Hours,
    [property: JsonPropertyName("N")] DateTime ServerTimeUtc,
    [property: JsonPropertyName("R")] string? RequestedSymbol = null)
{
    /// <summary>
    /// When a payload omits P, the initializer leaves this true, so the hours are treated as
    /// published.
    /// </summary>
    [JsonPropertyName("P")]
    public bool HoursPublished { get; init; } = true;

    /// <summary>Generation and revision of the server's update stream this snapshot belongs to.</summary>
    [JsonPropertyName("G")] public string? Generation { get; init; }
    [JsonPropertyName("V")] public long? Revision { get; init; }
}

public static class MarketHours
{
    /// <summary>
    /// Uses UTC+8 with a daily break from 05:00 to 06:00, and a weekend from Saturday 05:00 to
    /// Monday 06:00.
    /// </summary>
    public static MarketHoursDto Default { get; } = new(
        "1", 8 * 60, 5 * 60, 6 * 60,
        DayOfWeek.Saturday, 5 * 60, DayOfWeek.Monday, 6 * 60);

    private const int MinutesPerDay = 24 * 60;
    private const int MinutesPerWeek = 7 * MinutesPerDay;

    public static void Validate(MarketHoursDto hours)
    {
        ArgumentNullException.ThrowIfNull(hours);
        if (string.IsNullOrWhiteSpace(hours.Version))
            throw new InvalidDataException("Market-hours version is required.");
        // ±840 minutes is the offset range DateTimeOffset accepts, so the ToOffset calls below
        // cannot fail on it.
        if (hours.UtcOffsetMinutes is < -14 * 60 or > 14 * 60)
            throw new InvalidDataException("Market-hours UTC offset is outside the supported range.");
        // An always-open schedule never reads the remaining fields, so they are not checked.
        if (hours.AlwaysOpen) return;
        ValidateMinute(hours.DailyCloseMinute, nameof(hours.DailyCloseMinute));
        ValidateMinute(hours.DailyOpenMinute, nameof(hours.DailyOpenMinute));
        ValidateMinute(hours.WeekendCloseMinute, nameof(hours.WeekendCloseMinute));
        ValidateMinute(hours.WeekendOpenMinute, nameof(hours.WeekendOpenMinute));
        if (!Enum.IsDefined(hours.WeekendCloseDay) || !Enum.IsDefined(hours.WeekendOpenDay))
            throw new InvalidDataException("Market-hours weekdays are invalid.");
        // Equal endpoints would make IsInCircularRange cover the whole cycle, and the market would
        // never open.
        if (hours.DailyCloseMinute == hours.DailyOpenMinute)
            throw new InvalidDataException("Daily close and open times must differ.");
        var weekendClose = WeekMinute(hours.WeekendCloseDay, hours.WeekendCloseMinute);
        var weekendOpen = WeekMinute(hours.WeekendOpenDay, hours.WeekendOpenMinute);
        if (weekendClose == weekendOpen)
            throw new InvalidDataException("Weekend close and open times must differ.");
    }

    public static bool IsClosed(MarketHoursDto hours, DateTimeOffset now)
    {
        Validate(hours);
        if (hours.AlwaysOpen) return false;
        var local = now.ToOffset(TimeSpan.FromMinutes(hours.UtcOffsetMinutes));
        var weekMinute = WeekMinute(local.DayOfWeek, local.Hour * 60 + local.Minute);
        var weekendClose = WeekMinute(hours.WeekendCloseDay, hours.WeekendCloseMinute);
        var weekendOpen = WeekMinute(hours.WeekendOpenDay, hours.WeekendOpenMinute);
        // The weekend is checked on the week cycle. With the defaults, Saturday 05:00 gives
        // 6*1440+300=8940 and Monday 06:00 gives 1800. The range wraps, so 8940–10079 and 0–1799
        // count as closed.
        if (IsInCircularRange(weekMinute, weekendClose, weekendOpen, MinutesPerWeek)) return true;
        var dayMinute = local.Hour * 60 + local.Minute;
        // The daily break is checked on the day cycle, so the default 300–359 is closed every day.
        return IsInCircularRange(dayMinute, hours.DailyCloseMinute, hours.DailyOpenMinute, MinutesPerDay);
    }

    public static TimeSpan TimeUntilClose(MarketHoursDto hours, DateTimeOffset now)
    {
        Validate(hours);
        if (hours.AlwaysOpen) return Timeout.InfiniteTimeSpan;
        if (IsClosed(hours, now)) return TimeSpan.Zero;
        var offset = TimeSpan.FromMinutes(hours.UtcOffsetMinutes);
        var local = now.ToOffset(offset);
        var dailyClose = new DateTimeOffset(
            local.Year, local.Month, local.Day, hours.DailyCloseMinute / 60,
            hours.DailyCloseMinute % 60, 0, offset);
        // If today's close has already passed, the next one is tomorrow's.
        if (dailyClose <= local) dailyClose = dailyClose.AddDays(1);
        // This gives 0–6 days ahead. For example, Wednesday (3) to Saturday (6) is 3 days.
        var daysUntilWeekendClose = ((int)hours.WeekendCloseDay - (int)local.DayOfWeek + 7) % 7;
        var weekendClose = new DateTimeOffset(
            local.Year, local.Month, local.Day, hours.WeekendCloseMinute / 60,
            hours.WeekendCloseMinute % 60, 0, offset).AddDays(daysUntilWeekendClose);
        // If the close day is today but its minute has passed, the next close is a week later.
        if (weekendClose <= local) weekendClose = weekendClose.AddDays(7);
        // Returns whichever close comes sooner.
        return (dailyClose <= weekendClose ? dailyClose : weekendClose) - local;
    }
    /// <summary>
    /// Tests the half-open range [start, end). When start is not below end, the range wraps past
    /// the end of the cycle back to 0.
    /// </summary>
    private static bool IsInCircularRange(int value, int start, int end, int cycle)
    {
        if (start < end) return value >= start && value < end;
        return value >= start && value < cycle || value >= 0 && value < end;
    }

    /// <summary>
    /// Sunday is 0, so week minutes run from Sunday midnight (0) to 10079.
    /// </summary>
    private static int WeekMinute(DayOfWeek day, int minute) =>
        ((int)day * MinutesPerDay) + minute;

    private static void ValidateMinute(int minute, string name)
    {
        if (minute is < 0 or >= MinutesPerDay)
            throw new InvalidDataException($"{name} must be between 0 and 1439.");
    }
}
