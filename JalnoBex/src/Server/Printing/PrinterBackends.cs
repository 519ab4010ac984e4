using System.Drawing.Printing;
using System.Runtime.Versioning;
using JalnoBex.Server.Printing.Cups;

namespace JalnoBex.Server.Printing;

/// <summary>The printing backend of the platform: GDI+ printing on Windows, CUPS elsewhere.</summary>
internal static class PrinterBackends
{
    public static IInstalledPrinters InstalledPrinters() =>
        OperatingSystem.IsWindows() ? new WindowsPrinters() : new CupsPrinterList(new ProcessCupsRunner());

    /// <param name="submitTimeout">How long lp may take (CUPS only).</param>
    public static IPdfPrinter Printer(Func<PdfProbe?> probe, Func<TimeSpan> submitTimeout) =>
        OperatingSystem.IsWindows()
            ? new PdfiumPrintDocumentPrinter(probe)
            : new CupsPrinter(new ProcessCupsRunner(), probe, submitTimeout);

    [SupportedOSPlatform("windows")]
    private sealed class WindowsPrinters : IInstalledPrinters
    {
        public IReadOnlyCollection<string> Names() => PrinterSettings.InstalledPrinters.Cast<string>().ToList();
    }
}
