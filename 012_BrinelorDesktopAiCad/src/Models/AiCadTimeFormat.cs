/*
 * Turns a timestamp into a culture-neutral structure in a given or local time zone: Today,
 * Yesterday or Earlier, plus HH:mm, month and day. It also formats bare clock times. The day kind
 * comes from comparing calendar dates in that zone, not from elapsed hours.
 */
using System.Globalization;

namespace Brinelor.Desktop.AiCad.Models;

/// <summary>
/// 时间相对化：只区分『今天』/『昨天』/『何月何日』+ 时间。
/// 只产结构，绝不返回文案串：各段落在 UI 层以宿主资源格式化，
/// 每种语言都拿得到自己的串。纯函数。
/// </summary>
public readonly record struct AiCadWhen(
    AiCadWhenKind Kind, string HourMinute, int Month, int Day);

public static class AiCadTimeFormat
{
    /// <summary>
    /// 当地钟面比计数更重要：23:50 与 00:10 只差 20 分钟，却是
    /// 『昨天』与『今天』两个不同身份。
    /// </summary>
    public static AiCadWhen Describe(
        DateTimeOffset at, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        // A null zone falls back to the machine's local time zone.
        zone ??= TimeZoneInfo.Local;
        var atLocal = TimeZoneInfo.ConvertTime(at, zone).DateTime;
        // Future timestamps give a negative day count and, like gaps of two or more days, are
        // classed as Earlier.
        var days = (TimeZoneInfo.ConvertTime(now, zone).Date - atLocal.Date).Days;
        var kind = days switch
        {
            0 => AiCadWhenKind.Today,
            1 => AiCadWhenKind.Yesterday,
            _ => AiCadWhenKind.Earlier
        };

        return new AiCadWhen(
            kind,
            atLocal.ToString("HH:mm", CultureInfo.InvariantCulture),
            atLocal.Month,
            atLocal.Day);
    }

    /// <summary>
    /// Same zone conversion as Describe, but without the day classification.
    /// </summary>
    public static string HourMinute(
        DateTimeOffset at, TimeZoneInfo? zone = null)
        => TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local)
            .ToString("HH:mm", CultureInfo.InvariantCulture);

    public static string HourMinuteSecond(
        DateTimeOffset at, TimeZoneInfo? zone = null)
        => TimeZoneInfo.ConvertTime(at, zone ?? TimeZoneInfo.Local)
            .ToString("HH:mm:ss", CultureInfo.InvariantCulture);
}

public enum AiCadWhenKind
{
    Today, Yesterday, Earlier
}
