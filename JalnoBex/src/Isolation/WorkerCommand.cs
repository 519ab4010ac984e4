namespace JalnoBex.Isolation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

/// <summary>
/// How to start the process that hosts the engine: a program and its arguments.
/// Built through <see cref="ForCurrentProcess"/>; each print then starts its
/// own worker with these.
/// </summary>
/// <remarks>
/// Two shapes result from this:
///  - run through <c>dotnet server.dll</c>: the executable is <c>dotnet</c>, so
///    the entry assembly's path comes before the worker switch;
///  - anything else: the executable is run directly with the worker switch.
/// </remarks>
internal sealed record WorkerCommand(string FileName, IReadOnlyList<string> Arguments)
{
    /// <summary>How to start this very process as a worker.</summary>
    public static WorkerCommand ForCurrentProcess()
    {
        // ProcessPath can be null, for example when the runtime cannot find out the executable
        // path.
        string executable = Environment.ProcessPath
                            ?? throw new InvalidOperationException("Cannot determine the executable path.");

        // When run through the dotnet host, the worker needs the entry assembly path first, or
        // dotnet would take the switch as its own argument. Under Mono the executable is the mono
        // runtime, which needs the same.
        if (string.Equals(Path.GetFileNameWithoutExtension(executable), "dotnet", StringComparison.OrdinalIgnoreCase)
            || Type.GetType("Mono.Runtime") is not null)
        {
            string? entry = Assembly.GetEntryAssembly()?.Location;
            // A single-file app reports an empty Location, so it falls through to running the
            // executable directly.
            if (entry is { Length: > 0 })
            {
                return new WorkerCommand(executable, [entry, "--pdf-worker"]);
            }
        }

        return new WorkerCommand(executable, ["--pdf-worker"]);
    }
}
