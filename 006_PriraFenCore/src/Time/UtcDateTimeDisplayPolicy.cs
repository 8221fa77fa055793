/*
 * Converts a DateTime into a target time zone, treating Unspecified values as UTC. The default
 * value is returned unchanged instead of being converted.
 */
namespace PriraFen.Core.Time;

public static class UtcDateTimeDisplayPolicy
{
    public static DateTime ConvertFromUtc(
        DateTime value,
        TimeZoneInfo targetTimeZone)
    {
        ArgumentNullException.ThrowIfNull(targetTimeZone);
        if (value == default)
        {
            return value;
        }

        // Local values are converted from the machine's own zone, not from UTC.
        if (value.Kind == DateTimeKind.Local)
        {
            return TimeZoneInfo.ConvertTime(value, targetTimeZone);
        }

        var utcTime = value.Kind == DateTimeKind.Utc
            ? value
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return TimeZoneInfo.ConvertTimeFromUtc(utcTime, targetTimeZone);
    }
}
