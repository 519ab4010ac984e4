using System.Security.Cryptography;
using System.Text.Json;
using JalnoBex.Core;

namespace JalnoBex.Client.Core;

/// <summary>A trusted source as stored; its secret is kept only DPAPI-protected.</summary>
public sealed record TrustedSource(string TenantId, string Environment, string KeyId, DateTimeOffset Added)
{
    public string? TenantName { get; init; }
    public string? UserName { get; init; }
    public string? UserId { get; init; }
    public DateTimeOffset? Expires { get; init; }
    public string Fingerprint { get; init; } = "";
    public byte[] ProtectedSecret { get; init; } = [];

    /// <summary>Key ids of the same user that go after the first print with this key (a rotation).</summary>
    public IReadOnlyList<string> Supersedes { get; init; } = [];
}

/// <summary>
/// The trusted sources of this PC, in trusted-sources.json in the data folder, together with this
/// PC's own key for retry copies (key id "local-retry"). Every change to the sources counts up a
/// counter, so a decision made earlier can tell the store has changed since.
/// </summary>
public sealed class TrustedSourceStore(string directory, DpapiProtector protector) : ISourceKeys, IVerifiedKeySink
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    // One gate for every instance: they may share the file.
    private static readonly Lock Gate = new();

    internal string FilePath => Path.Combine(directory, "trusted-sources.json");

    public IReadOnlyList<TrustedSource> List() => Load().Sources;

    /// <summary>The secret of a trusted source, or this PC's key for "local-retry"; null when none.</summary>
    public byte[]? Find(string tenantId, string environment, string keyId)
    {
        try
        {
            if (keyId == Signer.LocalRetry)
                return LocalKey(false);
            var source = Load().Sources.FirstOrDefault(s => Matches(s, tenantId, environment) && s.KeyId == keyId);
            return source is null ? null : protector.Unprotect(source.ProtectedSecret);
        }
        catch (CryptographicException)
        {
            // Protected for another user, or damaged: not a key this PC can use.
            return null;
        }
    }

    /// <summary>Removes the sources with this key id (and tenant and environment, when given); returns how many.</summary>
    public int Remove(string keyId, string? tenantId = null, string? environment = null) =>
        Change(data => data.Sources.RemoveAll(s => s.KeyId == keyId
            && (tenantId is null || Same(s.TenantId, tenantId)) && (environment is null || Same(s.Environment, environment))));

    /// <summary>This PC's key for retry copies; created when asked to, otherwise null when there is none yet.</summary>
    public byte[]? LocalKey(bool create)
    {
        lock (Gate)
        {
            var data = Load();
            if (data.LocalKey is not null)
                return protector.Unprotect(data.LocalKey);
            if (!create)
                return null;
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(key);
            data.LocalKey = protector.Protect(key);
            Save(data);
            return key;
        }
    }

    /// <summary>The first print verified with a rotated key removes the keys it supersedes.</summary>
    public void KeyVerified(string sourceIdentity, string? machinePin, string kind) =>
        Change(data =>
        {
            var source = data.Sources.FirstOrDefault(s => string.Equals(Signer.Identity(s.TenantId, s.Environment, s.KeyId), sourceIdentity, StringComparison.OrdinalIgnoreCase));
            if (source is null || source.Supersedes.Count == 0)
                return 0;
            data.Sources.RemoveAll(s => Matches(s, source.TenantId, source.Environment) && source.Supersedes.Contains(s.KeyId));
            data.Sources[data.Sources.IndexOf(source)] = source with { Supersedes = [] };
            return 1;
        });

    /// <summary>Applies the change only while the store is still at <paramref name="expectedChanges"/>.</summary>
    internal bool Update(long expectedChanges, Action<List<TrustedSource>> change) =>
        Change(data =>
        {
            if (data.Changes != expectedChanges)
                return 0;
            change(data.Sources);
            return 1;
        }) > 0;

    /// <summary>A stored entry for the provisioned source, its secret protected.</summary>
    internal TrustedSource Entry(Provisioning file, DateTimeOffset added) => new(file.TenantId, file.Environment, file.KeyId, added)
    {
        TenantName = file.TenantName,
        UserName = file.UserName,
        UserId = file.UserId,
        Expires = file.Expires,
        Fingerprint = Fingerprint(file.Secret),
        ProtectedSecret = protector.Protect(file.Secret),
    };

    /// <summary>The first 8 bytes of the secret's SHA-256, for people to compare keys.</summary>
    internal static string Fingerprint(byte[] secret)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(secret), 0, 8);
    }

    internal Data Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<Data>(File.ReadAllBytes(FilePath), Json) ?? new Data() : new Data();

    internal static bool Matches(TrustedSource source, string tenantId, string environment) =>
        Same(source.TenantId, tenantId) && Same(source.Environment, environment);

    internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Runs the change under the gate and saves, counting one change, when it reports any.</summary>
    private int Change(Func<Data, int> change)
    {
        lock (Gate)
        {
            var data = Load();
            var count = change(data);
            if (count > 0)
            {
                data.Changes++;
                Save(data);
            }
            return count;
        }
    }

    private void Save(Data data)
    {
        Directory.CreateDirectory(directory);
        var temp = FilePath + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(data, Json));
        if (File.Exists(FilePath))
            File.Replace(temp, FilePath, null);
        else
            File.Move(temp, FilePath);
    }

    internal sealed class Data
    {
        public long Changes { get; set; }
        public byte[]? LocalKey { get; set; }
        public List<TrustedSource> Sources { get; set; } = [];
    }
}
