using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoBex.Server.Config;
using JalnoBex.Server.Platform;
using JalnoBex.Server.Printing.Cups;
using JalnoBex.Server.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Tools;

/// <summary>
/// Linux installation: creates the data folder with its initial configuration, and checks the result of an
/// installation. Kept apart from the Windows commands because the files, the ownership and the checked conditions are Unix properties.
/// </summary>
public static class LinuxInstallCommands
{
    public const string InitData = "--init-data";
    public const string CheckData = "--check-data";

    /// <summary>
    /// Both Windows and Linux use "--init-data", so the caller decides by platform which class
    /// handles it.
    /// </summary>
    public static bool IsCommand(string[] args) => args.Length > 0 && (args[0] == InitData || args[0] == CheckData);

    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        try
        {
            var named = InstallArguments.ParseNamed(args.Skip(1));
            // IsCommand has been checked by the caller, so any first argument other than
            // --init-data is --check-data.
            return args[0] == InitData ? RunInitData(named, output) : RunCheckData(named, output, error);
        }
        catch (ArgumentException e)
        {
            // A bad call (unknown, missing or unusable arguments) exits 2, like the other commands.
            error.WriteLine($"{args[0]}: {e.Message}");
            return 2;
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or IOException)
        {
            error.WriteLine($"{args[0]} failed: {e.Message}");
            return 1;
        }
    }

    private static int RunInitData(IReadOnlyDictionary<string, string> o, TextWriter output)
    {
        var dataPath = InstallArguments.Required(o, "path");
        var port = int.TryParse(o.GetValueOrDefault("port"), out var parsedPort) ? parsedPort : 8443;
        var printers = InstallArguments.ParsePrinters(o.GetValueOrDefault("printers") ?? "");
        // Every printer name is checked before any folder or file is created, so a bad name leaves
        // nothing behind.
        foreach (var (queue, printer) in printers)
        {
            if (!CupsArguments.IsValidQueue(printer))
            {
                throw new ArgumentException($"'{printer}' (queue '{queue}') is not a valid CUPS queue name: letters, digits, '.', '_' and '-' only.");
            }
        }
        var https = new HttpsOptions
        {
            Port = port,
            CertFile = o.GetValueOrDefault("cert-file"),
            KeyFile = o.GetValueOrDefault("key-file"),
            PfxFile = o.GetValueOrDefault("pfx-file"),
            PfxPasswordFile = o.GetValueOrDefault("pfx-password-file"),
        };
        // A key file on its own also triggers the check, so a key without its certificate is
        // refused instead of being written.
        if (CertificateFiles.IsConfigured(https) || !string.IsNullOrWhiteSpace(https.KeyFile))
        {
            // The certificate settings are checked before anything is written.
            var problems = CertificateFiles.Problems(https);
            if (problems.Count > 0)
            {
                throw new ArgumentException(string.Join(" ", problems));
            }
        }

        // Each folder is created and then checked to be safe.
        foreach (var folder in new[] { "", "Spool", "logs", "Output" })
        {
            var path = Path.Combine(dataPath, folder);
            // The empty name is the data folder itself, created and checked before the folders
            // beneath it.
            UnixSecurity.CreateDirectory(path);
            UnixSecurity.AssertSafeFolder(path);
        }

        var configFile = Path.Combine(dataPath, "appsettings.json");
        // An existing configuration is never overwritten, but the folders above have still been
        // created and checked on a rerun.
        if (File.Exists(configFile))
        {
            output.WriteLine($"Keeping the existing configuration {configFile}");
            return 0;
        }
        File.WriteAllText(configFile, BuildInitialConfig(dataPath, https, printers));
        // The file is created with default permissions and restricted only after it is written.
        UnixSecurity.HardenFile(configFile);
        output.WriteLine($"Wrote {configFile}. No API key exists yet: run '{Environment.ProcessPath} --pair --queues <queue>' and enter the code in Business Central.");
        return 0;
    }

    /// <param name="dataPath">The data folder; the output and spool folders are placed under it.</param>
    /// <remarks>
    /// Written with a JSON serializer rather than by substituting text: a folder name or a printer name that contained
    /// a quote or a slash would otherwise produce a file the server cannot read.
    /// </remarks>
    public static string BuildInitialConfig(string dataPath, HttpsOptions https, IReadOnlyList<(string Queue, string Printer)> printers)
    {
        var httpsNode = new JsonObject { ["Port"] = https.Port };
        // A PFX file takes precedence: with one given, any certificate and key file values are
        // left out of the configuration.
        if (!string.IsNullOrWhiteSpace(https.PfxFile))
        {
            httpsNode["PfxFile"] = https.PfxFile;
            if (!string.IsNullOrWhiteSpace(https.PfxPasswordFile))
            {
                httpsNode["PfxPasswordFile"] = https.PfxPasswordFile;
            }
        }
        else
        {
            // Without a PFX both entries are written, as empty strings when not given.
            httpsNode["CertFile"] = https.CertFile ?? "";
            httpsNode["KeyFile"] = https.KeyFile ?? "";
        }
        var printerArray = new JsonArray();
        foreach (var (queue, printer) in printers)
        {
            printerArray.Add(new JsonObject
            {
                ["Queue"] = queue,
                ["SystemName"] = printer,
                ["Scaling"] = "FitToPage",
                ["MaxDpi"] = 300,
                ["Enabled"] = true,
            });
        }
        var root = new JsonObject
        {
            ["LocalPrint"] = new JsonObject
            {
                ["Listen"] = new JsonObject { ["Https"] = httpsNode },
                ["Printers"] = printerArray,
                ["ApiKeys"] = new JsonArray(),
                ["Output"] = new JsonObject { ["Mode"] = "Print", ["Folder"] = Path.Combine(dataPath, "Output") },
                ["Spool"] = new JsonObject { ["Path"] = Path.Combine(dataPath, "Spool") },
            },
        };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static int RunCheckData(IReadOnlyDictionary<string, string> o, TextWriter output, TextWriter error)
    {
        // Without --path the platform's default data folder is checked.
        var dataPath = o.GetValueOrDefault("path") ?? HostPlatform.DefaultDataDir();
        var problems = Check(dataPath, DateTimeOffset.UtcNow);
        foreach (var problem in problems)
        {
            error.WriteLine("PROBLEM " + problem);
        }
        if (problems.Count == 0)
        {
            output.WriteLine($"OK {dataPath}: folders, configuration and certificate files are in order.");
        }
        // Exit code 1 if any problem was found, else 0.
        return problems.Count != 0 ? 1 : 0;
    }

    /// <summary>
    /// Everything the service will need, checked before the service is blamed for it: missing or unsafe folders, a configuration file that does not bind
    /// or validate, certificate files that do not load, a secret that other users can access.
    /// </summary>
    public static List<string> Check(string dataPath, DateTimeOffset now)
    {
        var problems = new List<string>();
        if (!Directory.Exists(dataPath))
        {
            problems.Add($"{dataPath} does not exist (run install.sh, or --init-data).");
            // Without the data folder nothing else can be checked, so the list stops at this one
            // entry.
            return problems;
        }
        foreach (var folder in new[] { "", "Spool", "logs", "Output" })
        {
            var path = Path.Combine(dataPath, folder);
            if (!Directory.Exists(path))
            {
                problems.Add($"{path} does not exist.");
                // A missing folder is reported and the remaining folders are still checked.
                continue;
            }
            try
            {
                UnixSecurity.AssertSafeFolder(path);
            }
            catch (InvalidOperationException e)
            {
                problems.Add(e.Message);
            }
        }

        var configPath = Path.Combine(dataPath, "appsettings.json");
        if (!File.Exists(configPath))
        {
            problems.Add($"{configPath} does not exist.");
            // Without a configuration file the certificate settings are unknown, so checking stops
            // here.
            return problems;
        }
        LocalPrintOptions options;
        try
        {
            // A section that binds to nothing gives default options, which are then validated as
            // such.
            options = new ConfigurationBuilder().AddJsonFile(configPath, optional: false).Build().GetSection("LocalPrint").Get<LocalPrintOptions>() ?? new();
        }
        catch (Exception e) when (e is IOException or FormatException or InvalidDataException)
        {
            problems.Add($"{configPath} is not valid JSON: {e.Message}");
            return problems;
        }
        var validated = new OptionsValidator().Validate(null, options);
        if (validated.Failed)
        {
            problems.AddRange(validated.Failures.Select(f => $"{configPath}: {f}"));
        }

        // Every secret file the configuration names is checked for its mode.
        var https = options.Listen.Https;
        if (https is not null && CertificateFiles.IsConfigured(https))
        {
            // A certificate or key that cannot be loaded is reported here rather than at the first handshake.
            try
            {
                new CertificateFiles().Load(https, now);
            }
            catch (InvalidOperationException e)
            {
                problems.Add(e.Message);
            }
            // Files that are named but missing are skipped here; Load above has already reported
            // them.
            foreach (var secretFile in new[] { https.KeyFile, https.PfxFile, https.PfxPasswordFile }.Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f)))
            {
                var modeProblem = ModeProblem(secretFile!);
                if (modeProblem is not null)
                {
                    problems.Add(modeProblem);
                }
            }
        }
        return problems;
    }

    /// <summary>
    /// On Windows no mode is checked, since Unix file modes do not apply there.
    /// </summary>
    private static string? ModeProblem(string secretFile) =>
        OperatingSystem.IsWindows() ? null : ModeProblem(secretFile, File.GetUnixFileMode(secretFile));

    /// <remarks>
    /// Group read is allowed: a key readable by the service's own group is accepted. Any other group or other permission is reported.
    /// </remarks>
    internal static string? ModeProblem(string secretFile, UnixFileMode mode) =>
        (mode & (UnixFileMode.OtherExecute | UnixFileMode.OtherWrite | UnixFileMode.OtherRead | UnixFileMode.GroupExecute | UnixFileMode.GroupWrite)) != 0
            ? $"{secretFile} is accessible to other users (mode {Convert.ToString((int)mode, 8)}); a private key should be 600, or 640 with the service group as its group."
            : null;
}
