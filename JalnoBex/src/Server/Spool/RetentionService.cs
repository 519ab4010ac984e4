/*
 * Runs the first sweep at startup and then one every six hours on the injected TimeProvider. Spool
 * and output purges share one try, so an error in the spool purge also skips that round's output
 * purge.
 */
using JalnoBex.Server.Printing;

namespace JalnoBex.Server.Spool;

/// <summary>Periodic sweep that purges old failed spool jobs and saved output files.</summary>
public sealed class RetentionService : BackgroundService
{
    private SpoolStore spool;
    private SaveToFolderSink sink;
    private TimeProvider time;
    private ILogger<RetentionService> log;
    public RetentionService(SpoolStore spool, SaveToFolderSink sink, TimeProvider time, ILogger<RetentionService> log)
    {
        this.spool = spool;
        this.sink = sink;
        this.time = time;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(TimeSpan.FromHours(6), time);
        // The do/while sweeps before the first wait; stopping the host cancels the wait and ends
        // the loop.
        do
        {
            try
            {
                int removedFailed = spool.PurgeFailed();
                int removedOut = sink.PurgeOld(time);
                if (removedFailed + removedOut > 0)
                {
                    log.LogInformation("Retention removed {Failed} failed spool and {Output} output files", removedFailed, removedOut);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and permission errors are logged and survived, so later ticks still
                // run; any other exception ends ExecuteAsync.
                log.LogWarning(ex, "Retention sweep failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
