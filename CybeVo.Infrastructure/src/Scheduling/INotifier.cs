namespace CybeVo.Infrastructure.Scheduling;

/// <summary>
/// Out-of-band alerting channel for a failed job — lets the daemon warn the operator without a GUI polling.
/// The scheduler swallows a notifier's failures: it's called after the run record is saved, so a
/// notification problem can't disturb the job bookkeeping.
/// </summary>
public interface INotifier
{
    /// <summary>Announces that <paramref name="record"/> failed.</summary>
    void NotifyFailure(RunRecord record);
}
