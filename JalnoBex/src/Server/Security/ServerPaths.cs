namespace JalnoBex.Server.Security;

/// <summary>The files the server keeps in its data folder (JALNOBEX_SERVER_DATA or the platform default).</summary>
public sealed class ServerPaths(string dataDir)
{
    public string DataDir { get; } = dataDir;

    /// <summary>The configuration the server loads and reloads; pairing and --revoke-key edit its API keys.</summary>
    public string ConfigFile => Path.Combine(DataDir, "appsettings.json");

    /// <summary>When each key was last used, written by the flusher (<see cref="KeyUsageFile"/>).</summary>
    public string KeyUsageFile => Path.Combine(DataDir, "key-usage.json");

    /// <summary>The outstanding pairing codes, stored as hashes only.</summary>
    public string PairingFile => Path.Combine(DataDir, "pairing-codes.json");

    /// <summary>Held while the pairing codes or the API keys are changed, by the service and the command line alike.</summary>
    public string PairingLockFile => Path.Combine(DataDir, "pairing.lock");
}
