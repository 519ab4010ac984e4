using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace JalnoBex.Client.Registration;

/// <summary>
/// Creates and removes JalnoBex's per-user registration. Everything here is
/// HKEY_CURRENT_USER only: no administrator rights, no system-wide handlers, and removing it
/// restores the machine to the state it had before — including anything the registration displaced.
///
/// Why this is not just "register .cprint": Chrome and Edge register every extension they meet
/// under its own ProgId, so whichever browser asks second steals the association from the first.
/// Claiming the *system* extension key instead changes nothing, because browsers resolve
/// downloads through their own internal map and never read it.
///
/// So the steal-proof association is a custom URI scheme. Browsers do not compete for a scheme
/// name nobody else claims, and typing the URL in the address bar bypasses the browser's download
/// handling entirely. The .cprint handler stays as a convenience for anyone shown the file;
/// JobProcessor is what makes opening one safe, and this layer never pretends to be able to
/// prevent it.
/// </summary>
/// <param name="exePath">
/// What Windows should launch. Must already be a path to an *installed* copy, never one inside
/// Downloads or a working folder: registering a temp or source-tree location means every future
/// launch quarantines itself.
/// </param>
public sealed class Registrar(
    string exePath,
    string classesSubKey = @"Software\Classes",
    string runSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run")
{
    public const string Extension = ".cprint";
    public const string ProgId = "JalnoBex.Job";

    /// <summary>
    /// The trusted setup source is a separate association and a separate ProgId, never an
    /// extension of the print-job one. Opening a source builds a pairing plan; opening a job
    /// prints one — conflating them is exactly the confusion the source format exists to remove.
    /// </summary>
    public const string SourceExtension = ".cpsource";
    public const string SourceProgId = "JalnoBex.Source";
    public const string SourceFriendlyName = "JalnoBex trusted source";

    /// <summary>
    /// The browser-resolved way to summon this program from a web page. It is the only
    /// association that survives the stealing described above — so it is the headline mechanism,
    /// and the .cprint handler is the fallback for the cases where the scheme is unavailable.
    /// </summary>
    public const string UriScheme = "jalnobex";

    public const string FriendlyName = "JalnoBex print job";

    // Deliberately not the product name: Windows shows this exact string as the startup entry's name.
    public const string RunValueName = "JalnoBex.Client";

    public void Register(bool includeUriScheme = true, bool autostart = false)
    {
        // Both file associations and the scheme share this one command line. Quoting %1 keeps a
        // path with spaces, or a URL, as a single argument rather than letting it split into
        // several.
        var command = $"\"{exePath}\" \"%1\"";

        using (var ext = Registry.CurrentUser.CreateSubKey($@"{classesSubKey}\{Extension}"))
        {
            // The default value of the extension key names the ProgId that Windows follows to find
            // the open command. A later Register simply overwrites the value, so calling it twice
            // leaves the same state.
            ext.SetValue("", ProgId);
            ext.SetValue("Content Type", "application/x-cprint");
        }
        using (var prog = Registry.CurrentUser.CreateSubKey($@"{classesSubKey}\{ProgId}"))
        {
            prog.SetValue("", FriendlyName);
            prog.SetValue("FriendlyTypeName", FriendlyName);
            // The ",0" suffix selects the first icon resource in the executable. The quotes keep a
            // path with spaces intact.
            using (var icon = prog.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exePath}\",0");
            using (var cmd = prog.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
        }

        // The trusted-source association, as its own ProgId rather than folded into the job one:
        // opening a .cpsource and printing a .cprint are different actions and must stay visibly
        // different when a driver double-clicks either.
        using (var ext = Registry.CurrentUser.CreateSubKey($@"{classesSubKey}\{SourceExtension}"))
        {
            ext.SetValue("", SourceProgId);
            ext.SetValue("Content Type", "application/x-cpsource");
        }
        using (var prog = Registry.CurrentUser.CreateSubKey($@"{classesSubKey}\{SourceProgId}"))
        {
            prog.SetValue("", SourceFriendlyName);
            prog.SetValue("FriendlyTypeName", SourceFriendlyName);
            using (var icon = prog.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exePath}\",0");
            using (var cmd = prog.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
        }
        // The scheme is written or removed on every call, so Register with false also reverses an
        // earlier Register with true.
        if (includeUriScheme)
        {
            // The scheme is what makes the whole design hold: a page hands over a job on a scheme
            // no other application competes for.
            using (var scheme = Registry.CurrentUser.CreateSubKey($@"{classesSubKey}\{UriScheme}"))
            {
                scheme.SetValue("", "URL:JalnoBex");
                // Windows treats a class key as a URL handler only when this empty "URL Protocol"
                // value is present. Without it the browser finds no handler for the scheme.
                scheme.SetValue("URL Protocol", "");
                using (var cmd = scheme.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
            }
        }
        else
        {
            // An install without the scheme must be able to drop it entirely.
            Registry.CurrentUser.DeleteSubKeyTree($@"{classesSubKey}\{UriScheme}", throwOnMissingSubKey: false);
        }
        // Autostart is only ever added here, never removed when false; only Unregister deletes the
        // Run value.
        if (autostart)
        {
            using var run = Registry.CurrentUser.CreateSubKey(runSubKey);
            // Quoting the path keeps a Run entry with spaces from being split at the first space.
            run.SetValue(RunValueName, $"\"{exePath}\"");
        }
    }

    public void Unregister()
    {
        // Only remove the .cprint association if we are still the one holding it. An unconditional
        // delete would discard another program's working registration of the same extension.
        using (var ext = Registry.CurrentUser.OpenSubKey($@"{classesSubKey}\{Extension}"))
        {
            // A missing key gives null, which never equals ProgId, so nothing is deleted in that
            // case.
            if (ext?.GetValue("") as string == ProgId)
            {
                Registry.CurrentUser.DeleteSubKeyTree($@"{classesSubKey}\{Extension}", throwOnMissingSubKey: false);
            }
        }
        // The trusted-source association is checked the same way: only ours, only if still ours.
        using (var ext = Registry.CurrentUser.OpenSubKey($@"{classesSubKey}\{SourceExtension}"))
        {
            if (ext?.GetValue("") as string == SourceProgId)
            {
                Registry.CurrentUser.DeleteSubKeyTree($@"{classesSubKey}\{SourceExtension}", throwOnMissingSubKey: false);
            }
        }
        // The ProgId and scheme keys carry names only this program uses, so they are deleted
        // without an ownership check. Missing keys are ignored, so Unregister can run repeatedly.
        Registry.CurrentUser.DeleteSubKeyTree($@"{classesSubKey}\{ProgId}", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree($@"{classesSubKey}\{SourceProgId}", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree($@"{classesSubKey}\{UriScheme}", throwOnMissingSubKey: false);

        // A missing Run key yields null, and the call below then does nothing.
        using var run = Registry.CurrentUser.OpenSubKey(runSubKey, writable: true);
        run?.DeleteValue(RunValueName, throwOnMissingValue: false);
    }

    public bool IsRegistered()
    {
        // Checks that this install owns both shell commands; the scheme is optional and not checked.
        return OpensWithExe($@"{classesSubKey}\{ProgId}\shell\open\command")
            && OpensWithExe($@"{classesSubKey}\{SourceProgId}\shell\open\command");
    }

    /// <summary>
    /// This is a substring match, not an equality test. The command counts as ours while it
    /// contains exePath anywhere, ignoring case, so extra quoting or arguments around the path do
    /// not matter.
    /// </summary>
    private bool OpensWithExe(string commandKey)
    {
        using var command = Registry.CurrentUser.OpenSubKey(commandKey);
        var value = command?.GetValue("") as string;
        return value != null
            && value.Contains(exePath, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Interprets the browser's well-known URL — the only cross-browser way to summon a handler, since
/// each browser registers the same .cprint extension under its *own* ProgId and the last one
/// registered wins. A web page navigates to these to hand over a printable job.
/// </summary>
public static class UriCommand
{
    public static Result? Parse(string arg)
    {
        // Blank or overlong input is rejected before Uri parsing runs.
        if (string.IsNullOrWhiteSpace(arg) || arg.Length > 512)
        {
            return null;
        }
        if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri))
        {
            return null;
        }
        // Comparing the parsed scheme, not a string prefix, means "jalnobex:" in any letter case
        // passes.
        if (!string.Equals(uri.Scheme, Registrar.UriScheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The host names the action; the query names the file.
        var action = uri.Host.ToLowerInvariant();
        // "start" carries no file, so any query on it is ignored.
        if (action == "start")
        {
            return new Result("start", null);
        }
        if (action != "print")
        {
            return null;
        }

        string? name = null;
        // When "name" appears more than once, the last one wins. A pair without "=" is skipped.
        // For example, "?x=1&name=a.cprint" gives "a.cprint".
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0] == "name")
            {
                // The regex is applied after unescaping, so an encoded "%2F" or "%5C" becomes a
                // slash and then fails the character class.
                name = Uri.UnescapeDataString(kv[1]);
            }
        }
        if (name == null || !SafeName.IsMatch(name))
        {
            return null;
        }
        return new Result("print", name);
    }

    /// <summary>
    /// The URL never carries file bytes. It names a file and we go and read it from Downloads,
    /// where the user put it deliberately.
    /// </summary>
    public static string ResolveInDownloads(string fileName, string downloadsFolder) =>
        Path.Combine(downloadsFolder, fileName);

    public sealed record Result(string Action, string? FileName);

    /// <summary>
    /// Letters, digits and a deliberately small set of punctuation, with the required .cprint
    /// suffix. Spaces are kept: real job names contain them.
    /// </summary>
    private static readonly Regex SafeName = new(@"^[A-Za-z0-9][A-Za-z0-9 _\-\.\(\)]{0,150}\.cprint$", RegexOptions.CultureInvariant);
}
