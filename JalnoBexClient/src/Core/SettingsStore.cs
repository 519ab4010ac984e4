using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalnoBex.Client.Core;

public sealed class SettingsStore
{
    /// <summary>
    /// When set, settings (and therefore the printer allow-list) live in this folder instead of under the user's
    /// local AppData.
    /// </summary>
    public const string DataDirectoryVariable = "JALNOBEX_DATA";

    public SettingsStore(string directory) => Directory = directory;

    public string Directory { get; }
    public string SettingsPath => Path.Combine(Directory, "settings.json");

    public static string DefaultDirectory =>
        ResolveDirectory(Environment.GetEnvironmentVariable(DataDirectoryVariable));

    /// <summary>
    /// The configured folder wins only if it is an absolute path; a relative or empty value falls back to AppData
    /// rather than resolving against an arbitrary working directory.
    /// </summary>
    internal static string ResolveDirectory(string? overrideValue)
    {
        var value = overrideValue?.Trim();
        // Trimming first means a value that is only whitespace falls back to AppData.
        if (!string.IsNullOrEmpty(value) && Path.IsPathFullyQualified(value))
            return Path.GetFullPath(value);

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalnoBex");
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public ClientSettings Load()
    {
        try
        {
            // A missing file gives defaults. Unreadable or invalid JSON does the same through the
            // catch below.
            if (!File.Exists(SettingsPath)) return new ClientSettings().Normalize();
            return (JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath), Json) ?? new ClientSettings()).Normalize();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return new ClientSettings().Normalize(); }
    }

    public void Save(ClientSettings settings)
    {
        System.IO.Directory.CreateDirectory(Directory);
        var temp = SettingsPath + ".tmp";
        // Writing to a temporary file and then moving it over the old one replaces settings.json
        // in one step, so a failed write never leaves a truncated settings file. Normalize also
        // mutates the caller's instance.
        File.WriteAllText(temp, JsonSerializer.Serialize(settings.Normalize(), Json));
        File.Move(temp, SettingsPath, true);
    }
}
