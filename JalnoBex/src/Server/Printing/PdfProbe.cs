using JalnoBex.Isolation;
using JalnoBex.Pdf;
using JalnoBex.Server.Config;

namespace JalnoBex.Server.Printing;

/// <summary>
/// Server-side adapter over <see cref="PdfWorkerHost"/>: owns one worker process for the attempt.
/// A <see cref="PdfWorkerException"/> becomes the app's rejection type on the spot; infrastructure
/// trouble (cannot spawn) stays retryable.
/// </summary>
internal sealed class PdfProbe
{
    private readonly WorkerCommand _command;
    private readonly WorkerBudget _budget;
    private readonly Action<string>? _warn;
    private readonly Func<long, IWorkerLimits?> _limitsFactory;

    public PdfProbe(WorkerCommand command, WorkerBudget budget, Action<string>? warn = null)
        : this(command, budget, warn, WorkerLimits.TryCreate) { }

    internal PdfProbe(WorkerCommand command, WorkerBudget budget, Action<string>? warn, Func<long, IWorkerLimits?> limitsFactory)
    {
        _command = command;
        _budget = budget;
        _warn = warn;
        _limitsFactory = limitsFactory;
    }

    /// <summary>
    /// null when the operator turned the check off; otherwise the budget is built from
    /// the configured page timeout and memory limit.
    /// </summary>
    public static PdfProbe? From(PrintingOptions options, Action<string>? warn = null)
    {
        if (!options.PdfCheckEnabled) return null;
        var page = options.PdfCheckPageTimeout;
        // The startup and page limits equal the configured page timeout; one request may take up
        // to twice that.
        var budget = new WorkerBudget(
            OpenTimeout: page,
            PageSizeTimeout: page,
            RenderTimeout: page,
            TotalBase: TimeSpan.FromTicks(page.Ticks * 2),
            PerPage: TimeSpan.FromSeconds(3),
            TotalMax: TimeSpan.FromMinutes(10),
            MemoryLimitBytes: options.PdfCheckMemoryMb * 1024L * 1024L);
        return new PdfProbe(WorkerCommand.ForCurrentProcess(), budget, warn);
    }

    /// <summary>
    /// Reported when the worker starts without its memory limit; the time limit still applies.
    /// </summary>
    internal const string NoLimitsWarning =
        "The PDF check process runs without its memory limit: the system refused it or has no mechanism for it. Only the time limit applies.";

    /// <exception cref="PdfRejectedException"/>
    public void Verify(byte[] pdf, int maxPages, int maxDpi, CancellationToken ct)
    {
        PdfWorkerHost? host = null;
        try
        {
            host = new PdfWorkerHost(_command, _budget, _limitsFactory);
            // A missing memory limit only warns; the check still runs under its time limit.
            if (!host.LimitsApplied) _warn?.Invoke(NoLimitsWarning);
            var count = host.Open(pdf, ct);
            // Same page limit as the in-process check, so a document is rejected before the
            // renderer in this process parses it.
            if (count < 1 || count > maxPages)
                throw new PdfRejectedException($"The PDF has {count} pages; the limit is {maxPages}.", null);
            for (var i = 0; i < count; i++)
            {
                var (w, h) = host.PageSize(i, ct);
                // The pixel size is checked before the worker renders, so an oversized page is
                // rejected without rendering it.
                try { RenderGuard.PixelSize(new System.Drawing.SizeF(w, h), Math.Clamp(maxDpi, 36, 1200)); }
                catch (PdfRejectedException ex) { throw new PdfRejectedException($"Page {i + 1}: {ex.Message}", ex); }
                host.Probe(i, Math.Clamp(maxDpi, 36, 1200), ct);
            }
        }
        catch (PdfWorkerException ex)
        {
            // A worker failure means the PDF is bad, so it is not retried.
            throw new PdfRejectedException(ex.Message, ex);
        }
        // The worker process could not be started: retryable.
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            throw new PrintFailedException("The PDF check process could not be started: " + ex.Message, true, ex);
        }
        finally
        {
            // host stays null when the constructor threw, so there is nothing to dispose then.
            host?.Dispose();
        }
    }
}
