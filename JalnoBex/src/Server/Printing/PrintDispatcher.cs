using System.Collections.Concurrent;
using System.Threading.Channels;
using JalnoBex.Pdf;
using JalnoBex.Server.Config;
using JalnoBex.Server.Spool;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Printing;

/// <summary>
/// The print queue: one worker per printer prints its spooled jobs in order, retries transient
/// failures, stops using a printer that keeps failing, and resumes pending jobs after a restart.
/// </summary>
public sealed class PrintDispatcher(
    SpoolStore spool,
    IPdfPrinter printer,
    PrinterRegistry registry,
    IOptionsMonitor<LocalPrintOptions> options,
    IHostApplicationLifetime lifetime,
    TimeProvider time,
    ILogger<PrintDispatcher> log) : IHostedService
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Worker> _workers = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, string> _states = new();
    /// <summary>Finished job ids, oldest first: their states are kept for IdempotencyCapacity jobs.</summary>
    private readonly ConcurrentQueue<string> _finished = new();
    /// <summary>Cancelled when the host's stop timeout runs out, which ends a print still running.</summary>
    private readonly CancellationTokenSource _abort = new();

    public bool IsDraining => lifetime.ApplicationStopping.IsCancellationRequested;

    /// <summary>
    /// One task per job, in order; null when a printer would hold more than MaxQueuePerPrinter jobs.
    /// A job that does not print before the server stops fails with <see cref="DrainingException"/> and stays spooled.
    /// </summary>
    /// <exception cref="DrainingException">The server is stopping.</exception>
    public IReadOnlyList<Task<PrintOutcome>>? EnqueueBatch(List<PrintJob> jobs)
    {
        if (IsDraining) throw new DrainingException();
        var max = options.CurrentValue.Limits.MaxQueuePerPrinter;
        lock (_gate)
        {
            if (jobs.GroupBy(j => j.Printer.SystemName, StringComparer.OrdinalIgnoreCase)
                    .Any(g => WorkerFor(g.Key).Active + g.Count() > max))
                return null;
            return jobs.Select(Enqueue).ToList();
        }
    }

    /// <summary>"queued", "printing", "printed" or "failed"; null for a job this server does not know.</summary>
    public string? StatusOf(string jobId) => _states.GetValueOrDefault(jobId);

    /// <summary>Resumes the Pending jobs of the spool, oldest first.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var meta in spool.ReadAll().OrderBy(m => m.CreatedUtc))
        {
            if (meta.Status == SpoolStatus.Failed)
                Finish(meta.JobId, "failed");
            else if (registry.Resolve(meta.Queue) is { } target)
                lock (_gate) _ = Enqueue(new PrintJob(meta, target));
            else
            {
                await spool.FailAsync(meta, $"The queue '{meta.Queue}' is no longer configured.");
                Finish(meta.JobId, "failed");
            }
        }
    }

    /// <summary>Lets the running prints finish (until the host's stop timeout); queued jobs stay spooled.</summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        Task[] loops;
        lock (_gate)
        {
            foreach (var worker in _workers.Values) worker.Queue.Writer.TryComplete();
            loops = [.. _workers.Values.Select(w => w.Loop)];
        }
        using var abort = cancellationToken.Register(_abort.Cancel);
        await Task.WhenAll(loops);
    }

    /// <summary>Caller holds <see cref="_gate"/>.</summary>
    private Worker WorkerFor(string systemName)
    {
        if (!_workers.TryGetValue(systemName, out var worker))
        {
            _workers[systemName] = worker = new Worker();
            worker.Loop = Task.Run(() => RunAsync(worker));
        }
        return worker;
    }

    /// <summary>Caller holds <see cref="_gate"/>.</summary>
    private Task<PrintOutcome> Enqueue(PrintJob job)
    {
        var entry = new Entry(job, new TaskCompletionSource<PrintOutcome>(TaskCreationOptions.RunContinuationsAsynchronously));
        var worker = WorkerFor(job.Printer.SystemName);
        // The queue is closed once the server stops.
        if (!worker.Queue.Writer.TryWrite(entry)) throw new DrainingException();
        worker.Active++;
        _states[job.Meta.JobId] = "queued";
        return entry.Done.Task;
    }

    private async Task RunAsync(Worker worker)
    {
        await foreach (var entry in worker.Queue.Reader.ReadAllAsync())
        {
            try { entry.Done.TrySetResult(await PrintAsync(worker, entry.Job)); }
            catch (Exception ex) { entry.Done.TrySetException(ex); }
            finally { lock (_gate) worker.Active--; }
        }
    }

    private async Task<PrintOutcome> PrintAsync(Worker worker, PrintJob job)
    {
        var meta = job.Meta;
        var id = meta.JobId;
        var printing = options.CurrentValue.Printing;
        while (true)
        {
            // Left Pending in the spool: it prints after the restart.
            if (IsDraining) throw new DrainingException();
            if (worker.Failures >= printing.PoisonJobLimit)
            {
                var poisoned = new PrintFailedException(
                    $"The printer '{job.Printer.SystemName}' is out of use after {worker.Failures} failed jobs; restart the server once it is repaired.",
                    retryable: false);
                await spool.FailAsync(meta, poisoned.Message);
                Finish(id, "failed");
                throw poisoned;
            }

            _states[id] = "printing";
            meta = await spool.MarkAttemptAsync(meta);
            try
            {
                var pages = await printer.PrintAsync(spool.PdfPath(id), meta.Name, job.Printer,
                    options.CurrentValue.Limits.MaxPages, _abort.Token, meta.Watermark);
                spool.Complete(id);
                worker.Failures = 0;
                Finish(id, "printed");
                return new PrintOutcome(id, "printed", pages);
            }
            catch (OperationCanceledException) when (_abort.IsCancellationRequested)
            {
                _states[id] = "queued";
                throw new DrainingException();
            }
            catch (PrintFailedException ex) when (ex.Retryable && meta.Attempts < printing.MaxAttempts)
            {
                log.LogWarning("Job {JobId} attempt {Attempt} failed, retrying: {Error}", id, meta.Attempts, ex.Message);
                _states[id] = "queued";
                var delays = printing.RetryDelays;
                var delay = delays.Length == 0 ? TimeSpan.FromSeconds(5) : delays[Math.Min(meta.Attempts, delays.Length) - 1];
                // Stopping ends the wait early; the job then stays spooled.
                await Task.Delay(delay, time, lifetime.ApplicationStopping).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
            catch (Exception ex)
            {
                // A bad document is not the printer's fault.
                if (ex is not PdfRejectedException && ++worker.Failures == printing.PoisonJobLimit)
                    log.LogError("Printer {Printer} is out of use after {Failures} failed jobs", job.Printer.SystemName, worker.Failures);
                log.LogWarning(ex, "Job {JobId} failed", id);
                await spool.FailAsync(meta, ex.Message);
                Finish(id, "failed");
                throw;
            }
        }
    }

    private void Finish(string id, string state)
    {
        _states[id] = state;
        _finished.Enqueue(id);
        while (_finished.Count > options.CurrentValue.Limits.IdempotencyCapacity && _finished.TryDequeue(out var old))
            _states.TryRemove(old, out _);
    }

    private sealed record Entry(PrintJob Job, TaskCompletionSource<PrintOutcome> Done);

    private sealed class Worker
    {
        public Channel<Entry> Queue { get; } = Channel.CreateUnbounded<Entry>(new UnboundedChannelOptions { SingleReader = true });
        public Task Loop { get; set; } = Task.CompletedTask;
        /// <summary>Queued and printing jobs; under the dispatcher's gate.</summary>
        public int Active { get; set; }
        /// <summary>Failed jobs in a row; read and written by the worker's loop only.</summary>
        public int Failures { get; set; }
    }
}
