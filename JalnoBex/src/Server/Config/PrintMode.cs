/*
 * Chooses between synchronous and asynchronous printing.
 */
namespace JalnoBex.Server.Config;

public enum PrintMode
{
    Sync,
    Async,
}
