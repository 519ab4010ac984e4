using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JalnoBex.Server.Config;

namespace JalnoBex.Server.Security;

/// <summary>The serving certificate as PEM files: CertFile holds the leaf first, then the
/// intermediates the chain should contain; KeyFile the unencrypted key. Or the same certificate
/// as a PFX. Loaded without installing anything, and re-read whenever a file changes, so a
/// renewal takes effect without a store cycle.</summary>
public sealed class CertificateFiles
{
    /// <summary>
    /// Leaf carries the private key; Chain holds only the other certificates, in file order, and
    /// never repeats the leaf.
    /// </summary>
    public sealed record LoadedCertificate(X509Certificate2 Leaf, IReadOnlyList<X509Certificate2> Chain);

    private readonly object gate = new();
    private string? stamp;
    private LoadedCertificate? cached;

    public static bool IsConfigured(HttpsOptions o) =>
        !string.IsNullOrWhiteSpace(o.PfxFile) || !string.IsNullOrWhiteSpace(o.CertFile);

    /// <summary>Every way the certificate settings can be wrong, as sentences (empty = fine).</summary>
    public static IReadOnlyList<string> Problems(HttpsOptions o)
    {
        var problems = new List<string>();
        bool pem = !string.IsNullOrWhiteSpace(o.CertFile) || !string.IsNullOrWhiteSpace(o.KeyFile);
        bool pfx = !string.IsNullOrWhiteSpace(o.PfxFile);
        if (pem && pfx) problems.Add("Listen:Https: use either CertFile and KeyFile, or PfxFile, not both.");
        if (pem && (string.IsNullOrWhiteSpace(o.CertFile) || string.IsNullOrWhiteSpace(o.KeyFile)))
            problems.Add("Listen:Https: CertFile and KeyFile must be given together.");
        if (!string.IsNullOrWhiteSpace(o.PfxPasswordFile) && !pfx)
            problems.Add("Listen:Https:PfxPasswordFile needs PfxFile.");
        foreach (var (name, file) in new[] {
            ("CertFile", o.CertFile), ("KeyFile", o.KeyFile),
            ("PfxFile", o.PfxFile), ("PfxPasswordFile", o.PfxPasswordFile) })
        {
            if (!string.IsNullOrWhiteSpace(file) && !Path.IsPathFullyQualified(file))
                problems.Add($"Listen:Https:{name} must be an absolute path.");
        }
        return problems;
    }

    /// <summary>Reads the configured certificate files, caching until they change. Refuses anything
    /// that is not valid now, just like the store path.</summary>
    public LoadedCertificate Load(HttpsOptions o, DateTimeOffset now)
    {
        lock (gate)
        {
            string current = Stamp(FileList(o));
            // The cache is reused only while the file stamp is unchanged and the leaf is still
            // inside its validity window, so an expired cached leaf always forces a re-read.
            if (cached is not null && current == stamp && Valid(cached.Leaf, now)) return cached;
            var loaded = LoadFresh(o);
            // A freshly read leaf outside its window throws, and the previous cache and stamp stay
            // as they were.
            if (!Valid(loaded.Leaf, now))
                throw new InvalidOperationException(
                    $"The certificate in {Describe(o)} is not valid now " +
                    $"(valid {loaded.Leaf.NotBefore:yyyy-MM-dd} to {loaded.Leaf.NotAfter:yyyy-MM-dd}).");
            cached = loaded;
            stamp = current;
            return loaded;
        }
    }

    /// <summary>
    /// NotBefore is inclusive and NotAfter exclusive: at exactly NotAfter the certificate already
    /// counts as expired.
    /// </summary>
    private static bool Valid(X509Certificate2 c, DateTimeOffset now) => c.NotBefore <= now && now < c.NotAfter;

    private static LoadedCertificate LoadFresh(HttpsOptions o)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(o.PfxFile))
            {
                string? password = string.IsNullOrWhiteSpace(o.PfxPasswordFile)
                    ? null : File.ReadAllText(o.PfxPasswordFile).Trim();
                var collection = X509CertificateLoader.LoadPkcs12CollectionFromFile(
                    o.PfxFile, password, X509KeyStorageFlags.DefaultKeySet);
                // The leaf is the first entry holding a private key, not necessarily the first in
                // the file.
                var leaf = collection.FirstOrDefault(c => c.HasPrivateKey)
                    ?? throw new InvalidOperationException($"The PFX file {o.PfxFile} holds no certificate with a private key.");
                // Entries are compared by thumbprint, so a copy of the leaf elsewhere in the PFX
                // is left out of the chain too.
                return new LoadedCertificate(leaf, [.. collection.Where(c => c.Thumbprint != leaf.Thumbprint)]);
            }
            else
            {
                // ImportFromPemFile reads every certificate in the file, leaf first then the rest.
                var parts = new X509Certificate2Collection();
                parts.ImportFromPemFile(o.CertFile);
                if (parts.Count == 0) throw new InvalidOperationException($"{o.CertFile} holds no certificate.");
                var leaf = parts[0];

                // PFX is what Windows needs, so build one from the certificate and its key.
                using var keyed = X509Certificate2.CreateFromPemFile(o.CertFile, o.KeyFile);
                // The leaf is taken from parts[0] and the key from keyed; this check makes sure
                // the two are the same certificate, so the key cannot be served with an unrelated
                // leaf.
                if (keyed.Thumbprint != leaf.Thumbprint)
                    throw new InvalidOperationException($"The first certificate in {o.CertFile} is not the one the key in {o.KeyFile} belongs to.");
                // The certificate is rebuilt from its own PFX export, so the returned leaf owns a
                // key that stays usable after keyed is disposed at the end of this block.
                var loadedLeaf = X509CertificateLoader.LoadPkcs12(
                    keyed.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.DefaultKeySet);
                return new LoadedCertificate(loadedLeaf, [.. parts.Cast<X509Certificate2>().Skip(1)]);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only read and parse failures are wrapped here; the InvalidOperationExceptions thrown
            // inside the block pass through unchanged.
            throw new InvalidOperationException($"The certificate files ({Describe(o)}) could not be read: {ex.Message}", ex);
        }
    }

    private static string Describe(HttpsOptions o) =>
        string.IsNullOrWhiteSpace(o.PfxFile) ? $"{o.CertFile} and {o.KeyFile}" : o.PfxFile!;

    private static string[] FileList(HttpsOptions o) =>
        [.. new[] { o.CertFile, o.KeyFile, o.PfxFile, o.PfxPasswordFile }.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f!)];

    /// <summary>
    /// Each file contributes path, write time in ticks and length, or "missing". Example:
    /// "/c.pem:638000000000000000:1843|/k.pem:missing". Any change in either file makes a new stamp
    /// and so triggers a reload.
    /// </summary>
    private static string Stamp(IEnumerable<string> files) =>
        string.Join("|", files.Select(f =>
        {
            var info = new FileInfo(f);
            return info.Exists ? $"{f}:{info.LastWriteTimeUtc.Ticks}:{info.Length}" : $"{f}:missing";
        }));
}
