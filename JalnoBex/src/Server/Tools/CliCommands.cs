/*
 * Handles the server's command line options. IsCommand decides whether the arguments are a command
 * rather than a server start, and RunAsync dispatches on them and returns a process exit code: 0
 * for success, 1 when the operation fails and 2 for wrong usage. Install commands go to the
 * Windows or the Linux installer depending on the running OS; the other commands are matched by
 * their first argument. Pair, RevokeKey and ListKeys take their paths, clock and writers as
 * parameters, while GenerateKey, ListPrinters and TestPrintAsync write straight to the console.
 * Pair and RevokeKey both go through PairingStore, and RevokeKey edits the config file under that
 * store's lock.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalnoBex.Server.Config;
using JalnoBex.Server.Platform;
using JalnoBex.Server.Printing;
using JalnoBex.Server.Security;

namespace JalnoBex.Server.Tools;

/// <summary>Command line options handled before the service host starts.</summary>
public static class CliCommands
{
    /// <summary>
    /// RunAsync reads args[0] without a length check, so an empty array must not reach it. Here an
    /// empty array is never a command.
    /// </summary>
    public static bool IsCommand(string[] args)
    {
        // True when the first word is one of the listed options, or when either installer
        // recognises the arguments.
        return args.Length > 0
            && (args[0] is "--generate-key" or "--pair" or "--help"
                or "--revoke-key" or "--test-print"
                or "--list-keys" or "--list-printers"
                || IsInstallCommand(args));
    }

    /// <summary>Both forms on every platform, so a command word never starts the server; RunAsync routes by platform.</summary>
    private static bool IsInstallCommand(string[] args) => InstallCommands.IsCommand(args) || LinuxInstallCommands.IsCommand(args);

    /// <summary>Runs a command line option and returns the process exit code.</summary>
    public static async Task<int> RunAsync(string[] args, LocalPrintOptions options, string? dataDir = null)
    {
        // On Windows a Linux-only install word is not caught here or in the next check. It reaches
        // the switch, has no case there, and ends at the usage text with exit code 2.
        if (OperatingSystem.IsWindows() && InstallCommands.IsCommand(args))
        {
            return InstallCommands.Run(args);
        }
        // --init-data means the Linux form off Windows; a command of the other platform falls
        // through to the usage text below.
        if (!OperatingSystem.IsWindows() && LinuxInstallCommands.IsCommand(args))
        {
            return LinuxInstallCommands.Run(args, Console.Out, Console.Error);
        }

        // An unknown first word, or --test-print without a target, breaks out to the usage text
        // below.
        switch (args[0])
        {
            case "--generate-key":
                // The key id defaults to "bc-prod" when no second argument is given.
                GenerateKey(args.Skip(1).FirstOrDefault() ?? "bc-prod");
                return 0;
            case "--pair":
                // An explicit dataDir argument overrides the platform's default data directory for
                // this command and the next two.
                return Pair(args.Skip(1).ToArray(), options,
                    new ServerPaths(dataDir ?? DefaultDataDir()),
                    TimeProvider.System, Console.Out, Console.Error);
            case "--revoke-key":
                return RevokeKey(args.Skip(1).ToArray(),
                    new ServerPaths(dataDir ?? DefaultDataDir()), Console.Out, Console.Error);
            case "--list-keys":
                return ListKeys(args.Skip(1).ToArray(), options,
                    new ServerPaths(dataDir ?? DefaultDataDir()), Console.Out, Console.Error);
            case "--list-printers":
                ListPrinters(options);
                return 0;
            case "--test-print":
                // The target is required, an optional third argument is a PDF path, and any
                // further arguments are ignored.
                if (args.Length >= 2)
                {
                    return await TestPrintAsync(options, args[1], args.Length > 2 ? args[2] : null);
                }

                break;
        }

        Console.WriteLine("""
            JalnoBexServer commands:
              --generate-key [id]               Create an API key and print the config entry (hash only).
              --pair --queues "A,B"|* [--label text] [--minutes n]
                                                Create a single-use pairing code for Business Central (shown once, valid 10 minutes by default).
                                                --queues is required: name the queues the new API key may use, or * for all.
              --revoke-key <keyId>              Disable an API key (sets Enabled to false in appsettings.json; takes effect within seconds).
              --list-keys [--json]              List the API keys: id, label (the Business Central environment of a paired key), queues,
                                                created, last used (up to about 30 seconds old) and whether the key is enabled.
              --list-printers                   List printers visible to this account and the configured queues.
              --test-print <queue|name> [pdf]   Print a test page (a configured Queue, or an installed printer name).
            Windows:
              --init-data --path <dir> --account <acct> [--port n] [--cert-subject s] [--printers "q=Printer;q2=Printer2"]
                                                Create the data folders with restricted rights and a first appsettings.json (no API key).
              --grant-cert-access --cert-subject <s> [--account <acct>]
                                                Give the service account read access to the certificate's private key (after a renewal).
            Linux:
              --init-data --path <dir> [--port n] [--printers "q=cupsqueue;q2=cupsqueue2"]
                          [--cert-file f --key-file f | --pfx-file f [--pfx-password-file f]]
                                                Create the data folders (owner only) and a first appsettings.json (no API key).
              --check-data [--path <dir>]       Check the data folders, appsettings.json and the certificate files; exit 1 on a problem.
            """);

        // Reaching the usage text is a success only for --help; every other unmatched command
        // exits with 2.
        return args[0] == "--help" ? 0 : 2;
    }

    private static string DefaultDataDir() => HostPlatform.DefaultDataDir();

    /// <summary>
    /// Creates a single-use pairing code for the queues it may unlock.
    /// </summary>
    public static int Pair(string[] args, LocalPrintOptions options, ServerPaths paths, TimeProvider time,
        TextWriter output, TextWriter error)
    {
        try
        {
            string? queues = null;
            string? label = null;
            string? minutes = null;
            // Each flag takes the next argument through ++i. A flag at the end has no value, fails
            // its when-guard and falls to default, so it is reported as incomplete. A repeated
            // flag overwrites the earlier value.
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--queues" when i + 1 < args.Length: queues = args[++i]; break;
                    case "--label" when i + 1 < args.Length: label = args[++i]; break;
                    case "--minutes" when i + 1 < args.Length: minutes = args[++i]; break;
                    default:
                        error.WriteLine($"Unknown or incomplete argument '{args[i]}'. " +
                            "Usage: --pair --queues \"A,B\"|* [--label text] [--minutes n]");
                        return 2;
                }
            }

            // The configured lifetime is used unless --minutes replaces it.
            var lifetime = options.Pairing.CodeLifetime;
            if (minutes is not null)
            {
                // For example "15" becomes 15 minutes, while "0", "90" or "abc" exit with 2.
                if (!int.TryParse(minutes, out var asked) || asked is < 1 or > 60)
                {
                    error.WriteLine("--minutes must be between 1 and 60.");
                    return 2;
                }
                lifetime = TimeSpan.FromMinutes(asked);
            }
            // This also checks the configured lifetime, which is not otherwise validated when
            // --minutes is absent.
            if (lifetime <= TimeSpan.Zero || lifetime > TimeSpan.FromMinutes(60))
            {
                error.WriteLine("Pairing:CodeLifetime must be positive and at most 60 minutes.");
                return 2;
            }

            if (string.IsNullOrWhiteSpace(queues))
            {
                error.WriteLine("--queues is required: name the queues the new API key may use (--queues \"A,B\"), " +
                    "or * for all of them.");
                return 2;
            }
            // For example "A, ,B" becomes ["A", "B"]. A value such as "," passes the blank check
            // above but leaves no names, and is then treated as all queues.
            var allowed = queues.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (allowed.Count == 0)
            {
                allowed = ["*"];
            }
            // Any "*" collapses the list to exactly ["*"], so "A,*" grants all queues and no names
            // are validated. The output line below relies on allowed[0] being the star.
            if (allowed.Contains("*"))
            {
                allowed = ["*"];
            }
            else
            {
                // Names are matched case-insensitively against the configured queues but kept as
                // typed. One unknown name rejects the whole request.
                var unknown = allowed.Where(q => !options.Printers.Any(p => string.Equals(p.Queue, q, StringComparison.OrdinalIgnoreCase))).ToList();
                if (unknown.Count > 0)
                {
                    error.WriteLine($"Unknown queue(s): {string.Join(", ", unknown)}. " +
                        $"Configured queues: {string.Join(", ", options.Printers.Select(p => p.Queue))}.");
                    return 2;
                }
            }

            // The label is optional; when given, it is limited to 40 characters with no control
            // characters.
            if (label is not null && (label.Length > 40 || label.Any(char.IsControl)))
            {
                error.WriteLine("--label must be at most 40 characters without control characters.");
                return 2;
            }

            var store = new PairingStore(paths, time);
            // The configured MaxOutstandingCodes limit is passed along to the store. A
            // PairingStoreException from it is caught below and gives exit code 1.
            var (code, codeId, validUntil) = store.Create(allowed, label, lifetime, options.Pairing.MaxOutstandingCodes);

            output.WriteLine("Pairing code (shown once, single use): " + PairingCodes.Format(code));
            // The minutes are truncated to a whole number, and the expiry is converted to local
            // time for display only.
            output.WriteLine($"Valid for {(int)lifetime.TotalMinutes} minutes (until {validUntil.ToLocalTime():HH:mm}). Code id: {codeId}");
            output.WriteLine("Queues: " + (allowed[0] == "*" ? "all" : string.Join(", ", allowed)));
            output.WriteLine();
            output.WriteLine("In Business Central open the printer, choose 'Pair with Server', enter the server address and this code.");
            return 0;
        }
        catch (Exception ex) when (ex is PairingStoreException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types become exit code 1; any other exception propagates
            // to the caller.
            error.WriteLine("Could not create a pairing code: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Disables an API key in the config file.
    /// </summary>
    public static int RevokeKey(string[] args, ServerPaths paths, TextWriter output, TextWriter error)
    {
        // Exactly one argument is accepted, and it must not be blank or look like a flag.
        if (args.Length != 1 || string.IsNullOrWhiteSpace(args[0]) || args[0].StartsWith("--", StringComparison.Ordinal))
        {
            error.WriteLine("Usage: --revoke-key <keyId>");
            return 2;
        }

        try
        {
            var store = new PairingStore(paths, TimeProvider.System);
            // The config file edit runs inside PairingStore.WithLock, and its boolean result
            // passes back out. False means no key with this id was in the file.
            var found = store.WithLock(() => new ApiKeyFileWriter(paths).SetEnabled(args[0], false));
            if (!found)
            {
                error.WriteLine($"There is no API key with the id '{args[0]}' in {paths.ConfigFile}.");
                return 1;
            }

            output.WriteLine($"API key '{args[0]}' is disabled. The running service stops accepting it within a few seconds.");
            return 0;
        }
        catch (Exception ex) when (ex is ConfigNotWritableException or PairingStoreException or IOException or UnauthorizedAccessException)
        {
            error.WriteLine("Could not revoke the key: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Lists the API keys with their label and queue restriction, so a paired Business Central
    /// environment can be matched to its key.
    /// </summary>
    public static int ListKeys(string[] args, LocalPrintOptions options, ServerPaths paths,
        TextWriter output, TextWriter error)
    {
        var asJson = false;
        // Only --json is accepted. Any other argument exits with 2 before anything is read.
        foreach (var a in args)
        {
            if (a == "--json")
            {
                asJson = true;
            }
            else
            {
                error.WriteLine($"Unknown argument '{a}'. Usage: --list-keys [--json]");
                return 2;
            }
        }

        // Last-used times are looked up by key id. A key with no entry shows null in JSON and
        // "never" in the table.
        var usage = KeyUsageFile.Read(paths);

        if (asJson)
        {
            var jsonKeys = new JsonArray();
            foreach (var k in options.ApiKeys)
            {
                // Times are written as UTC to the second, for example 2020-01-02T03:04:05Z. A
                // missing creation time or usage entry becomes JSON null. With no keys, the output
                // is an empty array instead of the text-mode message.
                jsonKeys.Add(new JsonObject
                {
                    ["id"] = k.Id,
                    ["label"] = k.Label,
                    ["queues"] = new JsonArray(k.AllowedPrinters.Select(q => (JsonNode?)JsonValue.Create(q)).ToArray()),
                    ["createdUtc"] = k.CreatedUtc?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    ["lastUsedUtc"] = usage.TryGetValue(k.Id, out var used)
                        ? used.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) : null,
                    ["enabled"] = k.Enabled,
                });
            }
            output.WriteLine(jsonKeys.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }

        // Besides telling the user, this check guards the table code, because rows.Max throws on
        // an empty sequence.
        if (options.ApiKeys.Count == 0)
        {
            output.WriteLine("There are no API keys. Create one with --pair or --generate-key.");
            return 0;
        }

        static string FormatCreated(ApiKeyOptions k) => k.CreatedUtc?.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) ?? "";
        string FormatLastUsed(ApiKeyOptions k) => usage.TryGetValue(k.Id, out var t)
            ? t.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) : "never";

        // The cells follow the header order, and the widths below index both arrays by column.
        var rows = options.ApiKeys.Select(k => new[]
        {
            k.Id, k.Label, string.Join(",", k.AllowedPrinters), FormatCreated(k), FormatLastUsed(k), k.Enabled ? "yes" : "NO",
        }).ToList();
        var headers = new[] { "Id", "Label", "Queues", "Created", "Last used", "Enabled" };
        // Each width is the longer of the header and the longest cell. For example, "Id" with ids
        // "a" and "bc-prod" gives 7.
        var widths = headers.Select((h, i) => Math.Max(h.Length, rows.Max(r => r[i].Length))).ToArray();

        // Cells are padded to their column width and joined with two spaces. TrimEnd removes the
        // padding after the last column.
        string FormatRow(string[] cells) => string.Join("  ", cells.Select((c, i) => c.PadRight(widths[i]))).TrimEnd();
        output.WriteLine(FormatRow(headers));
        foreach (var row in rows)
        {
            output.WriteLine(FormatRow(row));
        }
        return 0;
    }

    /// <summary>
    /// 32 bytes from the cryptographic random generator give 44 base64 characters ending in one
    /// '='. After trimming, the key is 43 characters.
    /// </summary>
    public static string NewKey() => Base64Url(RandomNumberGenerator.GetBytes(32));

    // base64url without padding (RFC 4648: '-' '_').
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The plain key is only printed, never stored. The printed config entry holds just its hash,
    /// and its "&lt;queue&gt;" placeholder must be edited by hand.
    /// </summary>
    private static void GenerateKey(string id)
    {
        var key = NewKey();
        Console.WriteLine("API key (enter in Business Central, shown once): " + key);
        Console.WriteLine();
        Console.WriteLine("Add to LocalPrint:ApiKeys in appsettings.json:");
        // Doubled braces in the interpolated string produce literal { and } in the JSON text.
        Console.WriteLine($"{{ \"Id\": \"{id}\", \"KeyHash\": \"{ApiKeyStore.Hash(key)}\", \"AllowedPrinters\": [ \"<queue>\" ], \"Enabled\": true }}");
    }

    private static void ListPrinters(LocalPrintOptions options)
    {
        // The domain prefix is added only on Windows; elsewhere only the user name is shown.
        var identity = OperatingSystem.IsWindows() ? $"{Environment.UserDomainName}\\" : "";
        Console.WriteLine($"Printers visible to {identity}{Environment.UserName}:");
        foreach (var name in PrinterBackends.InstalledPrinters().Names())
        {
            // Each installed printer is matched to a configured queue by its SystemName, ignoring
            // case, and the first match's queue is shown.
            var configured = options.Printers.FirstOrDefault(p => string.Equals(p.SystemName, name, StringComparison.OrdinalIgnoreCase));
            var tags = (PrinterRegistry.IsVirtual(name) ? " [virtual]" : "")
                + (configured is null ? "" : " [queue: " + configured.Queue + "]");
            Console.WriteLine("  " + name + tags);
        }
    }

    /// <summary>Prints a test PDF directly, without going through the queue or the service.</summary>
    private static async Task<int> TestPrintAsync(LocalPrintOptions options, string target, string? pdfPath)
    {
        // The target is first looked up as a configured queue name. Otherwise it is used as an
        // installed printer name in a temporary entry whose queue and system name are both the
        // target.
        var printer = options.Printers.FirstOrDefault(p => string.Equals(p.Queue, target, StringComparison.OrdinalIgnoreCase))
            ?? new PrinterOptions { Queue = target, SystemName = target };

        // A new GUID in the file name keeps concurrent runs from sharing a temp file.
        var path = pdfPath ?? Path.Combine(Path.GetTempPath(), $"pelleno-printer-server-test-{Guid.NewGuid():N}.pdf");
        // Only the generated page is written here and deleted in finally; a PDF given by the user
        // is left in place.
        if (pdfPath is null)
        {
            await File.WriteAllBytesAsync(path, TestPdf.Create(1, "JalnoBexServer test page"));
        }

        try
        {
            // The whole print call is cancelled once the configured submit timeout elapses.
            using var cts = new CancellationTokenSource(options.Printing.SubmitTimeout);
            var sent = await PrinterBackends.Printer(() => null, () => options.Printing.SubmitTimeout).PrintAsync(path, "JalnoBexServer test", printer, options.Limits.MaxPages, cts.Token);
            Console.WriteLine($"Sent {sent} page(s) to '{printer.SystemName}'.");
            return 0;
        }
        catch (Exception ex)
        {
            // The inner exception's message is appended because it often carries the underlying
            // printing error.
            Console.Error.WriteLine("Test print failed: " + ex.Message + (ex.InnerException is null ? "" : " (" + ex.InnerException.Message + ")"));
            return 1;
        }
        finally
        {
            if (pdfPath is null)
            {
                File.Delete(path);
            }
        }
    }
}
