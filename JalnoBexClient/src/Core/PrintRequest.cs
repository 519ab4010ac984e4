namespace JalnoBex.Client.Core;

/// <summary>
/// The print settings. Plain data: printer, copies, page fitting, limits and an optional
/// watermark as entered.
/// </summary>
public sealed record PrintRequest(
    string PrinterName,
    int Copies,
    bool FitToPage,
    int MaxPages,
    int MaxDpi,
    string? Watermark = null);

/// <summary>
/// The receipt the app sends once a batch is printed. Only what the user actually did: the
/// printer that produced the copies and how many of each of them. No machine or user identity goes with it.
/// </summary>
public sealed record Confirmation(string PrinterName, int Copies);

/// <summary>
/// What the confirmation dialog shows before anything is sent — one row per file.
/// <see cref="Problem"/> is non-null for a file that will be skipped.
/// </summary>
public sealed record PlannedDocument(int Index, string Name, string? Printer, int Copies, int PdfBytes, string? Problem);
