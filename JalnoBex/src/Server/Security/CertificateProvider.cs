using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JalnoBex.Server.Config;

namespace JalnoBex.Server.Security;

/// <summary>Resolves the serving certificate on every handshake — from the configured PEM/PFX
/// files, or from the LocalMachine store by subject — so a renewal is picked up without a restart.
/// The context for the last thumbprint is cached; the lookup is cheap but there is no need to
/// repeat what the provider just read.</summary>
public sealed class CertificateProvider
{
    /// <param name="finder">Source for tests; reads the configured source (files or store) otherwise.</param>
    /// <param name="warn">Called when a renewed certificate cannot be used yet and the previous one is
    /// still in service (e.g. its key is not readable because the ACL step has not run).</param>
    public CertificateProvider(
        HttpsOptions options,
        TimeProvider time,
        TimeSpan? refreshEvery = null,
        Func<HttpsOptions, X509Certificate2?>? finder = null,
        Func<X509Certificate2, bool>? keyReadable = null,
        Action<string>? warn = null)
    {
        this.options = options;
        this.time = time;
        readable = keyReadable ?? KeyIsReadable;
        warning = warn ?? (_ => { });
        refresh = refreshEvery ?? TimeSpan.FromMinutes(10);
        fileLoader = new();
        find = finder;
        gate = new object();
        chain = [];
        checkedAt = DateTimeOffset.MinValue;
    }

    private readonly object gate;
    private readonly TimeProvider time;
    private readonly Func<X509Certificate2, bool> readable;
    private readonly Action<string> warning;
    private readonly TimeSpan refresh;
    private readonly CertificateFiles fileLoader;

    private readonly HttpsOptions options;
    private readonly Func<HttpsOptions, X509Certificate2?>? find;
    private X509Certificate2? current;
    private IReadOnlyList<X509Certificate2> chain;
    private string? lastError;
    private DateTimeOffset checkedAt;
    private SslStreamCertificateContext? context;
    private string? contextThumbprint;

    /// <summary>Intermediates to send after the leaf, as the configured source provides them; empty
    /// for a certificate from the store (the machine's trust does the chaining there).</summary>
    public IReadOnlyList<X509Certificate2> Chain { get { lock (gate) return chain; } }

    public SslStreamCertificateContext GetContext()
    {
        var cert = Get();
        lock (gate)
        {
            // The context is rebuilt only when the thumbprint changes, so a renewal gets a new
            // context and repeated handshakes reuse the old one.
            if (context is null || contextThumbprint != cert.Thumbprint)
            {
                // offline: true builds the chain from the given intermediates and local stores
                // without fetching anything over the network.
                context = SslStreamCertificateContext.Create(cert, new X509Certificate2Collection(chain.ToArray()), offline: true);
                contextThumbprint = cert.Thumbprint;
            }
            return context;
        }
    }

    /// <summary>
    /// This runs under gate from Get, which is why it can assign chain directly. The store path
    /// leaves chain as it was.
    /// </summary>
    private X509Certificate2? FindDefault(HttpsOptions o)
    {
        if (!CertificateFiles.IsConfigured(o)) return FindInStore(o);
        var loaded = fileLoader.Load(o, time.GetUtcNow());
        chain = loaded.Chain;
        return loaded.Leaf;
    }

    /// <summary>The best matching certificate valid now.</summary>
    public X509Certificate2 Get()
    {
        lock (gate)
        {
            var now = time.GetUtcNow();
            // A valid certificate comes back for the fast path; a cached certificate that has since
            // expired is not, so a renewal never has to wait for the next scheduled re-check.
            if (current is not null && now - checkedAt < refresh &&
                now < current.NotAfter.ToUniversalTime())
                return current;

            // The check time is set before the lookup, so a failed lookup is also not retried
            // until refresh has passed, as long as a certificate is still being served.
            checkedAt = now;
            X509Certificate2? found = null;
            try
            {
                // A test finder replaces FindDefault entirely, so chain is never set from it.
                found = (find ?? FindDefault)(options);
                lastError = null;
            }
            catch (Exception ex) { lastError = ex.Message; }

            // Renewed but its key is not readable yet: keep serving the previous certificate rather
            // than breaking every handshake, and say so once per refresh.
            if (found is not null && !readable(found))
            {
                string message =
                    $"The renewed certificate {found.Thumbprint} (subject '{options.CertSubject}') was found but " +
                    "this account cannot read its private key. Run Update-CertificateAccess.ps1 as an administrator " +
                    "(the installer grants the key per certificate).";
                // With nothing served yet, an unreadable key is fatal; otherwise the old
                // certificate stays and the warning repeats on every refresh.
                if (current is null) throw new InvalidOperationException(message);
                warning(message);
                found = null;
            }
            if (found is not null) current = found;

            return current ?? throw new InvalidOperationException(
                lastError ?? (CertificateFiles.IsConfigured(options)
                    ? "No valid certificate could be loaded from the configured certificate files."
                    : $"No valid certificate with a private key and subject '{options.CertSubject}' in {options.Location}\\{options.Store}."));
        }
    }

    /// <summary>
    /// Only RSA and ECDSA keys are checked; a certificate with any other key type reports as
    /// unreadable.
    /// </summary>
    private static bool KeyIsReadable(X509Certificate2 certificate)
    {
        try
        {
            using var rsa = certificate.GetRSAPrivateKey();
            if (rsa is not null) return true;
            using var ec = certificate.GetECDsaPrivateKey();
            return ec is not null;
        }
        catch (CryptographicException) { return false; }
    }

    internal static X509Certificate2? FindInStore(HttpsOptions o)
    {
        var location = Enum.Parse<StoreLocation>(o.Location);
        var storeName = Enum.Parse<StoreName>(o.Store);

        using var store = new X509Store(storeName, location);
        store.Open(OpenFlags.ReadOnly);
        (string? thumbprint, string commonName) = ParseSubject(o.CertSubject);
        X509Certificate2Collection candidates = thumbprint is not null
            ? store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: true)
            : store.Certificates.Find(X509FindType.FindBySubjectName, commonName, validOnly: true);
        // Selection uses the wall clock here rather than the injected TimeProvider.
        return SelectBySubject(candidates.Cast<X509Certificate2>(), o.CertSubject, DateTimeOffset.UtcNow);
    }

    /// <summary>Of the certificates with the given subject (or thumbprint), the valid, keyed one that
    /// expires last — which is what makes a renewed certificate win before the old one is removed.</summary>
    public static X509Certificate2? SelectBySubject(
        IEnumerable<X509Certificate2> certificates, string subject, DateTimeOffset now)
    {
        (string? thumbprint, string commonName) = ParseSubject(subject);
        return certificates
            .Where(c => c.HasPrivateKey && c.NotBefore <= now && now < c.NotAfter)
            .Where(c => thumbprint is not null
                ? string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)
                : string.Equals(c.GetNameInfo(X509NameType.SimpleName, forIssuer: false), commonName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.NotAfter)
            .FirstOrDefault();
    }

    /// <summary>A 40-hex-digit subject (spaces allowed, as PowerShell shows thumbprints) is a
    /// thumbprint; everything else is taken as a subject common name (a "CN=" prefix is dropped).</summary>
    private static (string? thumbprint, string commonName) ParseSubject(string subject)
    {
        string trimmed = (subject ?? "").Trim();
        string digits = trimmed.Replace(" ", "");
        // Example: "AB 12 …" with 40 hex digits once spaces are removed is treated as a thumbprint
        // and upper-cased; 39 or 41 digits fall through to the common-name branch.
        if (digits.Length == 40 && digits.All(Uri.IsHexDigit))
            return (digits.ToUpperInvariant(), trimmed);
        // "CN=print.local" becomes "print.local". Any further RDNs after the CN are kept as part
        // of the name.
        return (null, trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase) ? trimmed[3..].Trim() : trimmed);
    }
}
