namespace JalnoBex.Isolation;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JalnoBex.Core;

/// <summary>
/// The limits of a worker on Linux, set on the worker process with
/// <c>prlimit(2)</c>: core dumps off, and the data size capped when a memory
/// limit is given.
/// </summary>
/// <remarks>
/// A missing library or entry point and a refused call all mean the same thing
/// here: the limits were not applied.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LinuxProcessLimits : IWorkerLimits
{
    /// <summary>
    /// <c>prlimit(2)</c> from glibc's <c>libc.so.6</c>; where that library is
    /// missing, the plain <c>libc</c> name is tried instead.
    /// </summary>
    [DllImport("libc.so.6", EntryPoint = "prlimit", SetLastError = true)]
    private static extern unsafe int PrlimitGlibc(int pid, int resource, RLimit* newLimit, RLimit* oldLimit);

    /// <summary>
    /// Fallback name for systems where libc.so.6 cannot be loaded.
    /// </summary>
    [DllImport("libc", EntryPoint = "prlimit", SetLastError = true)]
    private static extern unsafe int PrlimitPlain(int pid, int resource, RLimit* newLimit, RLimit* oldLimit);

    private readonly long _memoryLimitBytes;

    private LinuxProcessLimits(long memoryLimitBytes)
    {
        _memoryLimitBytes = memoryLimitBytes;
    }

    /// <returns>The limits; whether they can be set shows only in <see cref="TryAssign"/>.</returns>
    /// <param name="memoryLimitBytes">The cap to set; zero or negative sets none.</param>
    public static LinuxProcessLimits TryCreate(long memoryLimitBytes)
    {
        // Nothing to probe up front: which flavor of the call exists only shows
        // at the first call.
        return new LinuxProcessLimits(memoryLimitBytes);
    }

    /// <summary>
    /// Returns true only if every entry in the plan was set; an earlier limit that was already set
    /// stays in place when a later one fails.
    /// </summary>
    public unsafe bool TryAssign(Process process)
    {
        int pid;
        try
        {
            pid = process.Id;
        }
        catch (InvalidOperationException)
        {
            // The process is gone already — not applied.
            return false;
        }

        foreach (var (resource, limit) in LinuxLimitPlan.For(_memoryLimitBytes))
        {
            var value = limit;
            int result;
            try
            {
                // With a null oldLimit the previous value is not read back; prlimit returns zero
                // on success.
                result = PrlimitGlibc(pid, resource, &value, null);
            }
            catch (DllNotFoundException)
            {
                // Only a missing library leads to the second name; a missing entry point in
                // libc.so.6 ends the attempt at once.
                try
                {
                    result = PrlimitPlain(pid, resource, &value, null);
                }
                catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
                {
                    return false;
                }
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }

            // A refused call (e.g. not permitted in a sandbox) means not applied.
            if (result != 0)
            {
                return false;
            }
        }

        return true;
    }

    public void Dispose()
    {
        // Nothing is held: the limits belong to the worker process itself.
    }
}
