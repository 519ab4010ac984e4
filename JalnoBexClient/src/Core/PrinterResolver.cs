using JalnoBex.Protocol;

namespace JalnoBex.Client.Core;

/// <summary>Turns the printer a document asks for into the printer that will actually be used.</summary>
public static class PrinterResolver
{
    /// <summary>The document's hint wins, then this installation's default, then the Windows default.</summary>
    public static PrinterChoice Resolve(
        PrintHints hints, ClientSettings settings, IReadOnlyList<string> installed,
        string? windowsDefault)
    {
        // An empty hint counts as no hint, so the installation default is tried next.
        string? wanted = hints.Printer();
        if (string.IsNullOrEmpty(wanted))
            wanted = string.IsNullOrEmpty(settings.DefaultPrinter) ? null : settings.DefaultPrinter;
        if (wanted is null)
            wanted = windowsDefault;

        // An empty Windows default ends here with a failure rather than a lookup for an empty
        // name.
        if (string.IsNullOrEmpty(wanted))
            return PrinterChoice.Fail("No printer was specified and no default printer is configured.");

        // Names are matched without regard to case, and the installed spelling is what gets
        // returned and printed to.
        string? found = installed.FirstOrDefault(p => string.Equals(p, wanted, StringComparison.OrdinalIgnoreCase));
        if (found is null)
            return PrinterChoice.Fail($"Printer '{wanted}' is not installed on this computer.");
        // The allow-list is checked against the installed name, after the printer is known to
        // exist.
        if (!IsAllowed(found, settings))
            return PrinterChoice.Fail($"Printer '{found}' is not in the list of allowed printers.");

        return PrinterChoice.Ok(found);
    }

    /// <summary>An empty list means every installed printer is allowed.</summary>
    public static bool IsAllowed(string printer, ClientSettings settings)
        => settings.AllowedPrinters.Count == 0
           || settings.AllowedPrinters.Contains(printer, StringComparer.OrdinalIgnoreCase);
}
