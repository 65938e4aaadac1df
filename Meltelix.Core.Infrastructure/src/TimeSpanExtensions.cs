/*
 * Formats TimeSpan values as hour, minute and second strings, and converts counts of minutes and
 * seconds, rounding with ToRound to two decimals with midpoints away from zero.
 */
namespace Meltelix.Core.Infrastructure;

public static class TimeSpanExtensions
{
    public static string ToTotalHoursFormat(this TimeSpan time)
    {
        var totalSeconds = time.TotalSeconds;
        // 86399 is one second short of a day, so 1 d 2 h 3 m 4 s reaches this branch and prints
        // "26h 3m 4s", with days folded into hours. Negative spans fall through to the
        // seconds-only form.
        if (totalSeconds > 24 * 3600 - 1)
            return
                $"{time.Days * 24 + time.Hours}h {time.Minutes}m {time.Seconds}s";

        if (totalSeconds > 3600 - 1) return $"{time.Hours}h {time.Minutes}m {time.Seconds}s";

        if (totalSeconds > 60 - 1) return $"{time.Minutes}m {time.Seconds}s";

        return $"{time.Seconds}s";
    }

    public static string ToHoursAndMinutes(this TimeSpan time)
    {
        var totalSeconds = time.TotalSeconds;

        var hours = 0;
        var minutes = 0;

        // A seconds part over 30 rounds the minute up, carried into the hours, so 1 h 59 m 45 s
        // gives "2h 0m".
        if (totalSeconds > 24 * 3600 - 1)
        {
            hours = time.Days * 24 + time.Hours;
            minutes = time.Minutes + (time.Seconds > 30 ? 1 : 0);
        }
        else if (totalSeconds > 3600 - 1)
        {
            hours = time.Hours;
            minutes = time.Minutes + (time.Seconds > 30 ? 1 : 0);
        }
        else if (totalSeconds > 60 - 1)
        {
            hours = 0;
            minutes = time.Minutes + (time.Seconds > 30 ? 1 : 0);
        }

        // Spans of 59 s or less leave both values at zero and print "0h 0m".
        hours += minutes / 60;
        minutes %= 60;
        return $"{hours}h {minutes}m";
    }

    public static string ToTimeFormat(this TimeSpan time)
    {
        // Days are dropped, so 26 hours prints "2h 0m".
        return $"{time.Hours}h {time.Minutes}m";
    }

    public static double ToHourly(this int totalMinutes)
    {
        // The minutes become the digits after the decimal point rather than a fraction of an hour:
        // 135 gives "2.15", parsed to 2.15, and 125 gives "2.05".
        var hour = totalMinutes / 60;
        var minutes = (totalMinutes % 60d).ToRound();
        var formattedMinutes = minutes.ToString().PadLeft(2, '0');

        double.TryParse($"{hour}.{formattedMinutes}", out var value);
        return value;
    }

    public static string ToMinutesAndSecondsFormat(this TimeSpan time)
    {
        if (time.TotalSeconds > 60 - 1)
        {
            var minutes = time.Hours * 60 + time.Minutes;
            var seconds = time.Seconds;
            // Days are ignored, and 61 minutes or more prints as "60m 0s".
            if (minutes > 60)
            {
                minutes = 60;
                seconds = 0;
            }

            return $"{minutes}m {seconds}s";
        }

        return $"{time.Seconds}s";
    }

    public static double ToRound(this double valueToRound, int numberOfDecimals = 2)
    {
        return Math.Round(valueToRound, numberOfDecimals, MidpointRounding.AwayFromZero);
    }

    public static int ToMinutes(this int totalSeconds)
    {
        // The cast truncates after rounding, so 90 s gives 1.5 and then 1.
        return (int) (totalSeconds / 60.0).ToRound();
    }
}
