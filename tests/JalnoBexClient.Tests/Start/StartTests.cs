/*
 * Runs the client's start-up paths in-process. Program.Main runs with captured console streams to
 * check switches and exit codes. Registrar works on a throwaway registry branch under the current
 * user. Each SingleInstance owner and forwarder runs on its own thread under a unique scope name,
 * so tests cannot collide. LaunchArguments, UriCommand and SettingsStore are checked as plain
 * functions over argument lists, URIs and settings files. The PDF test starts the assembly holding
 * Program as a separate worker process through IsolatedPdfRenderer.
 */
using JalnoBex.Client.Core;
using JalnoBex.Client.Ipc;
using JalnoBex.Client.Printing.Pdf;
using JalnoBex.Client.Registration;
using JalnoBex.Client.UI;
using JalnoBex.Isolation;
using JalnoBex.Server.Tools;
using Microsoft.Win32;

namespace JalnoBex.Client.Tests.Start;

/// <summary>The jobs of the client's start: its switches, registration, one instance, the PDF worker.</summary>
public class StartTests
{
    /// <summary>
    /// Serialises RunMain calls, since Console.SetOut and SetError swap process-wide writers; two
    /// tests redirecting at once would capture each other's output or restore the wrong writer.
    /// </summary>
    private static readonly object ConsoleGate = new();

    private static string TempDir()
    {
        // A GUID in N format (32 hex digits, no dashes) gives each call its own folder, so
        // parallel tests and earlier runs never share one; nothing removes it afterwards.
        var dir = Path.Combine(Path.GetTempPath(), "jalnobex-start-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Calls the client's entry point directly and returns its exit code together with everything
    /// it wrote to standard output and standard error.
    /// </summary>
    private static (int Code, string Out, string Error) RunMain(params string[] args)
    {
        lock (ConsoleGate)
        {
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            var output = new StringWriter();
            var error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                return (Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                // Restoring in finally means an exception thrown by Main still leaves the console
                // writers as they were for the tests that follow.
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }
    }

    [Fact]
    public void Help_prints_the_switches_and_an_unknown_switch_exits_2()
    {
        var help = RunMain("--help");
        // Help must succeed with 0 and name every management switch, including --quit.
        Assert.Equal(0, help.Code);
        foreach (var option in new[] { "--add-source", "--list-sources", "--remove-source", "--register", "--unregister", "--quit" })
        {
            Assert.Contains(option, help.Out);
        }

        // The data folder variable is set to a fresh absolute temp folder, which ResolveDirectory
        // accepts, so this run resolves its data folder there.
        Environment.SetEnvironmentVariable(SettingsStore.DataDirectoryVariable, TempDir());
        var unknown = RunMain("--frobnicate");
        // An unknown switch is a usage error: exit code 2, with a pointer to --help written to
        // standard error rather than standard output.
        Assert.Equal(2, unknown.Code);
        Assert.Contains("--help", unknown.Error);
    }

    [Fact]
    public void Register_then_unregister_adds_and_removes_the_keys()
    {
        // Registrar takes its Classes and Run key paths as arguments, so the test works under a
        // unique branch of HKEY_CURRENT_USER.
        string root = @"Software\JalnoBexTests\" + Guid.NewGuid().ToString("N");
        string classes = root + @"\Classes";
        var registrar = new Registrar(Path.Combine(TempDir(), "JalnoBexClient.exe"), classes, root + @"\Run");
        try
        {
            registrar.Register();
            Assert.True(registrar.IsRegistered());
            // Each extension's default value must name its ProgId, and the scheme key needs an
            // empty URL Protocol value, which Windows requires before it treats a key as a URL
            // scheme.
            using (var ext = Registry.CurrentUser.OpenSubKey(classes + @"\.cprint")) Assert.Equal(Registrar.ProgId, ext?.GetValue(""));
            using (var ext = Registry.CurrentUser.OpenSubKey(classes + @"\.cpsource")) Assert.Equal(Registrar.SourceProgId, ext?.GetValue(""));
            using (var scheme = Registry.CurrentUser.OpenSubKey(classes + @"\jalnobex")) Assert.Equal("", scheme?.GetValue("URL Protocol"));

            // Another program holding .cprint by then keeps it.
            using (var ext = Registry.CurrentUser.CreateSubKey(classes + @"\.cprint")) ext.SetValue("", "Other.Viewer");
            // Unregister removes .cpsource and the scheme key, but leaves .cprint once its default
            // value names another program.
            registrar.Unregister();
            Assert.False(registrar.IsRegistered());
            Assert.Null(Registry.CurrentUser.OpenSubKey(classes + @"\.cpsource"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(classes + @"\jalnobex"));
            using (var ext = Registry.CurrentUser.OpenSubKey(classes + @"\.cprint")) Assert.Equal("Other.Viewer", ext?.GetValue(""));
        }
        finally
        {
            // Deletes the whole test branch even after a failed assertion; passing false means no
            // exception if the branch was never created.
            Registry.CurrentUser.DeleteSubKeyTree(root, throwOnMissingSubKey: false);
        }
    }

    [Fact]
    public void The_tray_starts_and_processes_a_file_a_second_launch_forwards()
    {
        string data = TempDir();
        var store = new SettingsStore(data);
        // Download watching is off, so the command-line argument and the forwarded file are the
        // only inputs that reach the history.
        store.Save(new ClientSettings { WatchDownloads = false });
        string scope = "test-" + Guid.NewGuid().ToString("N");
        string job = Path.Combine(data, "forwarded.cprint");
        // The contents need not be a valid package; the test checks only that the forwarded file
        // reaches the history.
        File.WriteAllText(job, "not a package");
        var instance = new SingleInstance(scope);
        // This thread takes the scope's name first, so the tray built next is the owner that a
        // later launch finds.
        Assert.True(instance.TryBecomeOwner());
        var app = new TrayApp(instance, store, [], ["--bogus"], []);
        try
        {
            // The second launch runs on another thread: the owner's name is held by this one.
            bool forwarded = false;
            var launch = new Thread(() =>
            {
                using var second = new SingleInstance(scope);
                // A second launch tries ownership first and forwards only after losing; forwarded
                // is true only if both steps happen, and Join makes the value visible here.
                forwarded = !second.TryBecomeOwner() && second.Forward(job);
            });
            launch.Start();
            launch.Join();
            Assert.True(forwarded);
            string history = Path.Combine(data, "history.log");
            // Processing runs asynchronously, so the test polls for up to 15 seconds until the
            // history has exactly two lines, the first tagged (command line).
            Assert.True(SpinWait.SpinUntil(() => File.Exists(history) && File.ReadAllLines(history).Length == 2, 15000));
            Assert.Contains("(command line)", File.ReadAllLines(history)[0]);
        }
        finally
        {
            // Shuts the tray down even when an assertion failed.
            app.ExitThread();
        }
    }

    [Fact]
    public void Quit_ends_the_running_owner()
    {
        string scope = "test-" + Guid.NewGuid().ToString("N");
        bool ownerWon = false;
        using var quit = new ManualResetEventSlim();
        using var owned = new ManualResetEventSlim();
        // The owner lives on its own thread, as the tray's UI thread does, and lets go on "--quit".
        var owner = new Thread(() =>
        {
            using var instance = new SingleInstance(scope);
            ownerWon = instance.TryBecomeOwner();
            // Incoming messages arrive in this callback; only ClientQuit.Message releases the
            // owner thread.
            instance.StartListening(message =>
            {
                if (message == ClientQuit.Message) quit.Set();
            });
            owned.Set();
            // The 20-second limit keeps a failed quit from hanging the run; leaving the lambda
            // then disposes the owner's instance.
            quit.Wait(TimeSpan.FromSeconds(20));
        });
        owner.Start();
        // owned is set only after StartListening, so Run cannot send before anyone listens;
        // ownerWon must also be true.
        Assert.True(owned.Wait(TimeSpan.FromSeconds(10)) && ownerWon);

        // Run sends the quit to the scope's owner and must report success within its 10-second
        // limit.
        Assert.True(ClientQuit.Run(scope, TimeSpan.FromSeconds(10), waitForOtherProcesses: false));
        // The owner thread ends well before its own 20-second wait runs out only if the quit
        // arrived, so a timely Join confirms delivery.
        Assert.True(owner.Join(TimeSpan.FromSeconds(10)));

        // The name stays claimed after Run, so no client starts while the installer replaces files.
        bool started = true;
        var launch = new Thread(() =>
        {
            using var instance = new SingleInstance(scope);
            // A fresh instance on another thread must still lose, even though the first owner's
            // thread has already ended.
            started = instance.TryBecomeOwner();
        });
        launch.Start();
        launch.Join();
        Assert.False(started);
    }

    [Fact]
    public void With_no_owner_the_name_is_free_and_a_forward_fails()
    {
        using var instance = new SingleInstance("test-" + Guid.NewGuid().ToString("N"));
        // With nobody listening, Forward gives up within the 200 it is given and returns false;
        // that failure must not claim the name, since the same instance can still become owner.
        Assert.False(instance.Forward("x", 200));
        Assert.True(instance.TryBecomeOwner());
    }

    [Fact]
    public void A_page_renders_in_a_separate_worker_process()
    {
        string exe = typeof(Program).Assembly.Location;
        // What WorkerCommand.ForCurrentProcess gives inside the client.
        var command = OperatingSystem.IsWindows()
            ? new WorkerCommand(exe, ["--pdf-worker"])
            : new WorkerCommand("mono", [exe, "--pdf-worker"]);
        // A two-page test PDF is opened through the worker, and its page count comes back across
        // the process boundary.
        using var doc = new IsolatedPdfRenderer(command, WorkerBudget.Default).Open(TestPdf.Create(2, "Hello"));
        Assert.Equal(2, doc.PageCount);
        using var page = doc.Render(0, 72);
        // Page 0 is rendered at 72 dpi, where one pixel is one point, so the expected 595-pixel
        // width (within 1) equals the page's width in points.
        Assert.Equal(595, page.Width, 1.0);
        // At least one byte below 128 shows the pixel data is not all high values, as a blank
        // white page would be.
        Assert.Contains(page.AsSpan().ToArray(), b => b < 128);
    }
}

/// <summary>What a launch may act on.</summary>
public class LaunchArgumentsTests
{
    private static readonly string Dir = Path.GetTempPath();
    private static readonly string Job = Path.Combine(Dir, "a.cprint");
    private static readonly string Source = Path.Combine(Dir, "a.cpsource");
    private const string Link = "jalnobex://print?name=a.cprint";

    [Fact]
    public void A_link_counts_only_as_the_first_argument()
    {
        // A link is accepted only as the first argument, and then the file after it is refused
        // too; after a file, the link itself is refused.
        var first = LaunchArguments.Select([Link, Job], Dir);
        Assert.Equal(new[] { Link }, first.Accepted);
        Assert.Equal(new[] { Job }, first.Refused);

        var later = LaunchArguments.Select([Job, Link], Dir);
        Assert.Equal(new[] { Job }, later.Accepted);
        Assert.Equal(new[] { Link }, later.Refused);
    }

    [Theory]
    [InlineData(@"\\host\share\a.cprint")]
    [InlineData("//host/share/a.cprint")]
    [InlineData("relative/a.cprint")]
    [InlineData("")]
    public void Network_and_relative_paths_are_refused(string path)
    {
        // "//host" is rooted on Unix, so only Windows refuses that one.
        bool windowsOnly = path.StartsWith("//", StringComparison.Ordinal);
        // Every input is refused, except "//host" when not on Windows, where it is an ordinary
        // rooted path.
        Assert.Equal(windowsOnly && !OperatingSystem.IsWindows(), LaunchArguments.IsAcceptableLocalPath(path));
    }

    [Fact]
    public void A_source_file_is_opened_only_on_its_own()
    {
        // A lone .cpsource becomes ImportSource when the size callback reports a length within the
        // cap; here that length is 100.
        Assert.Equal(Source, LaunchArguments.Startup([Source], Dir, _ => 100).ImportSource);

        // When a source is mixed with a job, the source is refused with exactly one message, and
        // only the job goes on.
        var mixed = LaunchArguments.Startup([Source, Job], Dir, _ => 100);
        Assert.Null(mixed.ImportSource);
        Assert.Equal(new[] { Job }, mixed.Accepted);
        Assert.Equal(new[] { Source }, mixed.Refused);
        Assert.Single(mixed.Messages);
    }

    [Theory]
    [InlineData(8192L, true)]
    [InlineData(8193L, false)]
    [InlineData(null, false)]
    public void A_source_file_is_capped_at_8_KB_and_must_be_readable(long? length, bool opened)
    {
        // The callback reports the file's size: 8192 passes, while 8193 or null (no size) is
        // refused with exactly one message.
        var plan = LaunchArguments.Startup([Source], Dir, _ => length);
        Assert.Equal(opened, plan.ImportSource is not null);
        Assert.Equal(opened ? 0 : 1, plan.Messages.Count);
    }
}

public class UriCommandTests
{
    [Theory]
    [InlineData("jalnobex://print?name=Invoice 12.cprint", "print", "Invoice 12.cprint")]
    [InlineData("JALNOBEX://print?x=1&name=a.cprint&name=b.cprint", "print", "b.cprint")]
    [InlineData("jalnobex://start?name=a.cprint", "start", null)]
    public void Parse_accepts(string uri, string action, string? name)
    {
        // Scheme matching ignores case, spaces in the name survive, a repeated name keeps the last
        // one, and start yields no name even when one is given.
        var result = UriCommand.Parse(uri);
        Assert.Equal(new UriCommand.Result(action, name), result);
    }

    [Theory]
    [InlineData("jalnobex://print?name=..%2Fa.cprint")]
    [InlineData("jalnobex://delete?name=a.cprint")]
    [InlineData("https://print?name=a.cprint")]
    [InlineData("   ")]
    public void Parse_refuses(string uri) => Assert.Null(UriCommand.Parse(uri));
}

public class SettingsTests
{
    [Fact]
    public void Loaded_settings_are_normalised()
    {
        var store = new SettingsStore(Path.Combine(Path.GetTempPath(), "jalnobex-settings-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(store.Directory);
        // Every value here is deliberately out of range, untrimmed, blank or duplicated.
        File.WriteAllText(store.SettingsPath, """
            { "MaxPdfMegabytes": 0, "MaxDpi": 10000, "MaxJobAgeHours": -5, "DefaultPrinter": " Office ",
              "TrustedTenants": [" Contoso ", "contoso", ""], "AllowedPrinters": ["Office", " office", "  "] }
            """);
        var settings = store.Load();
        // MaxPdfMegabytes 0 rises to 1, MaxDpi 10000 is capped at 600, and -5 hours becomes 0.
        // Names are trimmed and blank entries dropped. Entries differing only in case merge: the
        // tenant comes out as "contoso", and the printer keeps its first spelling, "Office".
        Assert.Equal(1, settings.MaxPdfMegabytes);
        Assert.Equal(600, settings.MaxDpi);
        Assert.Equal(0, settings.MaxJobAgeHours);
        Assert.Equal("Office", settings.DefaultPrinter);
        Assert.Equal(new[] { "contoso" }, settings.TrustedTenants);
        Assert.Equal(new[] { "Office" }, settings.AllowedPrinters);

        File.WriteAllText(store.SettingsPath, "{ not json");
        // Unparseable JSON falls back to the defaults, where MaxPdfMegabytes is 50.
        Assert.Equal(50, store.Load().MaxPdfMegabytes);
    }

    [Theory]
    [InlineData("relative/data", false)]
    [InlineData("   ", false)]
    [InlineData("ROOTED", true)]
    public void The_data_folder_variable_counts_only_when_absolute(string? value, bool used)
    {
        string? overrideValue = value == "ROOTED" ? Path.Combine(Path.GetTempPath(), "jalnobex-data") : value;
        // ResolveDirectory hands back the value itself only when it is absolute, so relative or
        // blank values resolve to some other folder.
        Assert.Equal(used, SettingsStore.ResolveDirectory(overrideValue) == overrideValue);
    }
}
