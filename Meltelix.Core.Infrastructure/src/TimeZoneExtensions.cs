/*
 * Converts DateTime values between UTC and zones that TimeZoneUtility resolves from an id and an
 * offset, after checking that the id is not blank.
 */
namespace Meltelix.Core.Infrastructure;

public static class TimeZoneExtensions
{
    public static DateTime ToTimeZone(this DateTime time, string timeZoneId, int timeZoneOffset = 0)
    {
        ThrowException.IfNullOrWhiteSpace(timeZoneId);
        var timeZone = TimeZoneUtility.GetTimeZoneInfo(timeZoneId, timeZoneOffset);
        return time.ToTimeZone(timeZone);
    }

    public static DateTime ToTimeZone(this DateTime time, TimeZoneInfo timeZone)
    {
        ThrowException.IfNull(timeZone);
        // The value is read as UTC; a value whose Kind is Local makes ConvertTimeFromUtc throw.
        return TimeZoneInfo.ConvertTimeFromUtc(time, timeZone);
    }

    public static DateTime CopyToAnotherTimeZoneUtc(this DateTime value, string newTimeZone, int timeZoneOffset)
    {
        ThrowException.IfNullOrWhiteSpace(newTimeZone);
        // Clearing the Kind lets ConvertTimeToUtc read the clock time as local to the target zone;
        // a Utc or Local kind would conflict with that zone and make the call throw.
        var timeToConvert = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        var timeZone = TimeZoneUtility.GetTimeZoneInfo(newTimeZone, timeZoneOffset);
        return TimeZoneInfo.ConvertTimeToUtc(timeToConvert, timeZone);
    }

    /// <summary>
    /// Reads the value as wall-clock time in the zone and returns it round-tripped through UTC.
    /// </summary>
    public static DateTime AsTimeZone(this DateTime value, string timeZone, int timeZoneOffset = 0)
    {
        ThrowException.IfNullOrWhiteSpace(timeZone);
        return DateTime
            .SpecifyKind(value, DateTimeKind.Unspecified)
            .CopyToAnotherTimeZoneUtc(timeZone, timeZoneOffset)
            .ToTimeZone(timeZone, timeZoneOffset);
    }
}
