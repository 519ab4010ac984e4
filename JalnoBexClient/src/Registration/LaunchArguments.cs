using System.Collections.Generic;
using System.Linq;

namespace JalnoBex.Client.Registration;

/// <summary>
/// Decides what a launch may do with what it was handed, before any of it is acted on.
///
/// Pure: the Downloads folder is a parameter and no registry or file is touched, so every branch
/// is checkable in microseconds.
///
/// A URI of our scheme is accepted only as the first argument and only in a shape
/// <see cref="UriCommand.Parse"/> accepts. Other arguments must be drive-absolute local paths;
/// UNC paths are refused.
/// </summary>
public static class LaunchArguments
{
    /// <summary>
    /// This must match Registrar.SourceExtension, or Startup would not recognise files that the
    /// association hands over.
    /// </summary>
    public const string SourceExtension = Registrar.SourceExtension;

    /// <summary>
    /// What a launch may act on, in argument order, and what it refused; every accepted path
    /// still passes the same verifier a double-clicked file does.
    /// </summary>
    public sealed record Plan(
        IReadOnlyList<string> Accepted,
        IReadOnlyList<string> Refused);

    /// <summary>
    /// The deliberately wide path. .cprint files, URIs, extra arguments and unexpected companion
    /// shell arguments remain inspectable here. Real application startup uses
    /// <see cref="Startup"/>, which is stricter.
    /// </summary>
    public static Plan Select(string[] args, string downloadsFolder)
    {
        var accepted = new List<string>();
        var refused = new List<string>();

        // When the first argument is our URI, the whole launch is treated as a URI launch. Every
        // later argument is refused unread, even a valid local path.
        if (args.Length > 0 && IsOurUri(args[0]))
        {
            if (UriCommand.Parse(args[0]) != null)
            {
                accepted.Add(args[0]);
            }
            else
            {
                refused.Add(args[0]);
            }
            refused.AddRange(args.Skip(1));
            return new Plan(accepted, refused);
        }

        foreach (var arg in args)
        {
            // Anything Parse accepts must start with our scheme, and that scheme was not the first
            // argument here, so it is refused.
            if (UriCommand.Parse(arg) != null)
            {
                refused.Add(arg); // our scheme, but only accepted as the first argument
            }
            else if (IsAcceptableLocalPath(arg))
            {
                accepted.Add(arg);
            }
            else
            {
                refused.Add(arg);
            }
        }
        return new Plan(accepted, refused);
    }

    public const long MaxSourceFileBytes = 8 * 1024;

    /// <summary>
    /// Ordinary startup selection. Normal application launch accepts either one valid local
    /// <c>.cpsource</c> file on its own, or the non-source arguments <see cref="Select"/> accepts.
    /// Everything else is refused.
    /// </summary>
    public static StartupPlan Startup(string[] args, string downloadsFolder, Func<string, long?> fileLength)
    {
        var messages = new List<string>();
        // The source route is taken only for exactly one argument. A .cpsource alongside anything
        // else drops to the general route below, where it is refused.
        if (args.Length == 1 && IsSource(args[0]))
        {
            if (!IsAcceptableLocalPath(args[0]))
            {
                messages.Add("The file is not on a local drive, so it was not opened (network paths are refused).");
                return new(null, [], [args[0]], messages);
            }
            // Index 1 is the drive colon, so the search starts at 2. Any later colon, as in
            // "C:\a.cpsource:s", marks an alternate data stream.
            if (args[0].IndexOf(':', 2) >= 0)
            {
                messages.Add("The path names a data stream, not a plain file, so it was not opened.");
                return new(null, [], [args[0]], messages);
            }
            // The length function returns null when the file cannot be read. Its absence is
            // treated as unreadable, not as empty.
            var length = fileLength(args[0]);
            if (!length.HasValue)
            {
                messages.Add("The file could not be read.");
                return new(null, [], [args[0]], messages);
            }
            // The limit is 8 * 1024 = 8192 bytes, reported to the user as "8 KB". A file of
            // exactly 8192 bytes is accepted.
            if (length > MaxSourceFileBytes)
            {
                messages.Add($"The file is too large to be a trusted source file (the limit is {MaxSourceFileBytes / 1024} KB).");
                return new(null, [], [args[0]], messages);
            }
            return new(args[0], [], [], messages);
        }

        var ordinary = Select(args, downloadsFolder);
        var printable = ordinary.Accepted.Where(arg => !IsSource(arg)).ToList();
        var refused = ordinary.Refused.ToList();
        foreach (var source in ordinary.Accepted.Where(IsSource))
        {
            refused.Add(source); // a source file is only opened on its own
            messages.Add("A trusted source file is opened on its own, not together with other files: " + Path.GetFileName(source));
        }
        return new(null, printable, refused, messages);
    }

    private static bool IsSource(string arg) => arg.EndsWith(SourceExtension, StringComparison.OrdinalIgnoreCase);
    private static bool IsOurUri(string arg) => arg.StartsWith($"{Registrar.UriScheme}:", StringComparison.OrdinalIgnoreCase);

    public sealed record StartupPlan(
        string? ImportSource,
        IReadOnlyList<string> Accepted,
        IReadOnlyList<string> Refused,
        IReadOnlyList<string> Messages);

    /// <summary>
    /// A plausible on-disk path: drive-absolute, no embedded null, not pathologically long.
    /// <see langword="true"/> still says nothing about whether the file exists or is a genuine
    /// job — that is the verifier's question, answered by bytes.
    /// </summary>
    public static bool IsAcceptableLocalPath(string path)
    {
        // The null-character check runs before the path reaches any file API.
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaxPathLength || path.IndexOf('\0') >= 0)
        {
            return false;
        }
        // Only a drive-absolute path ("C:\..." or "C:/...") is accepted; a UNC path ("\\host\share")
        // or anything else is refused, since resolving a remote host is not a thing a print launch
        // should do.
        // Off Windows a rooted path counts as local.
        if (OperatingSystem.IsWindows() && !(path.Length >= 4 && char.IsAsciiLetter(path[0]) && path[1] == ':'
            && (path[2] is '/' or '\\')))
        {
            return false;
        }
        return Path.IsPathFullyQualified(path);
    }

    /// <summary>
    /// A sanity cap against pathological input, not a security boundary. Legitimate desktop paths
    /// can run past 512 characters, so the cap is 1024.
    /// </summary>
    private const int MaxPathLength = 1024;
}
