/*
 * Renders times as 12-hour text with AM/PM: Format shifts an instant to local time, treating any
 * non-Local kind as UTC; TimeOfDay labels a minute count.
 */
using System.Globalization;

namespace CybeVo.Infrastructure;
public static class LocalClock
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static string Format(DateTime instant)
    {
        var local = instant.Kind == DateTimeKind.Local ? instant : DateTime.SpecifyKind(instant, DateTimeKind.Utc).ToLocalTime();
        return local.ToString("yyyy-MM-dd h:mm tt", Invariant);
    }

    public static string TimeOfDay(int minutesPastMidnight)
    {
        // Clamps to one day, so -5 gives 12:00 AM and 1500 gives 11:59 PM.
        var m = Math.Clamp(minutesPastMidnight, 0, 1439);
        int hour24 = m / 60, minute = m % 60;
        int hour12 = hour24 % 12; if (hour12 == 0) hour12 = 12;
        string period = hour24 < 12 ? "AM" : "PM";
        return $"{hour12}:{minute:00} {period}";
    }
}
