/*
 * Spool entry states: still pending, or failed.
 */
namespace JalnoBex.Server.Spool;

public enum SpoolStatus
{
    Pending,
    Failed,
}
