using JalnoBex.Core;

namespace JalnoBex.Client.Core;

/// <summary>The Downloads folder watcher as the tray switches it.</summary>
public interface IDownloadWatcher
{
    void Start();
    void SetEnabled(bool on);
}

/// <summary>Where outcomes are recorded.</summary>
public interface IHistoryLog
{
    void Append(HistoryEntry entry);
}

/// <summary>The printers installed on this machine and the system default.</summary>
public interface IPrinterCatalog
{
    IReadOnlyList<string> Installed();
    string? WindowsDefault();
}

/// <summary>Prints one PDF and returns the number of pages sent.</summary>
public interface IPdfPrinter
{
    int Print(byte[] pdf, string jobName, PrintRequest request, CancellationToken ct);
}

/// <summary>Short messages to the user.</summary>
public interface INotifier
{
    void Info(string title, string message);
    void Error(string title, string message);
}

/// <summary>Asks the user before a job prints.</summary>
public interface IConfirmation
{
    /// <summary>One document: the printer and copies the user chose, or null to cancel.</summary>
    Confirmation? Confirm(JobView job, string printer, List<string> allowedInstalled);

    /// <summary>Several documents: true to print the plan as shown.</summary>
    bool ConfirmGroup(JobView job, List<PlannedDocument> plan);
}

/// <summary>Ids of jobs and documents that have printed.</summary>
public interface ISeenJobs
{
    bool HasSeen(Guid id);
    void Add(Guid id);
}

/// <summary>Keeps the documents of a job that did not print, for a later retry.</summary>
public interface IRetryStore
{
    string? Save(JobView job, IReadOnlyList<int> indexes, DateTimeOffset now);
    void NoteKept(string path);
}
