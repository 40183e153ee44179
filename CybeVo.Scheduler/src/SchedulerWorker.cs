/*
 * Runs a loop that, once a minute, works out from the installed licence and a cached revocation
 * answer whether backups may run, and if so hands the current time to a shared BackupScheduler and
 * logs each snapshot it returns. The revocation answer is fetched at most every fifteen minutes
 * and kept in _offReason, which picks the licence gate. A failed pass is logged and the loop
 * carries on, and cancellation ends it.
 */
using CybeVo.Core.Abstractions;
using CybeVo.Infrastructure.Licensing;
using CybeVo.Infrastructure.Scheduling;

/// <summary>
/// The background scheduler: every minute, run whatever backup jobs are due.
/// The scheduler is shared with the app (<see cref="BackupScheduler"/>); this
/// gives it a clock, a licence check and logging.
/// </summary>
internal sealed class SchedulerWorker : BackgroundService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);

    private readonly string _jobsFile;
    private readonly ILogger<SchedulerWorker> _log;
    private bool _loggedLicenseBlock;
    private string? _offReason;
    /// <summary>
    /// MinValue makes the first pass ask about revocation straight away.
    /// </summary>
    private DateTime _nextRevocationCheckUtc = DateTime.MinValue;

    public SchedulerWorker(string jobsFile, ILogger<SchedulerWorker> log)
    {
        _jobsFile = jobsFile;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var scheduler = new BackupScheduler(new JobStore(_jobsFile));
        _log.LogInformation("CybeVo scheduler started; jobs file: {JobsFile}", _jobsFile);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (DateTime.UtcNow >= _nextRevocationCheckUtc)
                {
                    // The next check time is set before the await, so a query that throws still
                    // waits fifteen minutes before it is tried again.
                    _nextRevocationCheckUtc = DateTime.UtcNow.AddMinutes(15);
                    var answer = await LicenseRevocation.AskInstalledAsync(null, stoppingToken);
                    // Any Active value other than false clears _offReason.
                    _offReason = answer.Active == false ? answer.Reason : null;
                }

                // Reason "abuse" maps to TurnedOff, and any other revocation reason maps to
                // Refunded.
                ILicenseGate licence = _offReason == null ? InstalledLicense.Load(null)
                    : _offReason == "abuse" ? InstalledLicense.TurnedOff()
                    : InstalledLicense.Refunded();

                if (!licence.CanBackup)
                {
                    // no licence — hold off, don't record a run; say so once
                    if (!_loggedLicenseBlock)
                    {
                        _log.LogWarning("{Message}", licence.Edition);
                        _loggedLicenseBlock = true;
                    }
                }
                else
                {
                    // Clearing the flag lets the warning be logged again if the licence blocks
                    // later.
                    _loggedLicenseBlock = false;
                    foreach (var result in scheduler.RunDue(DateTime.UtcNow))
                        _log.LogInformation("snapshot {SnapshotId} — {BytesStored:N0} bytes stored",
                            result.SnapshotId, result.BytesStored);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "scheduler pass failed");            // keep the service alive
            }

            // Cancellation during the delay leaves the loop without logging an error.
            try { await Task.Delay(PollInterval, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        _log.LogInformation("CybeVo scheduler stopping.");
    }
}
