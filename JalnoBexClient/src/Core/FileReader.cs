using JalnoBex.Core;

namespace JalnoBex.Client.Core;

/// <summary>
/// Reads a freshly copied file. A file that is briefly locked (antivirus scan,
/// still being copied into the folder) gets a few short retries rather than an
/// immediate failure.
/// </summary>
public static class FileReader
{
    /// <summary>
    /// Reads the whole file, refusing one larger than <paramref name="maxBytes"/>.
    /// A failed open is retried after <paramref name="delayMs"/> while the file
    /// still exists, up to <paramref name="attempts"/> times.
    /// </summary>
    public static byte[] ReadBounded(string path, long maxBytes, int attempts = 20, int delayMs = 250)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // Sharing delete access lets the file be opened while a cleaner holds it; a writer
                // still copying it in makes the open fail, and it is tried again.
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete);
                // The size is checked before allocating, so a file over the limit is never read
                // into memory.
                if (stream.Length > maxBytes)
                    throw new JobRejectedException("The file is larger than the configured limit.", null);
                var bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
                return bytes;
            }
            catch (IOException) when (attempt < attempts - 1 && !IsMissing(path))
            {
                Thread.Sleep(delayMs);
            }
        }
    }

    private static bool IsMissing(string path) => !File.Exists(path);
}
