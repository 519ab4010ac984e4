using System.Drawing.Printing;

namespace JalnoBex.Client.Printing;

/// <summary>
/// The real, on-this-machine answer to "which printers exist and which does Windows call
/// default". Read fresh on every call, so a cached list is never taken for the whole truth.
/// Answers with the printer's OWN name rather than the .NET wrapper type — PdfiumPrinter opens
/// by that name, and resolving by a different string is how "installed" and "openable" come apart.
/// </summary>
public sealed class WindowsPrinterCatalog : JalnoBex.Client.Core.IPrinterCatalog
{
    /// <summary>
    /// Names come back in the order the system enumerates them, as the strings PdfiumPrinter
    /// opens by.
    /// </summary>
    public IReadOnlyList<string> Installed() =>
        PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    public string? WindowsDefault()
    {
        using var doc = new PrintDocument();
        // When no default printer exists, the settings are invalid and null is returned instead of
        // a name that cannot be opened.
        return doc.PrinterSettings.IsValid ? doc.PrinterSettings.PrinterName : null;
    }
}
