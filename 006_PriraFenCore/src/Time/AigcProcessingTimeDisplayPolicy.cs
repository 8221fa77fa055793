/*
 * Formats values for display. A server timestamp is converted into the target time zone and
 * printed in a fixed year-to-second pattern. A second count is rendered with one of three
 * caller-supplied composite formats, chosen by its largest nonzero unit.
 */
using System.Globalization;

namespace PriraFen.Core.Time;

public static class AigcProcessingTimeDisplayPolicy
{
    private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    public static string FormatServerUtcTime(
        DateTime serverTime,
        TimeZoneInfo targetTimeZone,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(targetTimeZone);
        ArgumentNullException.ThrowIfNull(culture);
        // A default DateTime is returned as an empty string instead of being converted and printed
        // as year one.
        if (serverTime == default)
        {
            return string.Empty;
        }

        var convertedTime = UtcDateTimeDisplayPolicy.ConvertFromUtc(serverTime, targetTimeZone);
        return convertedTime.ToString(DateTimeFormat, culture);
    }

    public static string FormatDuration(
        int totalSeconds,
        string hoursMinutesSecondsFormat,
        string minutesSecondsFormat,
        string secondsFormat,
        CultureInfo culture)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hoursMinutesSecondsFormat);
        ArgumentException.ThrowIfNullOrWhiteSpace(minutesSecondsFormat);
        ArgumentException.ThrowIfNullOrWhiteSpace(secondsFormat);
        ArgumentNullException.ThrowIfNull(culture);
        // Negative counts clamp to zero. For example, 3725 seconds gives 1 hour, 2 minutes and 5
        // seconds for the first format. 125 seconds uses the second format with 2 and 5, and 45
        // uses the third format with 45.
        var safeSeconds = Math.Max(0, totalSeconds);
        var duration = TimeSpan.FromSeconds(safeSeconds);
        // TotalHours is used rather than Hours, so durations past a day keep counting hours: 90000
        // seconds gives 25.
        var hours = (int)duration.TotalHours;
        if (hours > 0)
        {
            return string.Format(culture, hoursMinutesSecondsFormat, hours, duration.Minutes, duration.Seconds);
        }

        if (duration.Minutes > 0)
        {
            return string.Format(culture, minutesSecondsFormat, duration.Minutes, duration.Seconds);
        }

        return string.Format(culture, secondsFormat, duration.Seconds);
    }
}
