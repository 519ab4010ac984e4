using System.Runtime.InteropServices;

namespace JalnoBex.Client.Registration;

/// <summary>
/// The user's Downloads folder, which is not always <c>%USERPROFILE%\Downloads</c>: a user can move it, and it can
/// live on another volume.
/// </summary>
/// <remarks>
/// Resolved through the shell rather than assumed; the profile folder is only the fallback.
/// </remarks>
public static class KnownFolders
{
    /// <summary>{374DE290-123F-4565-9164-39C4925E467B}, FOLDERID_Downloads.</summary>
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>The Downloads folder, never null or empty.</summary>
    public static string Downloads()
    {
        try
        {
            Guid id = DownloadsId;
            // Flags 0 and a null token ask for the current user's folder as it is now, following
            // any redirection.
            int result = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out IntPtr pointer);
            if (pointer != IntPtr.Zero)
            {
                try
                {
                    string? path = Marshal.PtrToStringUni(pointer);
                    // A failure code, or an empty or whitespace path, goes to the fallback.
                    if (result == 0 && !string.IsNullOrWhiteSpace(path))
                    {
                        return path;
                    }
                }
                finally
                {
                    // The shell allocates the string even on some failures, so it is freed
                    // whenever the pointer is non-null.
                    CoTaskMemFree(pointer);
                }
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
        }

        return Fallback();
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr pv);

    internal static string Fallback()
    {
        // The profile-relative path is used when the shell lookup fails or returns nothing.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }
}
