/*
 * Prints a PDF file by path, with a job name, printer options, a page cap and an optional
 * watermark, returning an integer.
 */
using JalnoBex.Server.Config;

namespace JalnoBex.Server.Printing;

public interface IPdfPrinter
{
    Task<int> PrintAsync(string pdfPath, string jobName, PrinterOptions printer, int maxPages, CancellationToken ct, string? watermark = null);
}
