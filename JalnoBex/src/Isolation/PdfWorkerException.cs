namespace JalnoBex.Isolation;

using System;

/// <summary>
/// A failure of the worker that handles a PDF. <see cref="Failure"/> says what
/// kind; <see cref="WorkerFailure.Rejected"/> means the engine rejected the PDF itself.
/// </summary>
internal sealed class PdfWorkerException : Exception
{
    /// <param name="failure">What kind of failure happened.</param>
    /// <param name="message">The message the user gets.</param>
    /// <param name="inner">The technical cause, for the log only.</param>
    public PdfWorkerException(WorkerFailure failure, string message, Exception? inner = null)
        : base(message, inner)
    {
        // Rejected is what callers match on to tell a bad PDF from a broken worker; Call lets it
        // through without killing the process.
        Failure = failure;
    }

    /// <summary>What kind of failure this is.</summary>
    public WorkerFailure Failure { get; }
}
