using JalnoBex.Server.Config;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Printing;

/// <summary>Maps the cloud's queue names to the configured printers.</summary>
public sealed class PrinterRegistry(IOptionsMonitor<LocalPrintOptions> options, IInstalledPrinters installed)
{
    /// <summary>Name parts of printers that make a file or a message instead of paper.</summary>
    private static readonly string[] VirtualMarks = ["PDF", "XPS", "OneNote", "Fax", "Document Writer"];

    /// <summary>
    /// The enabled printer for a queue name (case-insensitive), or null when unknown. With
    /// <see cref="PrintingOptions.AllowDirectSystemNames"/> an installed system name resolves too.
    /// </summary>
    public PrinterOptions? Resolve(string queue)
    {
        var current = options.CurrentValue;
        var direct = current.Printing.AllowDirectSystemNames;
        // A system name addressed directly keeps the settings (and the Enabled switch) of its configured entry.
        var configured = current.Printers.FirstOrDefault(p => string.Equals(p.Queue, queue, StringComparison.OrdinalIgnoreCase))
            ?? (direct ? current.Printers.FirstOrDefault(p => string.Equals(p.SystemName, queue, StringComparison.OrdinalIgnoreCase)) : null);
        if (configured is not null) return configured.Enabled ? configured : null;
        return direct && installed.Names().Contains(queue, StringComparer.OrdinalIgnoreCase)
            ? new PrinterOptions { Queue = queue, SystemName = queue }
            : null;
    }

    public static bool IsVirtual(string name) =>
        VirtualMarks.Any(mark => name.Contains(mark, StringComparison.OrdinalIgnoreCase));
}
