/*
 * Decides what one launch of the client does. A lone --pdf-worker argument runs the PDF render
 * worker. A leading -- switch runs one command-line action and returns its exit code. Any other
 * arguments are sorted by LaunchArguments: a source file is imported on its own, and everything
 * else goes to the running client, or opens the tray app if no client is running yet.
 */
using JalnoBex.Client.Core;
using JalnoBex.Client.Ipc;
using JalnoBex.Client.Registration;
using JalnoBex.Client.UI;
using JalnoBex.Pdf;

namespace JalnoBex.Client;

internal static class Program
{
    private const string Help = """
        Usage: JalnoBexClient [file.cprint ... | file.cpsource | jalnobex://print?name=<file>.cprint]
          --add-source <CPSRC1 string | file.cpsource> [--replace] [--confirm-environment <name>]
          --list-sources
          --remove-source <keyId> [tenantId [environment]]
          --register      register .cprint, .cpsource and jalnobex: links for this user
          --unregister    remove that registration
          --quit          ask the running client to exit and wait for it
          --help          show this text
        """;

    [STAThread]
    internal static int Main(string[] args)
    {
        // Each print starts the client again with this switch to render in a separate process.
        if (args is ["--pdf-worker"])
        {
            // The worker's exit code becomes the process exit code, and nothing after this runs in
            // the worker process.
            return PdfiumWorkerEngine.RunWorker();
        }

        // Only the first argument is checked for a switch, so such a launch never reaches the tray
        // or the single-instance check.
        if (args.Length > 0 && args[0].StartsWith("--", StringComparison.Ordinal))
        {
            string exe = typeof(Program).Assembly.Location;
            // Lowercasing makes the switches case-insensitive, so --Register also matches. The
            // exact --pdf-worker test above does not lower its argument.
            switch (args[0].ToLowerInvariant())
            {
                case "--help":
                    Console.Out.WriteLine(Help);
                    return 0;
                case "--quit":
                    // Longer than the running client's exit watchdog.
                    return ClientQuit.Run(null, TimeSpan.FromSeconds(10)) ? 0 : 1;
                case "--register":
                    new Registrar(exe).Register();
                    return 0;
                case "--unregister":
                    new Registrar(exe).Unregister();
                    return 0;
                default:
                    // The source commands, and the answer to an unknown switch.
                    return SourceCommands.Run(args, new TrustedSourceStore(SettingsStore.DefaultDirectory, new DpapiProtector()),
                        Console.Out, Console.Error, DateTimeOffset.UtcNow);
            }
        }

        Application.EnableVisualStyles();
        string downloads = KnownFolders.Downloads();
        // The plan read below has four parts: Messages, ImportSource, Accepted and Refused. It is
        // worked out from the arguments, the Downloads folder and FileLength.
        var plan = LaunchArguments.Startup(args, downloads, FileLength);
        if (plan.Messages.Count > 0)
        {
            // Warnings are shown first, joined one per line in a single box, before any import,
            // handoff or tray start.
            MessageBox.Show(string.Join(Environment.NewLine, plan.Messages), TrayBranding.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        if (plan.ImportSource is not null)
        {
            // The import never reaches the single-instance check, so it runs whether or not a
            // client is already running.
            SourceImportFlow.Run(plan.ImportSource, new TrustedSourceStore(SettingsStore.DefaultDirectory, new DpapiProtector()));
            return 0;
        }

        var instance = new SingleInstance();
        if (!instance.TryBecomeOwner())
        {
            // A second launch hands what it was given to the running client and exits.
            foreach (string arg in plan.Accepted)
            {
                instance.Forward(arg);
            }

            // This launch disposes its instance, while the owner hands its instance on to TrayApp.
            instance.Dispose();
            return 0;
        }

        // Links are the accepted arguments that UriCommand parses and that carry a file name, each
        // resolved inside Downloads. Files are the arguments that do not parse at all. An argument
        // that parses but names no file goes into neither list.
        var links = plan.Accepted.Select(UriCommand.Parse).Where(uri => uri?.FileName is not null)
            .Select(uri => UriCommand.ResolveInDownloads(uri!.FileName!, downloads)).ToList();
        var files = plan.Accepted.Where(arg => UriCommand.Parse(arg) is null).ToList();
        Application.Run(new TrayApp(instance, new SettingsStore(SettingsStore.DefaultDirectory), files, plan.Refused, links));
        return 0;
    }

    /// <summary>The file's length, or null when it cannot be read.</summary>
    private static long? FileLength(string path)
    {
        // A missing file throws FileNotFoundException, which is an IOException, so it gives null.
        // Any other exception, such as one for a malformed path, reaches the caller.
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
