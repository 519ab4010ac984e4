namespace JalnoBex.Isolation;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Threading;

/// <summary>
/// Talks to one worker process that renders in its place.
/// </summary>
/// <remarks>
/// One host <c>=</c> one process <c>=</c> one job. A host is used for a single PDF.
///
/// Every exchange has a timeout, there is a total budget for the whole job, and
/// cancelling the token kills the process — this is what guarantees a stuck or
/// malicious PDF cannot hold the calling thread or the worker forever.
/// </remarks>
internal sealed partial class PdfWorkerHost : IDisposable
{
    /// <summary>The largest PDF sent to a worker: 256 MiB.</summary>
    private const int MaxPdfSize = 256 * 1024 * 1024;

    /// <summary>The largest page count accepted from a worker.</summary>
    private const int MaxPages = 1_000_000;

    /// <summary>Bytes per pixel, BGRX.</summary>
    private const int BytesPerPixel = 4;

    /// <summary>
    /// One status byte precedes every answer; Rejected and Failed are followed by a message, Ok by
    /// the command's own body.
    /// </summary>
    private const byte StatusOk = 0;
    private const byte StatusRejected = 1;
    private const byte StatusFailed = 2;

    private readonly WorkerBudget _budget;
    private readonly Process _process;
    private readonly IWorkerLimits? _limits;
    private readonly Stream _toWorker;
    private readonly Stream _fromWorker;
    private readonly object _gate = new();

    /// <summary>
    /// Null until Open succeeds, so the calls before that are bounded only by their own timeout;
    /// Open then sets it to the job's total.
    /// </summary>
    private TimeSpan? _budgetLeft;
    /// <summary>
    /// Once set, every later Call throws this same instance, so a host that failed once is never
    /// used again.
    /// </summary>
    private PdfWorkerException? _failed;
    /// <summary>
    /// Written from the cancellation callback and read on the calling thread, hence the Interlocked
    /// write and the Volatile read.
    /// </summary>
    private int _timedOut;
    private bool _disposed;

    /// <summary>Starts a worker.</summary>
    /// <param name="command">How the worker process is started — see <see cref="WorkerCommand"/>.</param>
    /// <param name="budget">The limits; see <see cref="WorkerBudget.Default"/>.</param>
    public PdfWorkerHost(WorkerCommand command, WorkerBudget? budget = null)
        : this(command, budget, WorkerLimits.TryCreate)
    {
    }

    /// <summary>Starts a worker under the limits <paramref name="limitsFactory"/> creates.</summary>
    internal PdfWorkerHost(WorkerCommand command, WorkerBudget? budget, Func<long, IWorkerLimits?> limitsFactory)
    {
        _budget = budget ?? WorkerBudget.Default;

        var psi = new ProcessStartInfo(command.FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in command.Arguments)
        {
            psi.ArgumentList.Add(argument);
        }

        _process = new Process { StartInfo = psi };
        // Standard error is read and thrown away; if nothing read it, a worker writing much to it
        // could block on a full pipe.
        _process.ErrorDataReceived += static (_, _) => { };

        _process.Start();
        _process.BeginErrorReadLine();

        // The limits are applied only after Start, so the worker runs briefly without them;
        // TryAssign returning false just leaves LimitsApplied false.
        _limits = limitsFactory(_budget.MemoryLimitBytes);
        LimitsApplied = _limits?.TryAssign(_process) ?? false;

        // The raw streams are used because the protocol is binary; the text readers and writers
        // would change the bytes.
        _toWorker = _process.StandardInput.BaseStream;
        _fromWorker = _process.StandardOutput.BaseStream;
    }

    /// <summary>The worker process's process id.</summary>
    public int ProcessId => _process.Id;

    /// <summary>
    /// Whether the limits were applied to the worker process.
    /// </summary>
    public bool LimitsApplied { get; }

    /// <summary>Whether the worker process has ended.</summary>
    public bool HasExited
    {
        get
        {
            // Process.HasExited throws when no process is associated with the object; that counts
            // as exited here.
            try { return _process.HasExited; }
            catch (InvalidOperationException) { return true; }
        }
    }

    /// <summary>
    /// Sends <paramref name="pdf"/> to the worker and has it opened there: the
    /// handling of the bytes, the largest memory cost of a PDF, happens in the
    /// worker too and so runs under its memory limit.
    /// </summary>
    /// <returns>The number of pages.</returns>
    /// <exception cref="PdfWorkerException">
    /// The engine rejected this PDF (<see cref="WorkerFailure.Rejected"/>), or
    /// anything else went wrong: the PDF has an unusable size, the worker died,
    /// or it took too long.
    /// </exception>
    public int Open(byte[] pdf, CancellationToken ct = default)
    {
        // Zero bytes and anything above 256 MiB are reported as Rejected without starting an
        // exchange, so the worker stays usable.
        if (pdf.Length > MaxPdfSize || pdf.Length == 0)
        {
            throw new PdfWorkerException(WorkerFailure.Rejected, "The PDF has an unusable size.");
        }

        int pageCount = Call(_budget.OpenTimeout, ct, () =>
        {
            _toWorker.WriteByte((byte)'O');
            PdfWorkerProtocol.WriteInt32(_toWorker, pdf.Length);
            _toWorker.Write(pdf);
            _toWorker.Flush();

            ReadStatus();
            return PdfWorkerProtocol.ReadInt32(_fromWorker);
        });

        // A count outside 0 through 1,000,000 is treated as a broken worker, and the process is
        // killed.
        if (pageCount < 0 || pageCount > MaxPages)
        {
            throw Fail(WorkerFailure.Died, "The PDF engine returned an invalid answer.");
        }

        // A fixed amount to start with and more for each page, capped: a job that
        // really has that many pages still comes through, while a PDF that asks
        // for more is the one that gets cut short.
        var total = _budget.TotalBase + TimeSpan.FromTicks(_budget.PerPage.Ticks * pageCount);
        // With the defaults: 120 s + 3 s × 100 pages = 420 s; 200 pages would give 720 s, which is
        // capped to 600 s.
        if (total > _budget.TotalMax)
        {
            total = _budget.TotalMax;
        }

        // From here every Call is bounded by the smaller of its own timeout and what is left of
        // this total.
        _budgetLeft = total;
        return pageCount;
    }

    /// <summary>
    /// The size of a page, in points.
    /// </summary>
    /// <returns><c>widthPoints</c>, <c>heightPoints</c>.</returns>
    /// <exception cref="PdfWorkerException">The page could not be read, the worker stopped, or the budget ran out.</exception>
    public (float WidthPoints, float HeightPoints) PageSize(int page, CancellationToken ct = default)
        => Call(_budget.PageSizeTimeout, ct, () =>
        {
            _toWorker.WriteByte((byte)'S');
            PdfWorkerProtocol.WriteInt32(_toWorker, page);
            _toWorker.Flush();

            ReadStatus();
            float width = PdfWorkerProtocol.ReadSingle(_fromWorker);
            float height = PdfWorkerProtocol.ReadSingle(_fromWorker);
            return (width, height);
        });

    /// <summary>
    /// The pixel size the page would have at <paramref name="dpi"/> — what a
    /// later <see cref="Render"/> for the same page and DPI produces, without
    /// producing it.
    /// </summary>
    /// <exception cref="PdfWorkerException">The page could not be read, the worker stopped, or the budget ran out.</exception>
    public (int Width, int Height) Probe(int page, int dpi, CancellationToken ct = default)
        => Call(_budget.RenderTimeout, ct, () =>
        {
            _toWorker.WriteByte((byte)'P');
            PdfWorkerProtocol.WriteInt32(_toWorker, page);
            PdfWorkerProtocol.WriteInt32(_toWorker, dpi);
            _toWorker.Flush();

            ReadStatus();
            int width = PdfWorkerProtocol.ReadInt32(_fromWorker);
            int height = PdfWorkerProtocol.ReadInt32(_fromWorker);
            return (width, height);
        });

    /// <summary>
    /// Renders page <paramref name="page"/> at <paramref name="dpi"/> and copies
    /// it, in BGRX and rows top-to-bottom, into
    /// <paramref name="destination"/> — the caller's pinned pixel buffer.
    /// </summary>
    /// <exception cref="PdfWorkerException">The page could not be rendered or the worker stopped.</exception>
    public unsafe void Render(
        int page,
        int dpi,
        int expectedWidth,
        int expectedHeight,
        nint destination,
        long destinationLength,
        CancellationToken ct = default)
    {
        // Computed in long so that width × height × 4 cannot overflow; 10,000 × 10,000 × 4 =
        // 400,000,000 bytes.
        long length = (long)expectedWidth * expectedHeight * BytesPerPixel;
        // The int.MaxValue bound is needed because Span takes an int length; a wrong destination
        // throws ArgumentException before the worker is asked anything.
        if (destination == 0 || length <= 0 || length > destinationLength || length > int.MaxValue)
        {
            throw new ArgumentException("The destination is too small.", nameof(destination));
        }

        _ = Call(_budget.RenderTimeout, ct, () =>
        {
            _toWorker.WriteByte((byte)'R');
            PdfWorkerProtocol.WriteInt32(_toWorker, page);
            PdfWorkerProtocol.WriteInt32(_toWorker, dpi);
            _toWorker.Flush();

            ReadStatus();

            int width = PdfWorkerProtocol.ReadInt32(_fromWorker);
            int height = PdfWorkerProtocol.ReadInt32(_fromWorker);
            // The expected size is checked before the copy, because the copy writes length bytes
            // into the caller's buffer.
            if (width != expectedWidth || height != expectedHeight)
            {
                // A mismatch here would read past the end of the buffer below.
                throw new InvalidDataException("The worker rendered a page of a different size than asked.");
            }

            // ReadExactly throws EndOfStreamException if the worker dies partway, and Call turns
            // that into Died.
            _fromWorker.ReadExactly(new Span<byte>((void*)destination, (int)length));
            return 0;
        });
    }

    /// <summary>
    /// Reads the status byte the worker sends before every answer.
    /// </summary>
    /// <remarks>
    /// Must run right after the command is flushed, and <i>before</i> anything
    /// else reads from this one connection — the status and the body that
    /// follows it share a stream.
    /// </remarks>
    /// <exception cref="PdfWorkerException">The engine rejected the job or could not do the work.</exception>
    /// <exception cref="InvalidDataException">The worker sent something that is no valid status.</exception>
    private void ReadStatus()
    {
        // A return of -1 means the worker closed its output, which usually means the process has
        // died.
        int status = _fromWorker.ReadByte();
        if (status < 0)
        {
            throw new EndOfStreamException();
        }

        switch ((byte)status)
        {
            case StatusOk:
                return;

            case StatusRejected:
                throw new PdfWorkerException(WorkerFailure.Rejected, PdfWorkerProtocol.ReadMessage(_fromWorker));

            case StatusFailed:
                throw new PdfWorkerException(WorkerFailure.Died, PdfWorkerProtocol.ReadMessage(_fromWorker));

            default:
                throw new InvalidDataException("The worker sent an unknown status.");
        }
    }

    /// <summary>
    /// The one place an exchange with the worker happens, with everything the
    /// failure paths need around it:
    /// <list type="bullet">
    /// <item>Calls are serialized through a lock. The worker handles one request
    /// at a time — a second call only waits its turn instead of corrupting the
    /// exchange.</item>
    /// </list>
    /// The operation runs with a timeout and a kill on cancellation, and the
    /// whole job has a budget of its own. A rejection by the engine passes
    /// through as it is; any other failure means the worker is no longer
    /// answering, so the process is killed before anyone waits on it further,
    /// and the exception that comes out says what happened.
    /// </summary>
    private T Call<T>(TimeSpan opTimeout, CancellationToken ct, Func<T> body)
    {
        // A caller that is waiting here is not yet under its timer; the limit starts only once it
        // holds the lock.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            if (_failed is not null)
            {
                throw _failed;
            }

            ct.ThrowIfCancellationRequested();

            // Before Open, _budgetLeft is null, so only the per-call timeout applies.
            var budgetLeft = _budgetLeft ?? opTimeout;
            var limit = budgetLeft < opTimeout ? budgetLeft : opTimeout;
            if (limit <= TimeSpan.Zero)
            {
                throw Fail(WorkerFailure.TimedOut, TimeoutMessage(opTimeout), kill: true);
            }

            long started = Stopwatch.GetTimestamp();

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // CancelAfter and the caller's token both lead to the callback below, which kills the
            // process; the blocked read then fails and the catch reports the cause.
            linked.CancelAfter(limit);

            using var registration = linked.Token.Register(() =>
            {
                if (!ct.IsCancellationRequested)
                {
                    // Whether the caller's token or this one ended the call is
                    // what decides the message.
                    Interlocked.Exchange(ref _timedOut, 1);
                }

                Kill();
            });

            try
            {
                try
                {
                    return body();
                }
                finally
                {
                    // Time is charged even when the body throws, so a failed call still uses up
                    // the budget.
                    if (_budgetLeft is { } left)
                    {
                        _budgetLeft = left - Stopwatch.GetElapsedTime(started);
                    }
                }
            }
            catch (PdfWorkerException rejected) when (rejected.Failure == WorkerFailure.Rejected)
            {
                // The engine's verdict on the PDF, not a broken worker.
                throw;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or InvalidDataException or PdfWorkerException)
            {
                // A cancellation by the caller is reported as OperationCanceledException; _failed
                // is still set so that no later call uses this worker.
                if (ct.IsCancellationRequested)
                {
                    Kill();
                    _failed = new PdfWorkerException(WorkerFailure.Died, "The operation was cancelled.", ex);
                    throw new OperationCanceledException(ct);
                }

                // Here the timer ended the call, and the reported number is the limit that
                // actually applied, which may be the budget left rather than the full per-call
                // timeout.
                if (Volatile.Read(ref _timedOut) == 1)
                {
                    throw Fail(WorkerFailure.TimedOut, TimeoutMessage(limit), kill: true);
                }

                // A Died status from the worker keeps its own message, but the process is still
                // killed.
                if (ex is PdfWorkerException failure)
                {
                    throw Fail(failure.Failure, failure.Message, kill: true);
                }

                throw Fail(
                    WorkerFailure.Died,
                    "The PDF engine stopped while processing this PDF. It may need more memory than allowed, or the PDF is damaged.",
                    kill: true);
            }
        }
    }

    /// <summary>The message the user gets when the time or the budget ran out.</summary>
    private static string TimeoutMessage(TimeSpan limit)
        => $"The PDF took too long to process " +
           $"(more than {Math.Max(1, (int)Math.Round(limit.TotalSeconds))} s) and was stopped.";

    /// <summary>
    /// Turns a transport failure into the worker's exception and makes every
    /// later call on this instance fail the same way. A worker that did not
    /// answer cannot be trusted with the next request — it may still be in the
    /// middle of this one, or be gone — so no job uses a host after its first
    /// failure.
    /// </summary>
    private PdfWorkerException Fail(WorkerFailure failure, string message, bool kill = false)
    {
        if (kill)
        {
            Kill();
        }

        // The first failure wins; a later Fail returns the earlier exception rather than replacing
        // it.
        return _failed ??= new PdfWorkerException(failure, message);
    }

    /// <summary>
    /// Gives this host up on purpose once the job has failed elsewhere, and stops
    /// its process now.
    /// </summary>
    public void Abort()
    {
        // Runs outside the lock, so it does not wait for a running Call; the Kill makes that
        // call's read fail.
        if (_failed is null)
        {
            // What a later call on this instance reports.
            _failed = new PdfWorkerException(WorkerFailure.Died, "The print was given up on and its PDF engine was stopped.");
        }

        Kill();
    }

    /// <summary>Stops the worker process; safe to call repeatedly and if it is already gone.</summary>
    private void Kill()
    {
        try
        {
            if (!_process.HasExited)
            {
                // Kill is asynchronous and does not wait for the process to exit.
                _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // It stopped on its own between the check and the kill.
        }
    }
}
