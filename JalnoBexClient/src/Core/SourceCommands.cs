/*
 * Runs one of three trusted-source commands, chosen by the first argument, and returns an exit
 * code: 0 on success, 1 when the command was refused or failed, and 2 for a usage error or an
 * unknown option. Adding a source takes several steps. It strips the flags, has
 * SourceImport.Decide judge the text or file, prints any warnings, and stops on a key rotation
 * unless --replace was given. SourceImport.Confirm then decides the outcome. Results go to output,
 * while warnings and problems go to error.
 */
using JalnoBex.Core;

namespace JalnoBex.Client.Core;

/// <summary>
/// The --add-source, --list-sources and --remove-source commands.
/// </summary>
public static class SourceCommands
{
    public static int Run(string[] args, TrustedSourceStore store, TextWriter output, TextWriter error, DateTimeOffset now)
    {
        // args must hold at least one element, because args[0] is read unchecked. Lowercasing it
        // makes the option names case-insensitive.
        switch (args[0].ToLowerInvariant())
        {
            case "--add-source":
                if (args.Length < 2)
                {
                    error.WriteLine("Usage: --add-source <provisioning string | path to provisioning file> [--replace] [--confirm-environment <name>]");
                    return 2;
                }

                try
                {
                    var arguments = args.Skip(1).ToList();
                    // Every "--replace" is removed wherever it appears and in any casing. The flag
                    // counts as given if at least one was removed.
                    var replace = arguments.RemoveAll(item => string.Equals(item, "--replace", StringComparison.OrdinalIgnoreCase)) > 0;
                    string? confirmation = null;
                    var confirmIndex = arguments.FindIndex(item => string.Equals(item, "--confirm-environment", StringComparison.OrdinalIgnoreCase));
                    if (confirmIndex >= 0)
                    {
                        // When the flag is the last argument, the confirmation becomes an empty
                        // string rather than null, so the fallback further down does not replace
                        // it.
                        confirmation = confirmIndex + 1 < arguments.Count ? arguments[confirmIndex + 1] : "";
                        // This removes the flag and its value, or only the flag when it is last.
                        // For example, with ["x", "--confirm-environment"] the index is 1 and the
                        // count is 2, so Math.Min(2, 1) removes one item.
                        arguments.RemoveRange(confirmIndex, Math.Min(2, arguments.Count - confirmIndex));
                    }

                    // The remaining arguments are rejoined with single spaces, so a path split
                    // across arguments such as ["C:\My", "key.txt"] becomes "C:\My key.txt".
                    var text = string.Join(' ', arguments).Trim();
                    var isString = text.StartsWith(Provisioning.Prefix, StringComparison.Ordinal);
                    // Only a file has its contents read through ReadFile and its zone identifier
                    // passed as the origin. A provisioning string has no origin, so null is
                    // passed.
                    var decision = SourceImport.Decide(isString ? text : ReadFile(text), store, isString ? null : SourceImport.ReadZoneIdentifier(text), now, allowV1: true);
                    // The command stops when nothing was parsed or when the kind is DocumentFile,
                    // Expired or Invalid.
                    if (decision.File is null || !decision.CanTrust)
                    {
                        error.WriteLine("Could not add the source: " + decision.Reason);
                        return 1;
                    }

                    if (decision.LegacyFormat)
                    {
                        error.WriteLine("Warning: the file is in the old format (version 1): it has no user and no expiry, so it can be used again by anyone who gets it.");
                    }
                    // The origin warnings apply only to files, because a string carries no
                    // download origin.
                    if (!isString && decision.ForeignOrigin)
                    {
                        error.WriteLine("Warning: the file was not downloaded from a Business Central site" + (decision.DownloadedFrom is null ? " (no origin is recorded)." : " (it came from " + decision.DownloadedFrom + ")."));
                    }
                    if (!isString && decision.OriginMismatch)
                    {
                        error.WriteLine("Warning: the address the file was downloaded from names another tenant or environment than the file does.");
                    }
                    // A rotation needs an explicit --replace before Confirm is reached, even
                    // though it is not a conflict.
                    if (decision.Kind == ImportKind.Rotation && !replace)
                    {
                        error.WriteLine(
                            $"This adds a new key for {decision.StoredUserName}; the old key {decision.OldKeyId} (trusted since {decision.StoredAdded:yyyy-MM-dd}) " +
                            "is removed after the first print with the new key. Run the command again with --replace to confirm.");
                        return 1;
                    }
                    // For a Conflict with no --confirm-environment, the file's own environment
                    // name is supplied as the confirmation. Other kinds keep null.
                    confirmation ??= decision.Kind == ImportKind.Conflict ? decision.File.Environment : null;

                    // Any result not listed here falls through to the success message.
                    switch (SourceImport.Confirm(decision, store, now, confirmation, replace))
                    {
                        case ImportResult.NeedsEnvironmentName:
                            error.WriteLine("This PC trusts other tenants only. Tenant " + decision.File.TenantId + " is new here. If you expect it, run the command again with --confirm-environment \"" + decision.File.Environment + "\" (type the environment name). The name is an acknowledgement, not authentication.");
                            return 1;
                        case ImportResult.NeedsReplace:
                            error.WriteLine(
                                "A key with the same tenant, environment and key id is already trusted, with a different secret " +
                                $"(current fingerprint {decision.ExistingFingerprint}, new fingerprint {decision.NewFingerprint}). " +
                                "If you expect this (the key was regenerated in Business Central), run the command again with --replace.");
                            return 1;
                        case ImportResult.NeedsReconfirm:
                            error.WriteLine("The trusted sources changed while the command ran. Run it again.");
                            return 1;
                        case ImportResult.Refused:
                            error.WriteLine("Could not add the source: " + decision.Reason);
                            return 1;
                    }

                    output.WriteLine($"Trusted source added ({Describe(decision)}): tenant {decision.File.TenantId}, environment '{decision.File.Environment}', key {decision.File.KeyId}, fingerprint {decision.NewFingerprint}.");
                    return 0;
                }
                catch (Exception exception) when (exception is FormatException or IOException or UnauthorizedAccessException)
                {
                    // Only format, I/O and access errors are reported here; any other exception
                    // propagates to the caller.
                    error.WriteLine("Could not add the source: " + exception.Message);
                    return 1;
                }

            case "--list-sources":
                // An empty store is reported but still returns 0.
                var sources = store.List();
                if (sources.Count == 0)
                {
                    output.WriteLine("No trusted sources. Signed documents will be refused until one is added.");
                }
                foreach (var source in sources)
                {
                    output.WriteLine($"{source.TenantId}  {source.Environment}  key {source.KeyId}  added {source.Added:yyyy-MM-dd}");
                }
                return 0;

            case "--remove-source":
                if (args.Length < 2)
                {
                    error.WriteLine("Usage: --remove-source <keyId> [tenantId [environment]]");
                    return 2;
                }
                // The tenant and environment narrow the match only when they are given. Arguments
                // after the fourth are ignored.
                var removed = store.Remove(args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);
                // Matching nothing counts as a failure and returns 1, not 0.
                if (removed == 0)
                {
                    error.WriteLine("No trusted source matches.");
                    return 1;
                }
                output.WriteLine($"Removed {removed} trusted source(s).");
                return 0;

            default:
                error.WriteLine("Unknown option. Use --help.");
                return 2;
        }
    }

    /// <summary>
    /// Turns the decision kind into the phrase used in the success message. Any kind not listed
    /// here reads as "new".
    /// </summary>
    private static string Describe(SourceDecision decision) => decision.Kind switch
    {
        ImportKind.Refresh => "already trusted, refreshed",
        ImportKind.Rotation => "new key; old key " + decision.OldKeyId + " is removed after the first print with the new key",
        ImportKind.Conflict => "replaced a key with another secret",
        ImportKind.OtherTenant => "new tenant",
        _ => "new",
    };

    /// <summary>
    /// Reads a provisioning file; a path that does not exist is reported as a format error.
    /// </summary>
    private static string ReadFile(string path)
    {
        // A missing path is raised as a FormatException, so the add command's catch reports it
        // with the other parse errors.
        if (!File.Exists(path))
        {
            throw new FormatException("That is neither a provisioning string nor an existing file.");
        }

        return SourceImport.ReadFile(path);
    }
}
