/*
 * Disposable limit holder; TryAssign reports as a bool whether a given process was assigned to it.
 */
using System.Diagnostics;

namespace JalnoBex.Isolation;

internal interface IWorkerLimits : IDisposable
{
    bool TryAssign(Process process);
}
