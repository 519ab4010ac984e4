using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace JalnoBex.Client.Ipc;

/// <summary>
/// One owner per user. Other launches hand their arguments to the owner over a pipe and exit.
/// </summary>
public sealed class SingleInstance : IDisposable
{
	private const int MaxMessageBytes = 4096;
	private const int MaxServerInstances = 8;
	private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);

	private readonly Mutex _mutex;
	private readonly string _pipeName;
	private bool _owner;
	private NamedPipeServerStream? _first;
	private FileStream? _lockFile;
	private readonly CancellationTokenSource _cts = new();

	/// <param name="scope">
	/// Distinguishes instances that must coexist. Defaults to the user's identity.
	/// </param>
	public SingleInstance(string? scope = null)
	{
		// The same scope gives the same mutex and pipe name; without one the user's SID is used,
		// falling back to the user name.
		var name = scope ?? (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : null) ?? Environment.UserName;
		_mutex = new Mutex(initiallyOwned: false, name: $@"Local\JalnoBex.Client.{name}");
		_pipeName = $"JalnoBex.Client.{name}";
	}

	/// <summary>True when this process is the first instance for the current user.</summary>
	public bool TryBecomeOwner() => TryBecomeOwner(TimeSpan.Zero);

	/// <summary>Like <see cref="TryBecomeOwner()"/>, waiting up to <paramref name="wait"/> for a running owner to let go of the name.</summary>
	public bool TryBecomeOwner(TimeSpan wait)
	{
		try
		{
			// A zero wait only checks ownership without blocking.
			_owner = _mutex.WaitOne(wait);
		}
		catch (AbandonedMutexException)
		{
			// A previous owner died without releasing it; treat it as ownership.
			_owner = true;
		}

		// Named mutexes are per process under Mono, so off Windows a locked file holds the name
		// between processes; the lock goes when the process ends.
		if (_owner && !OperatingSystem.IsWindows() && !LockFile(wait))
		{
			_mutex.ReleaseMutex();
			_owner = false;
		}

		// Only one initial pipe server is created, even when ownership is tested more than once.
		if (_owner && _first is null)
		{
			_first = CreateServer();
		}

		return _owner;
	}

	private bool LockFile(TimeSpan wait)
	{
		var deadline = DateTime.UtcNow + wait;
		_lockFile ??= new FileStream(Path.Combine(Path.GetTempPath(), _pipeName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
		while (true)
		{
			try
			{
				_lockFile.Lock(0, 1);
				return true;
			}
			catch (IOException) when (DateTime.UtcNow < deadline)
			{
				Thread.Sleep(50);
			}
			catch (IOException)
			{
				return false;
			}
		}
	}

	// On Windows only the current user may connect; elsewhere the pipe has no such guard.
	private NamedPipeServerStream CreateServer() =>
		new(_pipeName, PipeDirection.In, MaxServerInstances,
			PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, OperatingSystem.IsWindows() ? CurrentUserOnly() : null);

	private static PipeSecurity CurrentUserOnly()
	{
		var security = new PipeSecurity();
		security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
		return security;
	}

	/// <summary>
	/// Delivers a message to the owning instance. Returns false when there is no owner to reach.
	/// </summary>
	public bool Forward(string message, int timeoutMs = 3000)
	{
		try
		{
			using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.None);
			client.Connect(timeoutMs);
			var bytes = Encoding.UTF8.GetBytes(message);
			// Messages are cut at 4096 bytes, the size the reader accepts in a single read.
			client.Write(bytes, 0, Math.Min(bytes.Length, MaxMessageBytes));
			return true;
		}
		catch (Exception ex) when (ex is TimeoutException or IOException)
		{
			return false;
		}
	}

	/// <summary>Accepts messages until disposed; each one is handed to <paramref name="onMessage"/>.</summary>
	public void StartListening(Action<string> onMessage)
	{
		_ = Task.Run(async () =>
		{
			while (!_cts.IsCancellationRequested)
			{
				NamedPipeServerStream? server = null;
				try
				{
					// The server made when ownership was won is used for the first connection, so
					// senders can connect before listening begins.
					server = Interlocked.Exchange(ref _first, null) ?? CreateServer();
					try
					{
						await server.WaitForConnectionAsync(_cts.Token);
					}
					catch
					{
						await server.DisposeAsync();
						throw;
					}

					// Reading happens off the accept loop, so a slow sender does not hold up the
					// next connection.
					_ = Task.Run(() => ReadMessageAsync(server, onMessage));
				}
				catch (OperationCanceledException)
				{
					break;
				}
				catch (IOException)
				{
				}
			}
		});
	}

	/// <summary>
	/// Reads one message and disposes the server. The read is bounded by <see cref="ReadTimeout"/>: a
	/// connection that never sends anything must not pin a server slot for other instances.
	/// </summary>
	private async Task ReadMessageAsync(NamedPipeServerStream server, Action<string> onMessage)
	{
		using (server)
		{
			try
			{
				using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
				deadline.CancelAfter(ReadTimeout);

				var buffer = new byte[MaxMessageBytes];
				var read = await server.ReadAsync(buffer, deadline.Token);
				if (read > 0)
				{
					onMessage(Encoding.UTF8.GetString(buffer, 0, read));
				}
			}
			catch
			{
				// A broken connection must never take the owner down.
			}
		}
	}

	public void Dispose()
	{
		_cts.Cancel();
		_lockFile?.Dispose();
		if (_owner)
		{
			try
			{
				// Releasing from a thread that does not hold the mutex throws
				// ApplicationException, which is ignored.
				_mutex.ReleaseMutex();
			}
			catch (ApplicationException)
			{
			}
		}

		_mutex.Dispose();
		_first?.Dispose();
		_cts.Dispose();
	}
}
