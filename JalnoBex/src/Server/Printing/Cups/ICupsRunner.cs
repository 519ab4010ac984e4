/*
 * Runs a named CUPS tool with arguments asynchronously, bounded by a timeout and a cancellation
 * token.
 */
namespace JalnoBex.Server.Printing.Cups;

public interface ICupsRunner
{
    Task<CupsResult> RunAsync(string tool, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct);
}
