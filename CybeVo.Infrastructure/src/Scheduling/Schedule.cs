namespace CybeVo.Infrastructure.Scheduling;

/// <summary>The kind of work a scheduled job performs.</summary>
public enum JobKind
{
    /// <summary>Take a snapshot of a backup project (<c>backup run</c>).</summary>
    Backup,
    /// <summary>Run a saved sync preset (<c>sync preset run</c>).</summary>
    Sync,
}

/// <summary>How often/when a scheduled job fires.</summary>
public enum ScheduleKind
{
    /// <summary>Every <c>intervalMinutes</c>, counted from the last run.</summary>
    Interval,
    /// <summary>One hour after the last run.</summary>
    Hourly,
    /// <summary>Every day at <c>hh:mm</c> (local time).</summary>
    DailyAt,
    /// <summary>On each listed weekday, at <c>hh:mm</c> (local time).</summary>
    WeeklyOn,
}
