using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using JalnoBex.Client.Core;

namespace JalnoBex.Client.Ipc;

/// <summary>
/// The installer's view of "is the client running": relay a quit to the owner's instance, then give
/// every other client process in the session until the timeout to exit on its own.
/// </summary>
public static class ClientQuit
{
	public const string Message = "--quit";

	// The name claimed by Run, held until the process ends.
	private static SingleInstance? _claim;

	/// <param name="waitForOtherProcesses">
	/// Whether to wait for other client processes in the same session to exit.
	/// </param>
	public static bool Run(string? scope, TimeSpan timeout, bool waitForOtherProcesses = true)
	{
		var clock = Stopwatch.StartNew();
		// Not disposed: a claim won here must outlast Run while the installer replaces files.
		var single = _claim = new SingleInstance(scope);

		// If nothing is running, there is no race and no work: the installer may copy files freely.
		if (single.TryBecomeOwner())
		{
			return true;
		}

		// Something is running: tell the owner to quit, give the quit a moment to actually exit, and
		// claim the name so nothing launches while files are being replaced.
		single.Forward(Message, 1000);
		// The wait covers whatever is left of the timeout after the forward, which itself may take
		// up to a second.
		if (!single.TryBecomeOwner(Remaining(timeout, clock)))
		{
			return false;
		}

		if (!waitForOtherProcesses)
		{
			return true;
		}

		// The product may live in other processes of this session too; they are given until the
		// timeout to exit on their own.
		var session = Process.GetCurrentProcess().SessionId;
		// Processes are polled every 50 ms until none remain or the overall timeout, measured from
		// the start of Run, has passed.
		while (OtherClientProcesses(session) > 0)
		{
			if (clock.Elapsed >= timeout)
			{
				return false;
			}

			Thread.Sleep(50);
		}

		return true;
	}

	private static TimeSpan Remaining(TimeSpan timeout, Stopwatch clock) =>
		timeout > clock.Elapsed ? timeout - clock.Elapsed : TimeSpan.Zero;

	/// <summary>Other running client processes in the same session.</summary>
	private static int OtherClientProcesses(int session)
	{
		var count = 0;
		foreach (var process in Process.GetProcessesByName(ClientProcesses.ProcessName))
		{
			try
			{
				// A process may exit or deny access between listing and inspection; such a process
				// is not counted.
				if (process.Id != Environment.ProcessId && process.SessionId == session && !process.HasExited)
				{
					count++;
				}
			}
			catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
			{
			}
			finally
			{
				process.Dispose();
			}
		}

		return count;
	}
}
