using System.Runtime.InteropServices;

namespace JalnoBex.Server.Platform;

/// <summary>Where the server keeps its state, by platform. The file layout is the same either way.</summary>
public static class HostPlatform
{
    /// <summary>The folder the installation, a backup or an external editor may point the server at.</summary>
    public const string DataEnvironmentVariable = "JALNOBEX_SERVER_DATA";

    /// <summary>The fixed place the server keeps its state on Linux, without a user account.</summary>
    public const string LinuxDataFolder = "/var/lib/jalnobex-server";

    public static string DefaultDataDir()
    {
        return DefaultDataDir(
            Environment.GetEnvironmentVariable(DataEnvironmentVariable),
            OperatingSystem.IsWindows(),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
    }

    /// <summary>
    /// A blank or whitespace-only variable counts as unset; any other value is used exactly as
    /// given.
    /// </summary>
    public static string DefaultDataDir(string? fromEnvironment, bool isWindows, string commonApplicationData)
    {
        if (string.IsNullOrWhiteSpace(fromEnvironment))
        {
            return isWindows
                ? Path.Combine(commonApplicationData, "JalnoBex", "Server")
                : LinuxDataFolder;
        }
        return fromEnvironment;
    }
}

/// <summary>
/// Keeps the configuration and the key files readable by this server only, so an API key is not readable by another
/// local user. On Windows the protection is the administrator-only access rule on the folder instead.
/// </summary>
public static class UnixSecurity
{
    /// <summary>Owner-only; the file mask never adds a bit, so nothing wider is ever created here.</summary>
    public const UnixFileMode FileMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>
    /// Owner read, write and search only, which is 0700.
    /// </summary>
    public const UnixFileMode DirectoryMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>
    /// Calls <c>umask(077)</c> in the C library the process already loads, instead of taking a dependency on another NuGet package.
    /// This is glibc's symbol; on Windows there is no process mask to set.
    /// </summary>
    [DllImport("libc.so.6", EntryPoint = "umask")]
    private static extern uint UmaskGlibc(uint mask);

    /// <summary>
    /// Tightens one file a previous version of the server may have left too open. The folder already restricts it on a
    /// new installation; this protects an upgraded one. Windows keeps the ACL set at the folder instead and is left alone.
    /// </summary>
    public static void HardenFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        try
        {
            // Applied even when the file already has this mode, so a wider mode left by an earlier
            // setup is narrowed.
            File.SetUnixFileMode(path, FileMode);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The file cannot be restricted (for example another service holds it); the service is not stopped for it.
        }
    }

    /// <summary>Creates the folder to the given mode: nobody belongs to it but the service account itself.</summary>
    public static void CreateDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return;
        }
        // An existing folder keeps its mode; AssertSafeFolder is what checks it.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path, DirectoryMode);
        }
    }

    [DllImport("libc.so.6", EntryPoint = "syscall", SetLastError = true)]
    private static extern unsafe long SyscallStatx(long number, int dirfd, [MarshalAs(UnmanagedType.LPStr)] string path, int flags, uint mask, byte* buffer);

    [DllImport("libc.so.6", EntryPoint = "geteuid")]
    private static extern uint GeteuidGlibc();

    /// <summary>The folder status information to request: the basic status, which holds the type of the entry and its owner.</summary>
    private const uint StatxRequestedInfo = 0x7FF; // STATX_BASIC_STATS

    /// <summary>The kernel's mode bits for the type of the entry.</summary>
    private const int S_IFMT = 0xF000;
    private const int S_IFDIR = 0x4000;

    /// <summary>The kernel call's numbers for the architecture the server runs on: one per architecture.</summary>
    private static long StatxNumber => RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? 291 : 332;

    /// <summary>Switches the process umask on Linux, and does nothing on Windows.</summary>
    /// <returns>False where no umask could be set (a platform whose C library has no such call).</returns>
    public static bool TrySetUmask()
    {
        // Windows returns true even though nothing is set there, because its protection is the
        // folder's access rules.
        if (OperatingSystem.IsWindows())
        {
            return true;
        }
        try
        {
            // The previous mask that umask returns is discarded; the change lasts for the whole
            // process.
            UmaskGlibc(0x3F); // 077 in octal: the mask a file-creating function gives its results, whatever was asked for
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ends the start-up if an existing folder is not something the service may trust: a link, a file, a folder another user owns, or
    /// one the group or others can write to. Returns the reason instead of raising an exception so the tests do not
    /// raise one for every case.
    /// </summary>
    public static string? FolderProblem(string path, uint ownerUid, uint mode, uint effectiveUid)
    {
        // With the link flag, a symbolic link reports its own type, which is not S_IFDIR, so a
        // link is refused here.
        if ((mode & S_IFMT) != S_IFDIR)
        {
            return $"{path} is not a plain folder (a link or a file in its place).";
        }
        // Root is accepted as owner as well as the effective user, so a folder the installer
        // created as root still passes.
        if (ownerUid != effectiveUid && ownerUid != 0)
        {
            return $"{path} is owned by user id {ownerUid}, not by the service user ({effectiveUid}) or root, so it is not trusted " +
                   "to hold the server's configuration and secrets (somebody may have created it before the installation).";
        }
        if ((mode & ((uint)UnixFileMode.GroupWrite | (uint)UnixFileMode.OtherWrite)) != 0)
        {
            return $"{path} can be written by its group or by others (mode {Convert.ToString(mode & 0xFFF, 8)}); " +
                   "expected 0700 or 0750.";
        }
        // Group read is allowed but other read is not, which is why both 0700 and 0750 pass.
        if ((mode & ((uint)UnixFileMode.OtherRead | (uint)UnixFileMode.OtherWrite | (uint)UnixFileMode.OtherExecute)) != 0)
        {
            return $"{path} can be read by others (mode {Convert.ToString(mode & 0xFFF, 8)}); expected 0700 or 0750.";
        }
        return null;
    }

    public static unsafe void AssertSafeFolder(string path)
    {
        if (OperatingSystem.IsWindows() || !Directory.Exists(path))
        {
            return;
        }
        // statx on x86-64 and 64-bit Arm Linux. On an older or stripped libc the call is not there and nothing is checked.
        try
        {
            // The statx result structure fits in 256 bytes; the uid is read at offset 20 and the
            // mode at offset 28.
            byte* buffer = stackalloc byte[256];
            // -100 is the current folder for a relative path; 0x100 reports a link as the link itself.
            long status = SyscallStatx(StatxNumber, -100, path, 0x100, StatxRequestedInfo, buffer);
            // A failed call is ignored and the folder is left unchecked.
            if (status == 0)
            {
                uint uid = *(uint*)(buffer /*uid*/ + 20);
                ushort mode = *(ushort*)(buffer /*mode*/ + 28);
                string? problem = FolderProblem(path, uid, mode, GeteuidGlibc());
                if (problem != null)
                {
                    throw new InvalidOperationException(problem);
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
