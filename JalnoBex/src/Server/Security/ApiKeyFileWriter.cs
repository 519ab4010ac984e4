using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoBex.Server.Config;
using JalnoBex.Server.Platform;

namespace JalnoBex.Server.Security;

/// <summary>
/// Edits <c>LocalPrint:ApiKeys</c> in appsettings.json and keeps every other setting as it is. The
/// caller holds the pairing store's lock, so two writers never interleave.
/// </summary>
public sealed class ApiKeyFileWriter(ServerPaths paths)
{
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    // The configuration reader accepts comments and trailing commas, so this must as well.
    private static readonly JsonDocumentOptions DocumentOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    // Key hashes keep their '+' and '/' readable instead of \u002B escapes; the file is edited by hand too.
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public void Append(ApiKeyOptions key) =>
        Edit(keys =>
        {
            keys.Add(JsonSerializer.SerializeToNode(key));
            return true;
        });

    public void Remove(string keyId) =>
        Edit(keys =>
        {
            var found = Find(keys, keyId).ToList();
            foreach (var entry in found)
                keys.Remove(entry);
            return found.Count > 0;
        });

    /// <summary>False when no key has this id; the file is then left untouched.</summary>
    public bool SetEnabled(string keyId, bool enabled) =>
        Edit(keys =>
        {
            var found = Find(keys, keyId).ToList();
            foreach (var entry in found)
                entry["Enabled"] = enabled;
            return found.Count > 0;
        });

    private static IEnumerable<JsonObject> Find(JsonArray keys, string keyId) =>
        keys.OfType<JsonObject>().Where(k => k["Id"] is JsonValue v && v.TryGetValue<string>(out var id)
            && string.Equals(id, keyId, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads the file, lets <paramref name="change"/> edit the key list, and writes it back when it reports a change.</summary>
    private bool Edit(Func<JsonArray, bool> change)
    {
        try
        {
            var root = File.Exists(paths.ConfigFile)
                ? JsonNode.Parse(File.ReadAllText(paths.ConfigFile), NodeOptions, DocumentOptions) as JsonObject
                  ?? throw new ConfigNotWritableException($"{paths.ConfigFile} does not hold a JSON object.")
                : new JsonObject(NodeOptions);
            // A missing section or list is created; one of another kind is an error, never overwritten.
            var local = (root[LocalPrintOptions.Section] ??= new JsonObject()) as JsonObject
                ?? throw Unexpected(LocalPrintOptions.Section);
            var keys = (local[nameof(LocalPrintOptions.ApiKeys)] ??= new JsonArray()) as JsonArray
                ?? throw Unexpected(nameof(LocalPrintOptions.ApiKeys));
            if (!change(keys))
                return false;
            UnixSecurity.CreateDirectory(paths.DataDir);
            AtomicFile.Write(paths.ConfigFile, root.ToJsonString(WriteOptions));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            throw new ConfigNotWritableException($"Could not update the API keys in {paths.ConfigFile}: {e.Message}", e);
        }
    }

    private ConfigNotWritableException Unexpected(string name) =>
        new($"'{name}' in {paths.ConfigFile} is not what the server expects there.");
}
