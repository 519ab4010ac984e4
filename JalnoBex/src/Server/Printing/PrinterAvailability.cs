namespace JalnoBex.Server.Printing;

/// <summary>Whether a configured printer is installed on this machine now (<c>GET /api/printers?detail=1</c>).</summary>
public sealed class PrinterAvailability(IInstalledPrinters installed)
{
    public bool IsAvailable(string systemName) => installed.Names().Contains(systemName, StringComparer.OrdinalIgnoreCase);
}
