using System.Diagnostics;

namespace JalnoBex.Client.Core;

/// <summary>
/// Which processes are running instances of the client, so a claim can be recognised as belonging to another live printer.
/// </summary>
public static class ClientProcesses
{
    public static string ProcessName { get; } =
        typeof(ClientProcesses).Assembly.GetName().Name!;

    /// <summary>
    /// Whether a pid is a running instance of the client. When the process list cannot be read, the pid counts as
    /// running, which leaves a claim in place rather than taking over a live process's work.
    /// </summary>
    public static bool IsRunningClient(int pid)
    {
        if (pid <= 0) return false;
        // The own pid is always running, without reading the process list.
        if (pid == Environment.ProcessId) return true;
        try
        {
            var processes = Process.GetProcessesByName(ProcessName);
            try
            {
                return processes.Any(p => p.Id == pid);
            }
            finally
            {
                // Every Process object returned is disposed, not only the one that matched.
                foreach (var process in processes) process.Dispose();
            }
        }
        catch (Exception)
        {
            // A failure counts as running, so a claim is never taken from a live process by
            // mistake.
            return true;
        }
    }
}
