namespace JalnoBex.Isolation;

using System;

/// <summary>
/// The limits on one worker: how long each thing the engine does may take, and
/// how much memory it may use. The timeouts are a part of the security boundary —
/// they are what makes a PDF that stops the engine or sends it into a loop end
/// with a timeout instead of leaving a print that never finishes and a process
/// that never goes away.
/// </summary>
internal sealed record WorkerBudget(
    TimeSpan OpenTimeout,
    TimeSpan PageSizeTimeout,
    TimeSpan RenderTimeout,
    TimeSpan TotalBase,
    TimeSpan PerPage,
    TimeSpan TotalMax,
    long MemoryLimitBytes)
{
    /// <summary>The defaults the engine is shipped with.</summary>
    public static WorkerBudget Default { get; } = new(
        OpenTimeout: TimeSpan.FromSeconds(30),
        PageSizeTimeout: TimeSpan.FromSeconds(20),
        RenderTimeout: TimeSpan.FromSeconds(60),
        TotalBase: TimeSpan.FromSeconds(120),
        PerPage: TimeSpan.FromSeconds(3),
        TotalMax: TimeSpan.FromMinutes(10),
        MemoryLimitBytes: 2L * 1024 * 1024 * 1024);
}
