namespace JalnoBex.Server.Printing.Cups;

/// <summary>The CUPS queues this account sees, from <c>lpstat -e</c>; none when CUPS is missing or not answering.</summary>
public sealed class CupsPrinterList(ICupsRunner runner) : IInstalledPrinters
{
    public IReadOnlyCollection<string> Names()
    {
        try
        {
            var result = runner.RunAsync("lpstat", ["-e"], TimeSpan.FromSeconds(10), CancellationToken.None)
                .GetAwaiter().GetResult();
            return result.Ok
                ? result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : [];
        }
        catch (CupsToolMissingException)
        {
            return [];
        }
    }
}
