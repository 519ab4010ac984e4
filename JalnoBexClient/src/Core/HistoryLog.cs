using System.Globalization;

namespace JalnoBex.Client.Core;

/// <summary>
/// One History line. <see cref="Guid.Empty" /> and zero pages mark an entry that belongs to no job;
/// <see cref="Outcome" /> is a <see cref="JobOutcome" /> name or a <see cref="HistoryKind" />.
/// </summary>
public sealed record HistoryEntry(
    DateTimeOffset At,
    Guid JobId,
    string Document,
    string? Printer,
    int Pages,
    string Outcome,
    string Message,
    string? Tenant = null,
    string? Environment = null,
    string? Company = null);

/// <summary>Outcomes of History entries that no job produced.</summary>
public static class HistoryKind
{
    public const string Ignored = "Ignored";
    public const string Failed = "Failed";
}

/// <summary>
/// Appends one tab-separated line per entry to history.log in the data folder, and nothing while
/// <c>enabled</c> answers false. A log that cannot be written never stops a print.
/// </summary>
public sealed class HistoryLog(string directory, Func<bool> enabled) : IHistoryLog
{
    private readonly Lock _gate = new();

    private readonly string _path = Path.Combine(directory, "history.log");

    public void Append(HistoryEntry entry)
    {
        if (!enabled())
            return;
        string line = string.Join("\t", new[]
        {
            entry.At.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture), entry.Outcome, entry.Document, entry.Printer ?? "",
            entry.Pages.ToString(CultureInfo.InvariantCulture), entry.JobId.ToString("D"), entry.Tenant ?? "", entry.Environment ?? "", entry.Company ?? "",
            entry.Message,
        }.Select(Clean));
        try
        {
            using (_gate.EnterScope())
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(_path, line + System.Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Tabs and line breaks in a name or message would break the one-line-per-entry layout.
    private static string Clean(string text) => new(text.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
}
