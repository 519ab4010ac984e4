/*
 * Outcomes of checking a PDF: ok, not a PDF, truncated, or encrypted.
 */
namespace JalnoBex.Server.Security;

public enum PdfCheck
{
    Ok,
    NotPdf,
    Truncated,
    Encrypted,
}
