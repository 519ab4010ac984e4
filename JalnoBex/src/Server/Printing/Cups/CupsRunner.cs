using System.Diagnostics;
using System.Text;

namespace JalnoBex.Server.Printing.Cups;

/// <summary>The outcome of one CUPS command.</summary>
public sealed record CupsResult(int ExitCode, string StdOut, string StdErr, bool TimedOut = false)
{
    /// <summary>
    /// A run that timed out counts as failed even if an exit code was read.
    /// </summary>
    public bool Ok => ExitCode == 0 && !TimedOut;
}

/// <summary>The CUPS command is not installed (or not where the server looks for it). Reported as-is.</summary>
public sealed class CupsToolMissingException : Exception
{
    public CupsToolMissingException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// The one way this program starts another process. Arguments are a list, set with <c>ProcessStartInfo.ArgumentList</c>:
/// .NET builds the quoted command line itself, so a printer name such as <c>Office "Duplex"; rm -rf /</c> reaches CUPS as a
/// single argument and cannot be split into several special meanings.
/// </summary>
public sealed class ProcessCupsRunner : ICupsRunner
{
    /// <summary>Where the CUPS client commands live (Debian, Ubuntu, Fedora and most other distributions).</summary>
    private static readonly string[] SearchDirectories = ["/usr/bin", "/bin", "/usr/local/bin", "/usr/sbin"];

    /// <summary>Output longer than this is cut off (a misbehaving driver must not fill the memory).</summary>
    private const int MaxOutputChars = 64 * 1024;

    /// <summary>
    /// The folders are searched in list order; the first one holding the command wins.
    /// </summary>
    private readonly IReadOnlyList<string> _directories;

    public ProcessCupsRunner() : this(SearchDirectories)
    {
    }

    public ProcessCupsRunner(IReadOnlyList<string> directories)
    {
        _directories = directories;
    }

    /// <summary>
    /// Returns the full path of the first existing file by that name, or null when no folder has
    /// it.
    /// </summary>
    public string? Locate(string tool)
    {
        foreach (string directory in _directories)
        {
            string candidate = Path.Combine(directory, tool);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    public async Task<CupsResult> RunAsync(
        string tool,
        IReadOnlyList<string> arguments,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // A missing command raises an exception instead of returning a result, so callers can tell
        // a missing CUPS client from a failed job.
        string path = Locate(tool)
            ?? throw new CupsToolMissingException(
                $"The CUPS command '{tool}' is not installed (install the CUPS client package, for example cups-client).");

        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            // CUPS reads its documents from files named on the command line; the job content is never placed here.
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        // The CUPS commands report errors in the language of the session; their output is matched against English text,
        // so the process always gets the English locale.
        info.Environment["LC_ALL"] = "C";
        info.Environment["LANG"] = "C";
        info.Environment.Remove("LANGUAGE");

        Process process;
        try
        {
            // Process.Start returning null and a start-up failure in the operating system are both
            // reported as a missing command.
            process = Process.Start(info)
                ?? throw new CupsToolMissingException($"The CUPS command '{tool}' could not be started.");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new CupsToolMissingException($"The CUPS command '{tool}' could not be started: {ex.Message}", ex);
        }

        using (process)
        {
            // No input goes to the program; an open pipe could make a command that asks a question wait for ever.
            process.StandardInput.Close();

            // Both output streams are read on their own, so a command that fills the standard error buffer cannot block.
            Task<string> stdout = ReadLimitedAsync(process.StandardOutput);
            Task<string> stderr = ReadLimitedAsync(process.StandardError);

            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout and the caller's token share one source, so either of them ends the
            // wait.
            deadline.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The process tree is killed before the outputs are awaited; otherwise the readers
                // would wait for a process that never ends.
                Kill(process);
                // Only the caller's token tells a server shutdown apart from a timeout, since the
                // deadline token is cancelled in both cases.
                if (ct.IsCancellationRequested)
                {
                    throw; // the server itself is stopping; let the caller cancel, do not report a job failure.
                }
                string partialOutput = await stdout.ConfigureAwait(false);
                string partialError = await stderr.ConfigureAwait(false);
                // A timed-out run reports exit code -1 with whatever output was read before the
                // kill.
                return new CupsResult(-1, partialOutput, partialError, TimedOut: true);
            }

            // WaitForExitAsync has completed here, so ExitCode is available without blocking.
            int code = process.ExitCode;
            string output = await stdout.ConfigureAwait(false);
            string error = await stderr.ConfigureAwait(false);
            return new CupsResult(code, output, error);
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            // A process that has already exited, or cannot be signalled, raises one of the caught
            // exceptions; the kill is best effort.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    private static async Task<string> ReadLimitedAsync(StreamReader reader)
    {
        var sb = new StringBuilder();
        char[] buffer = new char[4096];
        int read;
        // The stream is drained to the end even past the limit, so the child never blocks on a
        // full pipe.
        while ((read = await reader.ReadAsync(buffer, CancellationToken.None).ConfigureAwait(false)) > 0)
        {
            if (sb.Length < MaxOutputChars)
            {
                // Only the room left is appended: with 65,000 characters held and 4,096 read, 536
                // are kept.
                sb.Append(buffer, 0, Math.Min(read, MaxOutputChars - sb.Length));
            }
        }
        return sb.ToString();
    }
}
