namespace JalnoBex.Client.UI;

/// <summary>Ends the process if the message loop will not.</summary>
internal static class ExitWatchdog
{
    /// <summary>How long to wait before ending the process.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(5500);

    /// <summary>Calls <paramref name="end"/> on a background thread after <paramref name="delay"/>.</summary>
    public static Thread Start(TimeSpan delay, Action end)
    {
        var thread = new Thread(() =>
        {
            Thread.Sleep(delay);
            end();
        })
        {
            // As a background thread it does not keep the process alive, so a normal exit before
            // the delay means end never runs.
            IsBackground = true,
            Name = "JalnoBex exit watchdog"
        };
        thread.Start();
        return thread;
    }
}
