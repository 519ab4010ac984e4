/*
 * Three ways a worker attempt can fail: rejected, timed out, or died.
 */
namespace JalnoBex.Isolation;

internal enum WorkerFailure
{
    Rejected,
    TimedOut,
    Died,
}
