namespace JalnoBex.Isolation;

/// <summary>The end of a host's life.</summary>
internal sealed partial class PdfWorkerHost
{
    /// <summary>
    /// Stops the worker if it still runs and releases its limits, pipes and process; safe to call
    /// more than once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Kill();
        _limits?.Dispose();
        _toWorker.Dispose();
        _fromWorker.Dispose();
        _process.Dispose();
    }
}
