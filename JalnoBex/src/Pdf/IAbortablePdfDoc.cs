namespace JalnoBex.Pdf;

/// <summary>
/// A document whose work can be stopped from another thread, e.g. on cancellation.
/// </summary>
internal interface IAbortablePdfDoc
{
    void Abort();
}
