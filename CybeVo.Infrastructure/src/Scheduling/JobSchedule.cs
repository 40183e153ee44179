using System;
using System.Collections.Generic;
using System.Linq;

namespace CybeVo.Infrastructure.Scheduling;

// When a job is due. Times are this machine's wall-clock time, because
// that is what the person who picked "2:00" meant. The instants the
// scheduler compares are still UTC underneath. The scheduler converts
// at the moment it evaluates, so a job saved before a timezone move
// keeps its house time.
//
// Kind decides which fields are read:
//   Interval  -> IntervalMinutes after the last run.
//   Hourly    -> one hour after the last run.
//   DailyAt   -> TimeOfDayMinutes, any day. The normal choice.
//   WeeklyOn  -> TimeOfDayMinutes on the days DaysMask names.
/// <summary>
/// The defaults match a job with no Schedule: an interval of 1440 minutes.
/// </summary>
public sealed record JobSchedule(
    ScheduleKind Kind = ScheduleKind.Interval,
    int IntervalMinutes = 1440,
    int TimeOfDayMinutes = 0,
    int DaysMask = 0)
{
    // Caveat shown wherever the hours of an Hourly preview appear.
    public const string HourlyPreviewNote =
        "The first run is the next time the service polls. " +
        "After that it runs one hour after the last run. " +
        "These hours are a preview, not a promise of :00.";

    // The interval is at least one minute.
    public static JobSchedule Interval(int minutes)
        => new(ScheduleKind.Interval, Math.Max(1, minutes), 0, 0);

    /// <summary>
    /// Hourly reads none of the stored fields. IsDue and NextRunUtc use a fixed hour.
    /// </summary>
    public static JobSchedule Hourly()
        => new(ScheduleKind.Hourly, 1440, 0, 0);

    public static JobSchedule DailyAt(int hour, int minute)
        => new(ScheduleKind.DailyAt, 1440, ToMinutes(hour, minute), 0);

    public static JobSchedule WeeklyOn(IEnumerable<DayOfWeek> days, int hour, int minute)
        => new(ScheduleKind.WeeklyOn, 1440, ToMinutes(hour, minute), Mask(days));

    /// <summary>
    /// Out-of-range input is clamped, not rejected: 25:70 becomes 23:59, which is 1439 minutes.
    /// </summary>
    private static int ToMinutes(int hour, int minute)
        => Math.Clamp(hour, 0, 23) * 60 + Math.Clamp(minute, 0, 59);

    /// <summary>
    /// Example: Monday and Wednesday give 2 | 8 = 10. Duplicates set the same bit once. No days
    /// gives 0, so no day is selected.
    /// </summary>
    public static int Mask(IEnumerable<DayOfWeek> days)
        // Bit 0 is Sunday. 127 is every day, 62 is Mon-Fri.
        => days.Aggregate(0, (m, d) => m | (1 << (int)d));

    private bool DaySelected(DayOfWeek day)
        => (DaysMask & (1 << (int)day)) != 0;

    // One line for the job list and the Home card.
    public string Describe()
    {
        var at = Clock(TimeOfDayMinutes);
        return Kind switch
        {
            ScheduleKind.Interval => $"Every {Math.Max(1, IntervalMinutes)} min",
            ScheduleKind.Hourly   => "Hourly",
            ScheduleKind.DailyAt  => $"Daily at {at}",
            ScheduleKind.WeeklyOn => $"Weekly on {WeekdayList()} at {at}",
            _ => $"Every {Math.Max(1, IntervalMinutes)} min",
        };
    }

    /// <summary>
    /// Local times this schedule runs at on the given day. Interval
    /// schedules list none.
    /// </summary>
    public IReadOnlyList<TimeOnly> PreviewLocalTimes(DateOnly day)
    {
        // Only WeeklyOn looks at the day. The Hourly list is a preview of every :00 (see
        // HourlyPreviewNote).
        return Kind switch
        {
            ScheduleKind.Hourly => Enumerable.Range(0, 24).Select(hour => new TimeOnly(hour, 0)).ToArray(),
            ScheduleKind.DailyAt => new[] { ClockTime(TimeOfDayMinutes) },
            ScheduleKind.WeeklyOn when DaySelected(day.DayOfWeek)
                => new[] { ClockTime(TimeOfDayMinutes) },
            _ => Array.Empty<TimeOnly>(),
        };
    }

    /// <summary>
    /// Expects 0..1439, the range ToMinutes produces.
    /// </summary>
    private static TimeOnly ClockTime(int minutes)
        => new(minutes / 60, minutes % 60);

    private static string Clock(int minutes) => LocalClock.TimeOfDay(minutes);

    private string WeekdayList()
    {
        // Follows .NET's numbering, which starts on Sunday.
        var names = new List<string>();
        for (var d = 0; d < 7; d++)
            if (DaySelected((DayOfWeek)d)) names.Add(DayNames[d]);
        return names.Count == 0 ? "no days" : string.Join(", ", names);
    }

    private static readonly string[] DayNames = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    // All timestamps involved are UTC. And the caller supplies "now"
    // so tests don't have to mess with wall clocks.
    //
    // An Interval or Hourly job that has never run is due at once.
    // Daily and weekly jobs are due once their slot on today's local
    // date has passed and no run has happened since that slot.
    public bool IsDue(DateTime? lastRunUtc, DateTime nowUtc)
    {
        switch (Kind)
        {
            case ScheduleKind.Interval:
                if (lastRunUtc is null) return true;
                // The clamp is repeated here, so a deserialized IntervalMinutes of 0 or less still
                // waits one minute.
                var nextInterval = lastRunUtc.Value.AddMinutes(Math.Max(1, IntervalMinutes));
                return nowUtc >= nextInterval;
            case ScheduleKind.Hourly:
                if (lastRunUtc is null) return true;
                // The hour counts from the last run, not the clock hour. A run at 10:00:40 is next
                // due from 11:00:40.
                var next = lastRunUtc.Value.AddHours(1);
                return nowUtc >= next;
            case ScheduleKind.DailyAt:
            case ScheduleKind.WeeklyOn:
                var at = TodaySlotUtc(nowUtc);
                if (at is null) return false;                       // not this day
                // Before today's slot the job is not due, even if yesterday's slot was missed. The
                // missed run happens once today's slot passes.
                if (nowUtc < at.Value) return false;
                // Example: slot 02:00, last run yesterday at 02:00:30. The job is due from 02:00
                // today because the last run is earlier than the slot. A run at or after the slot
                // blocks the rest of the day.
                return lastRunUtc is null || lastRunUtc.Value < at.Value;
            default:
                return false;
        }
    }

    public DateTime NextRunUtc(DateTime? lastRunUtc, DateTime nowUtc)
    {
        switch (Kind)
        {
            case ScheduleKind.Interval:
                return lastRunUtc is null
                    ? nowUtc
                    : lastRunUtc.Value.AddMinutes(Math.Max(1, IntervalMinutes));
            case ScheduleKind.Hourly:
                return lastRunUtc is null
                    ? nowUtc
                    : lastRunUtc.Value.AddHours(1);
            case ScheduleKind.DailyAt:
            case ScheduleKind.WeeklyOn:
                // A job that is due now reports now as its next run.
                if (IsDue(lastRunUtc, nowUtc)) return nowUtc;
                var local = nowUtc.ToLocalTime();
                // Going up to 8 days covers a single-weekday mask whose slot today has passed; the
                // next one is at d = 7.
                for (var d = 0; d <= 8; d++)   // today first, then up to a week
                {
                    var day = local.Date.AddDays(d);
                    if (Kind == ScheduleKind.WeeklyOn && !DaySelected(day.DayOfWeek)) continue;
                    var candidate = day.AddMinutes(TimeOfDayMinutes).ToUniversalTime();
                    if (candidate <= nowUtc) continue;
                    // A slot the job already ran at or after is skipped.
                    if (lastRunUtc is null || lastRunUtc.Value < candidate) return candidate;
                }
                return nowUtc;   // no slot found (an empty day mask)
            default:
                return nowUtc;
        }
    }

    // The slot on today's local date, as UTC, or null if today is not
    // a run day.
    private DateTime? TodaySlotUtc(DateTime nowUtc)
    {
        // The conversion uses the machine's current zone each time it is evaluated, so the slot
        // follows a zone change.
        var local = nowUtc.ToLocalTime();
        if (Kind == ScheduleKind.WeeklyOn && !DaySelected(local.DayOfWeek)) return null;
        var slot = local.Date.AddMinutes(TimeOfDayMinutes);
        return slot.ToUniversalTime();
    }
}
