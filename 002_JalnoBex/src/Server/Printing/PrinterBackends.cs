using System.Drawing.Printing;
using System.Runtime.Versioning;
using JalnoBex.Server.Config;
using JalnoBex.Server.Printing.Cups;

namespace JalnoBex.Server.Printing;

/// <summary>The printing backend of the platform: GDI+ printing on Windows, CUPS elsewhere.</summary>
internal static class PrinterBackends
{
    public static IInstalledPrinters InstalledPrinters() =>
        OperatingSystem.IsWindows() ? new WindowsPrinters() : new CupsPrinterList(new ProcessCupsRunner());

    /// <param name="submitTimeout">How long lp may take (CUPS only); the configuration's default when not given.</param>
    public static IPdfPrinter Printer(Func<PdfProbe?> probe, Func<TimeSpan>? submitTimeout = null) =>
        OperatingSystem.IsWindows()
            ? new PdfiumPrintDocumentPrinter(probe)
            : new CupsPrinter(new ProcessCupsRunner(), probe, submitTimeout ?? (() => new PrintingOptions().SubmitTimeout));

    [SupportedOSPlatform("windows")]
    private sealed class WindowsPrinters : IInstalledPrinters
    {
        public IReadOnlyCollection<string> Names() => PrinterSettings.InstalledPrinters.Cast<string>().ToList();
    }
}
