namespace JalnoBex.Isolation;

using System;

/// <summary>
/// The engine rejected the job over something about the PDF itself — encrypted,
/// with no pages, or without the standard structure.
/// </summary>
internal sealed class PdfRejectedByEngineException : Exception
{
    /// <summary>Creates an exception with <paramref name="message"/>.</summary>
    public PdfRejectedByEngineException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
