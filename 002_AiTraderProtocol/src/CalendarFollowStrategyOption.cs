/*
 * Defines protocol records for strategy options, catalogs, sessions and schedule status, plus a
 * weekly analysis schedule evaluated in UTC+8. The schedule stores one optional minute range per
 * weekday, indexed by DayOfWeek with Sunday as 0. Parse reads a seven-key JSON object and
 * validates it through FromDays, and ToJson writes the same shape back. IsOpen and OpenUntilUtc
 * convert the instant to UTC+8 before choosing the day. OpenUntilUtc chains a day ending at 1440
 * into a next day starting at 0.
 */
using System.Text.Json.Serialization;
using System.Globalization;

namespace AiTrader.Protocol;

public sealed record CalendarFollowStrategyOption(
    long Id,
    int Version,
    string Name,
    string[] Timeframes,
    int MinConfidence,
    [property: JsonRequired] int TakeProfitPoints,
    [property: JsonRequired] bool TrailingEnabled,
    [property: JsonRequired] int TrailingTriggerPoints)
{
    public const int MinimumTrailingTriggerPoints = 300;
}

public sealed record CalendarFollowStrategyCatalog(
    int CustomerId,
    string Symbol,
    CalendarFollowStrategyOption[] Strategies);

public sealed record CalendarFollowSession(int CustomerId);

public sealed record AnalysisScheduleStatus(
    [property: JsonPropertyName("requestedSymbol")] string RequestedSymbol,
    [property: JsonPropertyName("publishedSymbol")] string PublishedSymbol,
    [property: JsonPropertyName("isOpen")] bool IsOpen,
    [property: JsonPropertyName("checkedAtUtc")] DateTimeOffset CheckedAtUtc,
    [property: JsonPropertyName("openUntilUtc")] DateTimeOffset? OpenUntilUtc);

public sealed class WeeklyAnalysisSchedule
{
    private static readonly string[] _keys = ["sun", "mon", "tue", "wed", "thu", "fri", "sat"];
    private static readonly TimeSpan _beijingOffset = TimeSpan.FromHours(8);
    /// <summary>
    /// Null means closed all day; otherwise the range is half-open [start, end) in minutes after
    /// UTC+8 midnight, with end at most 1440.
    /// </summary>
    private readonly (int start, int end)?[] _days;

    private WeeklyAnalysisSchedule((int start, int end)?[] days) => _days = days;

    public static WeeklyAnalysisSchedule AlwaysOpen { get; } =
        new(Enumerable.Repeat<(int start, int end)?>((0, 1440), 7).ToArray());

    public bool IsOpen(DateTimeOffset now)
    {
        var beijing = now.ToOffset(_beijingOffset);
        // The minute is in 0..1439, so an end of 1440 covers the day's last minute. For example,
        // Monday 16:30 UTC is Tuesday 00:30 in UTC+8, so minute 30 is checked against Tuesday's
        // range.
        var minute = beijing.Hour * 60 + beijing.Minute;
        return _days[(int)beijing.DayOfWeek] is { } range && minute >= range.start && minute < range.end;
    }

    // 开放时段结束时刻（UTC）：分钟 1440 以上顺延到次日 00:00
    public DateTimeOffset? OpenUntilUtc(DateTimeOffset now)
    {
        if (!IsOpen(now))
        {
            return null;
        }

        var beijing = now.ToOffset(_beijingOffset);
        var dayIndex = (int)beijing.DayOfWeek;
        var end = _days[dayIndex]!.Value.end;
        // Midnight of the current UTC+8 day; each chained day advances it by one.
        var window = new DateTimeOffset(beijing.Date, _beijingOffset);
        for (var step = 1; step <= _days.Length; step++)
        {
            // The window stops here if it ends before midnight or the next day is closed or starts
            // later than 0. For example, Friday [540, 1440] followed by Saturday [0, 600] yields
            // Saturday 10:00 UTC+8, which is 02:00 UTC. After seven chained days with no stop, the
            // result is null.
            if (end < 1440 || _days[(dayIndex + step) % _days.Length] is not { } nextRange || nextRange.start != 0)
            {
                return window.AddMinutes(end).ToUniversalTime();
            }

            window = window.AddDays(1);
            end = nextRange.end;
        }

        return null;
    }

    public (int start, int end)? GetDay(DayOfWeek day) => _days[(int)day];

    public static WeeklyAnalysisSchedule FromDays(IReadOnlyList<(int, int)?> days)
    {
        // Closed (null) days pass; open days need 0 <= start < end <= 1440.
        if (days.Count != 7 || days.Any(day => day is { } range && (range.Item1 < 0 || range.Item2 > 1440 || range.Item1 >= range.Item2)))
        {
            throw new InvalidDataException("分析时段必须包含七天，开放日的起止时间必须有效且开始早于结束。");
        }

        return new(days.ToArray());
    }

    public static WeeklyAnalysisSchedule Parse(string json)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // An exact count of seven, plus finding each of the seven keys, rejects extra,
            // misspelled or repeated keys.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object || root.EnumerateObject().Count() != _keys.Length)
            {
                throw InvalidSchedule();
            }

            var days = new (int start, int end)?[_keys.Length];
            for (var i = 0; i < days.Length; i++)
            {
                if (!root.TryGetProperty(_keys[i], out var day))
                {
                    throw InvalidSchedule();
                }

                if (day.ValueKind == System.Text.Json.JsonValueKind.Null)
                {
                    continue;
                }

                // TryGetInt32 also rejects fractional or out-of-range numbers; range checks are
                // left to FromDays.
                if (day.ValueKind != System.Text.Json.JsonValueKind.Array
                    || day.GetArrayLength() != 2
                    || day[0].ValueKind != System.Text.Json.JsonValueKind.Number
                    || !day[0].TryGetInt32(out var start)
                    || day[1].ValueKind != System.Text.Json.JsonValueKind.Number
                    || !day[1].TryGetInt32(out var end))
                {
                    throw InvalidSchedule();
                }

                days[i] = (start, end);
            }

            return FromDays(days);
        }
        catch (System.Text.Json.JsonException exception)
        {
            // Only malformed JSON is wrapped here. InvalidDataException from InvalidSchedule or
            // FromDays is not a JsonException, so it passes through unchanged.
            throw new InvalidDataException("分析时段配置格式无效。", exception);
        }
    }

    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            for (var i = 0; i < _days.Length; i++)
            {
                if (_days[i] is not { } range)
                {
                    writer.WriteNull(_keys[i]);
                    continue;
                }

                writer.WriteStartArray(_keys[i]);
                writer.WriteNumberValue(range.start);
                writer.WriteNumberValue(range.end);
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        // The output uses the same keys and shape that Parse accepts, so a schedule round-trips.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    public static string FormatMinute(int minute)
        => FormattableString.Invariant($"{minute / 60:00}:{minute % 60:00}");

    public static int? ParseMinute(string? text, bool allowEndOfDay)
    {
        // TimeOnly cannot parse hour 24, so the end-of-day form is special-cased and is only
        // allowed where a range end is expected.
        if (allowEndOfDay && text == "24:00")
        {
            return 1440;
        }

        // The length check requires two-digit fields, so "9:05" gives null.
        return text?.Length == 5
               && TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time.Hour * 60 + time.Minute
            : null;
    }

    private static InvalidDataException InvalidSchedule() => new("分析时段配置格式无效。");
}

public static class AnalysisScheduleMessages
{
    public const string Closed = "当前不在服务器分析时段，跳过本轮分析";
    public const string Unavailable = "服务器分析时段暂不可用，跳过本轮分析";
    public const string ErrorCode = "analysis_schedule_unavailable";
}
