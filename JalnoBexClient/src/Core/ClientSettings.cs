using System.Text.Json.Serialization;
using JalnoBex.Core;

namespace JalnoBex.Client.Core;

public sealed class ClientSettings
{
    public List<string> AllowedPrinters { get; set; } = [];
    public string DefaultPrinter { get; set; } = "";
    public bool ConfirmBeforePrint { get; set; }
    public bool AllowUnsigned { get; set; }
    public List<string> TrustedTenants { get; set; } = [];
    public List<string> TrustedEnvironments { get; set; } = [];

    public bool KeepHistory { get; set; } = true;

    // These are settings, not fixed limits; Normalize clamps each into its allowed range. The size ceiling applies
    // per file and to the batch total.
    public int MaxPdfMegabytes { get; set; } = 50;
    public int MaxDocumentsPerFile { get; set; } = 50;
    public int MaxBatchMegabytes { get; set; } = 100;
    public int MaxPages { get; set; } = 500;
    public int MaxDpi { get; set; } = 300;
    public int MaxJobAgeHours { get; set; } = 24;

    // Whether output is scaled to fit the printable area of the page.
    public bool FitToPage { get; set; } = true;

    // Whether a printed file is deleted afterwards, or kept on disk for the operator to manage.
    public bool DeleteFileAfterPrint { get; set; } = true;

    // Whether the client also picks up files that appear in its Downloads folder.
    public bool WatchDownloads { get; set; } = true;

    [JsonIgnore] public long MaxPdfBytes => Math.Clamp(MaxPdfMegabytes, 1, 250) * 1024L * 1024L;
    [JsonIgnore] public long MaxBatchBytes => Math.Clamp(MaxBatchMegabytes, 1, 1000) * 1024L * 1024L;
    /// <summary>
    /// These getters clamp on their own, so the limits stay in range even on an instance that was
    /// never normalized. The 256 is passed as given.
    /// </summary>
    [JsonIgnore] public JobLimits Limits => new(MaxPdfBytes, 256, Math.Clamp(MaxDocumentsPerFile, 1, 500), MaxBatchBytes);

    public ClientSettings Normalize()
    {
        MaxPdfMegabytes = Math.Clamp(MaxPdfMegabytes, 1, 250);
        MaxBatchMegabytes = Math.Clamp(MaxBatchMegabytes, 1, 1000);
        MaxDocumentsPerFile = Math.Clamp(MaxDocumentsPerFile, 1, 500);
        MaxPages = Math.Clamp(MaxPages, 1, 5000);
        MaxDpi = Math.Clamp(MaxDpi, 72, 600);
        // Zero is allowed for MaxJobAgeHours, and Normalize keeps it.
        MaxJobAgeHours = Math.Clamp(MaxJobAgeHours, 0, 8760);
        AllowedPrinters = Clean(AllowedPrinters);
        // Tenants are lower-cased after the case-insensitive dedupe, so the stored list is in one
        // canonical case.
        TrustedTenants = Clean(TrustedTenants).Select(t => t.ToLowerInvariant()).ToList();
        TrustedEnvironments = Clean(TrustedEnvironments);
        DefaultPrinter = (DefaultPrinter ?? "").Trim();
        return this;
    }

    private static List<string> Clean(List<string> list) =>
        (list ?? []).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
