using JalnoBex.Server.Platform;

namespace JalnoBex.Server.Security;

/// <summary>Replaces a file whole, so a reader (or the config reload) never sees it half written.</summary>
public static class AtomicFile
{
    /// <summary>Writes a temporary file beside the target, narrows it to the owner, then moves it over the target.</summary>
    public static void Write(string path, string text)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        UnixSecurity.HardenFile(tmp);
        File.Move(tmp, path, overwrite: true);
    }
}
