/*
 * Supplies the names of the printers currently installed.
 */
namespace JalnoBex.Server.Printing;

public interface IInstalledPrinters
{
    IReadOnlyCollection<string> Names();
}
