/*
 * Keeps each job as a PDF plus a JSON sidecar, both named by a 32-hex-character job id in the
 * configured spool directory, which is created on each access. SaveAsync enforces the total PDF
 * size limit and writes Pending metadata; MarkAttemptAsync and FailAsync rewrite the sidecar
 * through a temp file; Complete deletes both files. ReadAll yields only well-formed sidecars whose
 * PDF exists, and PurgeFailed uses it to remove old failed jobs.
 */
using JalnoBex.Server.Config;
using JalnoBex.Server.Platform;
using JalnoBex.Server.Security;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalnoBex.Server.Spool;

public sealed class SpoolFullException : Exception;

/// <summary>Durable job spool: <c>.pdf</c> + <c>.json</c> sidecar per job. Survives restarts.
/// Completed jobs are deleted; failed jobs are retained for diagnostics, bounded by age.</summary>
public sealed partial class SpoolStore(IOptionsMonitor<LocalPrintOptions> options, TimeProvider time)
{
    /// <summary>
    /// Status is stored as its enum name, not a number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
    private readonly object gate = new();

    private string Dir
    {
        get
        {
            string path = options.CurrentValue.Spool.Path;
            UnixSecurity.CreateDirectory(path);
            return path;
        }
    }

    public static string NewJobId() => Guid.NewGuid().ToString("N");

    public string PdfPath(string jobId) => Path.Combine(this.Dir, jobId + ".pdf");

    private string MetaPath(string jobId) => Path.Combine(this.Dir, jobId + ".json");

    public async Task<SpoolMeta> SaveAsync(
        string jobId, string name, string queue, string keyId, byte[] pdf, CancellationToken ct, string? watermark = null)
    {
        // The PDF is written under the same lock as the size check, so the next save counts it and
        // concurrent saves together never exceed SpoolMaxBytes.
        lock (this.gate)
        {
            // Only .pdf files count toward the limit; sidecars are excluded and unreadable files
            // count as zero.
            long used = Directory.EnumerateFiles(this.Dir, "*.pdf").Sum(SizeOrZero);
            // With SpoolMaxBytes at 100 MB and 90 MB spooled, a 10 MB PDF fits exactly while an 11
            // MB one throws.
            if (used + pdf.Length > options.CurrentValue.Limits.SpoolMaxBytes)
            {
                throw new SpoolFullException();
            }
            File.WriteAllBytes(this.PdfPath(jobId), pdf);
        }
        SpoolMeta meta = new() { JobId = jobId, Name = name, Queue = queue, KeyId = keyId, CreatedUtc = time.GetUtcNow(), Status = SpoolStatus.Pending, Watermark = watermark };
        UnixSecurity.HardenFile(this.PdfPath(jobId));
        await this.WriteMetaAsync(meta);
        return meta;
    }

    private static long SizeOrZero(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Returns the updated copy; the passed meta is unchanged, so callers must keep the result.
    /// </summary>
    public Task<SpoolMeta> MarkAttemptAsync(SpoolMeta meta) => this.WriteMetaAsync(meta with { Attempts = meta.Attempts + 1 });

    /// <summary>Successful local submission - no copy of the document stays on disk.</summary>
    public void Complete(string jobId)
    {
        TryDelete(this.PdfPath(jobId));
        TryDelete(this.MetaPath(jobId));
    }

    public Task<SpoolMeta> FailAsync(SpoolMeta meta, string error) => this.WriteMetaAsync(meta with { Status = SpoolStatus.Failed, Error = error });

    public IEnumerable<SpoolMeta> ReadAll()
    {
        foreach (string metaPath in Directory.EnumerateFiles(this.Dir, "*.json"))
        {
            string jobId = Path.GetFileNameWithoutExtension(metaPath);
            // Names not in NewJobId's 32 lowercase hex format are skipped.
            if (!JobIdRegex().IsMatch(jobId))
            {
                continue;
            }
            SpoolMeta? meta = null;
            try
            {
                // Sidecars of 16 KB or more, unparsable JSON and read errors all leave meta null,
                // so that job is omitted instead of ending the enumeration.
                if (new FileInfo(metaPath).Length < 16 * 1024)
                {
                    meta = JsonSerializer.Deserialize<SpoolMeta>(File.ReadAllText(metaPath), Json);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException) { }
            // Requiring the recorded JobId to equal the file name and the PDF to exist keeps
            // mismatched or orphaned sidecars out.
            if (meta is { JobId: var recordId } && recordId == jobId && File.Exists(this.PdfPath(jobId)))
            {
                yield return meta with { Name = FileNameSanitizer.Sanitize(meta.Name) };
            }
        }
    }

    public int PurgeFailed()
    {
        // With FailedRetentionDays at 7, a failed job goes once its CreatedUtc is over 7 days old;
        // age counts from creation, not from failure.
        DateTimeOffset cutoff = time.GetUtcNow() - TimeSpan.FromDays(options.CurrentValue.Spool.FailedRetentionDays);
        int removed = 0;
        foreach (SpoolMeta meta in ReadAll().Where(m => m.Status == SpoolStatus.Failed && m.CreatedUtc < cutoff))
        {
            // removed counts each job passed to Complete, whose delete errors are ignored.
            this.Complete(meta.JobId);
            removed++;
        }
        return removed;
    }

    private async Task<SpoolMeta> WriteMetaAsync(SpoolMeta meta)
    {
        string path = this.MetaPath(meta.JobId);
        // Writing to .tmp and then moving it over the target keeps readers from seeing a
        // half-written sidecar.
        string tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(meta, Json));
        UnixSecurity.HardenFile(tmp);
        File.Move(tmp, path, overwrite: true);
        return meta;
    }

    private static void TryDelete(string path)
    {
        // File.Delete ignores missing files; I/O and permission errors are swallowed so Complete
        // still tries the second file.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex JobIdRegex();
}
