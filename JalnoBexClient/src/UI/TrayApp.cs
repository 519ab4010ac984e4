using System.ComponentModel;
using System.Diagnostics;
using JalnoBex.Client.Core;
using JalnoBex.Client.Ipc;
using JalnoBex.Client.Printing;
using JalnoBex.Client.Printing.Pdf;
using JalnoBex.Client.Registration;

namespace JalnoBex.Client.UI;

/// <summary>
/// The tray application. Owns the icon, the download watcher and the print dispatcher.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private readonly SettingsStore _store;
    private readonly NotifyIcon _tray;
    private readonly TrayWindow _ui;
    private readonly PrintDispatcher _dispatcher;
    private readonly DownloadWatcher _watcher;
    private readonly HistoryLog _history;
    private readonly TrustedSourceStore _sources;
    private readonly RetryStore _retries;
    private readonly SingleInstance _instance;
    private ClientSettings _settings;
    private bool _quitting;

    public TrayApp(
        SingleInstance instance,
        SettingsStore store,
        IEnumerable<string> initialFiles,
        IEnumerable<string>? refusedArguments = null,
        IEnumerable<string>? linkFiles = null)
    {
        _instance = instance;
        _store = store;
        _settings = store.Load();
        _ui = new TrayWindow(Quit);
        // Forcing the handle here makes the window's thread this one; BeginInvoke from the
        // second-instance listener or the retry flow would fail if the handle did not exist yet.
        _ = _ui.Handle; // create the handle now, on this thread, so later calls from other threads can marshal

        // The history reads the setting through a delegate, so a change saved in the settings
        // takes effect without rebuilding the log.
        _history = new HistoryLog(store.Directory, () => _settings.KeepHistory);
        _sources = new TrustedSourceStore(store.Directory, new DpapiProtector());
        _retries = new RetryStore(store.Directory, _sources);
        _tray = new NotifyIcon
        {
            Icon = TrayBranding.LoadTrayIcon(),
            Text = TrayBranding.Tooltip,
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };

        // The tray icon is the whole feedback surface: each print is done, fails or asks for confirmation.
        INotifier notifier = new TrayNotifier(_tray);
        // The processor also reads settings through a delegate, so jobs started after ShowSettings
        // see the new values.
        var processor = new JobProcessor(
            () => _settings,
            new WindowsPrinterCatalog(),
            new PdfiumPrinter(new IsolatedPdfRenderer()),
            new UiConfirmation(_ui),
            notifier,
            _history,
            new SeenJobsStore(store.Directory),
            TimeProvider.System,
            _sources,
            _retries);
        _dispatcher = new PrintDispatcher(processor, _history, TimeProvider.System);
        _watcher = new DownloadWatcher(KnownFolders.Downloads(), path =>
        {
            EnqueueResult outcome = _dispatcher.Enqueue(path, JobOrigin.Watched);
            // Returning false tells the watcher the file was not taken, so it can offer it again
            // later instead of forgetting it.
            return outcome != EnqueueResult.Busy; // a busy dispatcher did not take the file
        }, _history, TimeProvider.System, onGone: _dispatcher.NoteVanished);

        // Anything on the command line that was not accepted is written to the history rather than dropped silently.
        foreach (string refused in refusedArguments ?? Array.Empty<string>())
        {
            // Guid.Empty and a zero count mark an entry that belongs to no job.
            _history.Append(new HistoryEntry(DateTimeOffset.UtcNow, Guid.Empty, "(command line)", null, 0,
                "Refused", "A command line argument was ignored: " + Shorten(refused), null, null, null));
        }

        foreach (string file in initialFiles)
        {
            Enqueue(file);
        }

        // Links from the browser go through the same checks as opening a file.
        foreach (string link in linkFiles ?? Array.Empty<string>())
        {
            EnqueueLink(link);
        }

        // Listening starts only after the startup files are queued, so a message from a second
        // instance cannot run ahead of them.
        instance.StartListening(OnMessage);

        // The watcher only runs once the user has turned it on in the settings.
        if (_settings.WatchDownloads)
        {
            _watcher.Start();
        }
    }

    private static string Shorten(string text)
    {
        // Control characters are removed before the history is written, so a crafted argument
        // cannot break a history line; longer text is cut to 80 characters plus "...".
        string clean = new string(text.Where(c => !char.IsControl(c)).ToArray());
        return clean.Length <= 80 ? clean : clean[..80] + "...";
    }

    // -------------------- messages from a second instance --------------------

    /// <summary>Called by SingleInstance with what a second instance was started with.</summary>
    public void OnMessage(string message)
    {
        if (message == ClientQuit.Message)
        {
            // The listener calls this from another thread, so the quit is posted onto the UI
            // thread.
            _ui.BeginInvoke(Quit);
            return;
        }

        UriCommand.Result? uri = UriCommand.Parse(message);
        // A print link is acted on only when it names a file; a link without one falls through and
        // is ignored.
        if (uri?.Action == "print")
        {
            // A link names only a file, which is looked for in the Downloads folder.
            string? name = uri.FileName;
            if (name is not null)
            {
                EnqueueLink(UriCommand.ResolveInDownloads(name, KnownFolders.Downloads()));
                return;
            }
        }

        // A second instance was handed a file (double-click while we are already running).
        if (uri is null && message.EndsWith(Registrar.Extension, StringComparison.OrdinalIgnoreCase)
            && LaunchArguments.IsAcceptableLocalPath(message))
        {
            Enqueue(message);
        }
        // Anything else is ignored.
    }

    public void Enqueue(string path)
    {
        _dispatcher.Enqueue(path, JobOrigin.Opened);
    }

    // Only a path on a local drive is printed; anything else is written to the history as refused.
    private void EnqueueLink(string path)
    {
        if (LaunchArguments.IsAcceptableLocalPath(path))
        {
            _dispatcher.Enqueue(path, JobOrigin.Link);
            return;
        }

        _history.Append(new HistoryEntry(DateTimeOffset.UtcNow, Guid.Empty, "(link)", null, 0,
            "Refused",
            "A link named a file that is not on a local drive and was ignored: " + Shorten(path), null, null, null));
    }

    // -------------------- menu --------------------

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        var retry = new ToolStripMenuItem("Retry failed prints", null, (_, _) => RetryFailed()) { Enabled = false };
        menu.Opening += (_, _) =>
        {
            // The count is read each time the menu opens, so the item tracks retries added or
            // cleared since the last opening.
            int count = _retries.Pending().Count;
            retry.Enabled = count > 0;
            retry.Text = count > 0
                ? $"Retry failed prints ({count})"
                : "Retry failed prints";
        };

        menu.Items.Add(retry);
        menu.Items.Add("Settings...", null, (_, _) => ShowSettings());
        menu.Items.Add("Open data folder (settings, history)", null, (_, _) => OpenFolder(_store.Directory));
        menu.Items.Add(HelpLinks.CreateMenuItem());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => Quit());

        return menu;
    }

    public int RetryFailed()
    {
        // Pending paths are queued again with the Opened origin, so they pass the same checks as a
        // double-clicked file.
        IReadOnlyList<string> pending = _retries.Pending();
        foreach (string path in pending)
        {
            Enqueue(path);
        }

        return pending.Count;
    }

    private void ShowSettings()
    {
        IReadOnlyList<string> printers = new WindowsPrinterCatalog().Installed();
        // The dialog edits a fresh load from disk, not the live _settings object.
        using var form = new SettingsForm(_store.Load(), printers, _sources);
        if (form.ShowDialog() == DialogResult.OK)
        {
            _store.Save(form.Apply());
            // Reloading after saving keeps _settings equal to what the store really holds.
            _settings = _store.Load();
            _watcher.SetEnabled(_settings.WatchDownloads);
        }
    }

    private static void OpenFolder(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                // The path is quoted so that a folder with spaces opens as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\""));
            }
        }
        catch (Exception ex) when (ex is IOException or Win32Exception)
        {
        }
    }

    // -------------------- shutdown --------------------

    /// <summary>
    /// Ends the app. Render and spooler threads may keep the process alive after the message loop stops, so a
    /// watchdog ends the process if that happens.
    /// </summary>
    private void Quit()
    {
        // Menu, WM_CLOSE and --quit can all arrive; only the first call starts shutdown.
        if (_quitting)
        {
            return;
        }

        _quitting = true;

        // Started first, so the process ends even if the message loop does not stop.
        ExitWatchdog.Start(ExitWatchdog.Delay, () => Environment.Exit(0));
        // ExitThread ends up in ExitThreadCore, which disposes the tray, watcher and dispatcher on
        // the UI thread.
        ExitThread();
    }

    protected override void ExitThreadCore()
    {
        // Hiding the icon first stops it lingering in the notification area until the mouse passes
        // over it.
        _tray.Visible = false;
        _watcher.Dispose();
        _dispatcher.Dispose();
        _tray.Dispose();
        _ui.Dispose();
        _instance.Dispose();
        base.ExitThreadCore();
    }
}
