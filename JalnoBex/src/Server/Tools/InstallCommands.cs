using System.Drawing.Printing;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoBex.Server.Config;
using JalnoBex.Server.Platform;
using JalnoBex.Server.Security;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace JalnoBex.Server.Tools;

/// <summary>Windows specific mode switches used by the installer.</summary>
public static class InstallCommands
{
    public const string InitData = "--init-data";
    public const string GrantCertAccess = "--grant-cert-access";

    /// <summary>
    /// The owners a folder of this server may have: SYSTEM, the local Administrators group and TrustedInstaller.
    /// Further owners are passed in by the caller.
    /// </summary>
    private static readonly SecurityIdentifier[] TrustedOwners =
        [
            new(WellKnownSidType.LocalSystemSid, null),
            new(WellKnownSidType.BuiltinAdministratorsSid, null),
            // The per-service SID of TrustedInstaller.
            new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"),
        ];

    /// <summary>
    /// Whether a folder owned by <paramref name="sid"/> may hold this server's configuration and secrets: one of the
    /// built-in trusted owners, or one of the <paramref name="extra"/> owners given by the caller.
    /// </summary>
    public static bool IsTrustedOwner(SecurityIdentifier sid, IEnumerable<SecurityIdentifier>? extra = null) =>
        TrustedOwners.Contains(sid) || (extra?.Contains(sid) ?? false);

    /// <summary>
    /// Checks that <paramref name="path"/> is owned by a trusted owner and throws otherwise. With <paramref name="stopAt"/>
    /// the check continues up the chain of parents until that folder is reached; without it only the folder itself is
    /// checked. Folders that do not exist yet are skipped.
    /// </summary>
    public static void AssertTrustedOwners(string path, string? stopAt, IEnumerable<SecurityIdentifier>? extra = null)
    {
        // The boundary and each folder are compared without separators and without regard to case,
        // so "C:\ProgramData\" and "c:\programdata" end the walk at the same folder.
        var boundary = stopAt is null ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(stopAt));
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        while (directory is not null)
        {
            // Reaching the boundary stops before it is checked: the machine data folder itself is
            // never required to have a trusted owner.
            if (boundary is not null && string.Equals(directory, boundary, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // A folder that does not exist yet is skipped, but the walk still goes on to its
            // parents, so a missing leaf under an untrusted parent is still refused.
            if (Directory.Exists(directory))
            {
                var owner = new DirectoryInfo(directory).GetAccessControl(AccessControlSections.Owner)
                    .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (owner is null || !IsTrustedOwner(owner, extra))
                {
                    var ownerName = owner is null ? "an unknown account" : TryTranslate(owner);
                    throw new InvalidOperationException(
                        $"The folder {directory} is owned by {ownerName}, not by SYSTEM or Administrators, so it is not trusted to hold the " +
                        "server's configuration and secrets (somebody may have created it before the installation). Rename or delete it, or take " +
                        "ownership of it as an administrator, and run the installation again.");
                }
            }
            // Without a boundary only the folder itself is checked; the parents are never looked
            // at.
            if (boundary is null)
            {
                return;
            }
            // GetDirectoryName returns null at the root of a drive, which ends the loop if the
            // boundary is never met.
            directory = Path.GetDirectoryName(directory);
        }
    }

    private static string TryTranslate(SecurityIdentifier sid)
    {
        try
        {
            return sid.Translate(typeof(NTAccount)).Value;
        }
        catch (IdentityNotMappedException)
        {
            // A SID with no account name, such as one from a deleted account, is reported by its
            // SID string instead of failing the message.
            return sid.Value;
        }
    }

    /// <summary>True if <paramref name="args"/> starts an installation command this class handles.</summary>
    public static bool IsCommand(string[] args) =>
        args.Length > 0 && (args[0] == InitData || args[0] == GrantCertAccess);

    /// <summary>Runs an installation command and returns the exit code. Caller has checked <see cref="IsCommand"/>.</summary>
    /// <remarks>Options are --name value pairs.</remarks>
    public static int Run(string[] args)
    {
        try
        {
            var named = ParseNamed(args.Skip(1));
            // An unknown command yields exit code 2, apart from 1 for a failed command and 0 for
            // success.
            return args[0] switch
            {
                InitData => RunInitData(named),
                GrantCertAccess => RunGrantCertAccess(named),
                _ => 2
            };
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IdentityNotMappedException
                                       or UnauthorizedAccessException or IOException or CryptographicException)
        {
            Console.Error.WriteLine($"{args[0]} failed: {e.Message}");
            return 1;
        }
    }

    private static int RunInitData(IReadOnlyDictionary<string, string> o)
    {
        var dataPath = Required(o, "path");
        var account = Required(o, "account");
        // A missing or unparsable --port falls back to 8443 without an error.
        var port = int.TryParse(o.GetValueOrDefault("port"), out var parsedPort) ? parsedPort : 8443;
        var certSubject = o.GetValueOrDefault("cert-subject") ?? "";
        var printers = o.GetValueOrDefault("printers") ?? "";

        // Existing folders are secured all the same; an extra trusted owner may be passed with --trust-owner.
        SecurityIdentifier[]? extraOwners = o.TryGetValue("trust-owner", out var extraOwner) ? [new(extraOwner)] : null;
        // The empty name stands for the data folder itself, which is locked down before the
        // folders beneath it.
        foreach (var folder in new[] { "", "Spool", "logs", "Output" })
        {
            LockDown(Path.Combine(dataPath, folder), account, extraOwners);
        }

        // A certificate already in the store is granted to the service account now.
        TryGrantCertAccess(certSubject, account, Console.Out);
        if (o.GetValueOrDefault("service") is { Length: > 0 } serviceName)
        {
            Console.WriteLine(SetDelayedAutoStart(serviceName)
                ? $"Service {serviceName}: delayed automatic start."
                : $"Service {serviceName} is not installed on this machine; start type left alone.");
        }

        // Never overwrite an existing configuration: it holds the installation's API keys and printers.
        var configFile = Path.Combine(dataPath, "appsettings.json");
        // This check comes after the folders are locked down and the certificate and service are
        // handled, so a rerun still applies those steps.
        if (File.Exists(configFile))
        {
            Console.WriteLine($"Keeping the existing configuration {configFile}");
            return 0;
        }
        File.WriteAllText(configFile, BuildInitialConfig(dataPath, port, certSubject, ParsePrinters(printers)));
        Console.WriteLine($"Wrote {configFile}. No API key exists yet: " +
                          $"run '{Environment.ProcessPath} --generate-key <id>' and add the printed entry to LocalPrint:ApiKeys.");
        return 0;
    }

    /// <summary>The initial configuration file produced by --init-data.</summary>
    public static string BuildInitialConfig(string dataPath, int port, string certSubject,
        IReadOnlyList<(string Queue, string Printer)> printers)
    {
        var https = new JsonObject { ["Port"] = port, ["CertSubject"] = certSubject, ["Store"] = "My", ["Location"] = "LocalMachine" };
        var printerArray = new JsonArray();
        foreach (var (queue, printer) in printers)
        {
            printerArray.Add(new JsonObject
            {
                ["Queue"] = queue,
                ["SystemName"] = printer,
                ["Scaling"] = "FitToPage",
                ["MaxDpi"] = 300,
                ["Enabled"] = true
            });
        }

        var root = new JsonObject
        {
            ["LocalPrint"] = new JsonObject
            {
                ["Listen"] = new JsonObject { ["Https"] = https },
                ["Printers"] = printerArray,
                ["ApiKeys"] = new JsonArray(),
                ["Output"] = new JsonObject { ["Mode"] = "Print", ["Folder"] = Path.Combine(dataPath, "Output") },
                ["Spool"] = new JsonObject { ["Path"] = Path.Combine(dataPath, "Spool") }
            }
        };
        // The JSON writer escapes quotes and backslashes in paths and printer names, so any data
        // folder gives a readable file.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Printer assignments parsed from the --printers value.</summary>
    public static List<(string Queue, string Printer)> ParsePrinters(string spec) => InstallArguments.ParsePrinters(spec);

    /// <summary>
    /// Replaces the ACL of <paramref name="path"/> with the one required of this server's folders: SYSTEM and
    /// Administrators keep full control, the service account gets modify access, and nobody else.
    /// The folder is created first; its owner and that of its parents are checked before and after.
    /// </summary>
    /// <remarks>
    /// An existing folder may carry any ACL, so the ACL is overwritten, inheritance from the parent folders is
    /// severed and existing explicit rules are removed.
    /// </remarks>
    public static void LockDown(string path, string account, IEnumerable<SecurityIdentifier>? trustedOwners = null)
    {
        var machineRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var fullPath = Path.GetFullPath(path);
        // The trailing separator makes the prefix match whole folder names only, so a sibling such
        // as "ProgramDataX" is not treated as under the machine data folder.
        var underMachineRoot = fullPath.StartsWith(
            Path.TrimEndingDirectorySeparator(machineRoot) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
        // The first check refuses an existing folder, or a parent, planted by another account
        // before anything is created inside it.
        AssertTrustedOwners(path, underMachineRoot ? machineRoot : null, trustedOwners);
        Directory.CreateDirectory(path);
        // The second check covers folders that CreateDirectory has just made, and a folder that
        // appeared between the two calls.
        AssertTrustedOwners(path, underMachineRoot ? machineRoot : null, trustedOwners);
        var directory = new DirectoryInfo(path);
        var acl = directory.GetAccessControl(AccessControlSections.Access);
        // Protection with preserveInheritance false drops the inherited rules, so nothing from the
        // parent folders reaches the new ACL.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // The rules are copied into a list first because RemoveAccessRuleAll changes the
        // collection being enumerated.
        foreach (var rule in acl.GetAccessRules(includeExplicit: true, includeInherited: false, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList())
        {
            acl.RemoveAccessRuleAll(rule);
        }
        foreach (var wellKnownSid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            acl.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(wellKnownSid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        // An account given as a string starting with "S-1-" is used as a SID; any other string is
        // resolved as an account name and throws IdentityNotMappedException if unknown.
        acl.AddAccessRule(new FileSystemAccessRule(
            ResolveIdentity(account),
            FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        // The ACL is written before the owner change, so a failed owner change still leaves the
        // folder restricted.
        directory.SetAccessControl(acl);

        // Administrators becomes owner of the folder; failing to set the owner is not fatal.
        try
        {
            var owner = directory.GetAccessControl(AccessControlSections.Owner);
            owner.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            directory.SetAccessControl(owner);
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or IOException)
        {
        }
    }

    /// <summary>
    /// Sets the service to start automatically with a delay by writing its Start and DelayedAutostart values in the
    /// registry. Returns false if the service is not installed; a name with characters other than letters, digits,
    /// '-', '.' and '_' is refused.
    /// </summary>
    public static bool SetDelayedAutoStart(string serviceName)
    {
        // Only letters, digits, '-', '.' and '_' are allowed, so the name cannot contain a
        // backslash and reach another registry key.
        if (serviceName.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')))
        {
            throw new ArgumentException($"'{serviceName}' is not a valid service name.");
        }
        // Opening for writing needs administrator rights; without them this throws instead of
        // returning false.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName, writable: true);
        if (key is null)
        {
            return false;
        }
        // Start 2 is automatic start; DelayedAutostart 1 delays it after the other automatic
        // services.
        key.SetValue("Start", 2, RegistryValueKind.DWord);
        key.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
        return true;
    }

    /// <summary>
    /// Grants read access to the private key of a certificate <strong>already in the store</strong> to the service
    /// account, and returns whether it was granted. Without a matching certificate, or when its key file cannot be
    /// found, the reason is written to <paramref name="output"/>.
    /// </summary>
    public static bool TryGrantCertAccess(string? subject, string account, TextWriter output, ICertAccess? access = null)
    {
        // An empty or blank subject means no certificate was asked for, so nothing is written and
        // false is returned.
        if (string.IsNullOrWhiteSpace(subject))
        {
            return false;
        }
        // The access parameter lets the store and file system be replaced, for example in tests;
        // by default the real store and files are used.
        access ??= new RealCertAccess();

        var certificate = access.Find(subject);
        if (certificate is null)
        {
            output.WriteLine(
                $"No valid certificate with a private key and subject '{subject}' is installed yet. " +
                $"After you have installed it in LocalMachine\\My, run: {Environment.ProcessPath} {GrantCertAccess} --cert-subject \"{subject}\"");
            return false;
        }
        var file = access.PrivateKeyFile(certificate);
        if (file is null)
        {
            output.WriteLine($"The private key file of certificate {certificate.Thumbprint} could not be located; grant the service account read access to it manually, or run {GrantCertAccess}.");
            return false;
        }
        access.GrantRead(file, account);
        output.WriteLine($"Granted read access to the private key of certificate {certificate.Thumbprint} (expires {certificate.NotAfter:yyyy-MM-dd}) to {account}.");
        return true;
    }

    private static int RunGrantCertAccess(IReadOnlyDictionary<string, string> o)
    {
        var subject = Required(o, "cert-subject");
        // Without --account the grant goes to the default virtual service account of this server.
        var account = o.GetValueOrDefault("account") ?? "NT SERVICE\\JalnoBexServer";
        return TryGrantCertAccess(subject, account, Console.Out) ? 0 : 1;
    }

    /// <summary>
    /// The physical file of the certificate's RSA private key: the provider that holds the key exposes its unique
    /// name (CNG key name or CryptoAPI container name), which is searched for under %ALLUSERSPROFILE%\Microsoft\Crypto
    /// and all its subfolders.
    /// </summary>
    private static string? FindPrivateKeyFile(X509Certificate2 cert)
    {
        string? uniqueName;
        // The RSA key object is disposed once its name is read; only the name string is kept.
        using (var rsa = cert.GetRSAPrivateKey())
        {
            uniqueName = rsa switch
            {
                RSACng cng => cng.Key.UniqueName,
                RSACryptoServiceProvider csp => csp.CspKeyContainerInfo.UniqueKeyContainerName,
                _ => null
            };
        }
        // A certificate without an RSA private key, or whose provider is neither CNG nor
        // CryptoAPI, yields no file name.
        if (uniqueName is null)
        {
            return null;
        }
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Crypto");
        // The unique name is used as an exact search pattern; the first match in any subfolder is
        // taken.
        return !Directory.Exists(root) ? null :
            Directory.EnumerateFiles(root, uniqueName, SearchOption.AllDirectories).FirstOrDefault();
    }

    private static IdentityReference ResolveIdentity(string identity) =>
        identity.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
            ? new SecurityIdentifier(identity)
            : new NTAccount(identity);

    private static string Required(IReadOnlyDictionary<string, string> o, string name) => InstallArguments.Required(o, name);

    /// <summary>Parses "--name value --name value" pairs.</summary>
    public static Dictionary<string, string> ParseNamed(IEnumerable<string> args) => InstallArguments.ParseNamed(args);

    /// <summary>Access to the certificate store and the private key files.</summary>
    public interface ICertAccess
    {
        X509Certificate2? Find(string subject);
        string? PrivateKeyFile(X509Certificate2 certificate);
        void GrantRead(string file, string account);
    }

    private sealed class RealCertAccess : ICertAccess
    {
        public X509Certificate2? Find(string subject) => CertificateProvider.FindInStore(new HttpsOptions { CertSubject = subject });
        public string? PrivateKeyFile(X509Certificate2 certificate) => FindPrivateKeyFile(certificate);
        public void GrantRead(string file, string account)
        {
            var info = new FileInfo(file);
            var acl = info.GetAccessControl(AccessControlSections.Access);
            // Only read access is added to the existing ACL; no other rule on the key file is
            // removed.
            acl.AddAccessRule(new FileSystemAccessRule(ResolveIdentity(account), FileSystemRights.Read, AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
    }
}
