using JalnoBex.Server.Config;
using JalnoBex.Server.Platform;
using JalnoBex.Server.Security;
using Microsoft.Extensions.Options;

namespace JalnoBex.Server.Printing;

/// <summary>The output folder is at <see cref="LimitOptions.OutputMaxBytes"/> (answered with 507).</summary>
public sealed class OutputFullException : Exception;

/// <summary>Writes documents into <see cref="OutputOptions.Folder"/> (SaveToFolder and Both modes) and purges old ones.</summary>
public sealed class SaveToFolderSink(IOptionsMonitor<LocalPrintOptions> options)
{
    private readonly Lock _gate = new();

    /// <summary>Saved as "{jobId}_{safeName}", so two documents of the same name never overwrite each other.</summary>
    /// <exception cref="OutputFullException">The folder would grow past OutputMaxBytes.</exception>
    public Task SaveAsync(string jobId, string safeName, byte[] pdf, CancellationToken ct)
    {
        var current = options.CurrentValue;
        var folder = current.Output.Folder;
        UnixSecurity.CreateDirectory(folder);
        var path = FileNameSanitizer.ResolveInside(folder, jobId + "_" + safeName);
        // As in the spool, the file is written under the lock of the size check, so the next save counts it.
        lock (_gate)
        {
            var used = new DirectoryInfo(folder).EnumerateFiles().Sum(f => f.Length);
            if (used + pdf.Length > current.Limits.OutputMaxBytes) throw new OutputFullException();
            File.WriteAllBytes(path, pdf);
        }
        return Task.CompletedTask;
    }

    /// <summary>Deletes files last written more than RetentionDays ago; returns how many.</summary>
    public int PurgeOld(TimeProvider time)
    {
        var output = options.CurrentValue.Output;
        if (!Directory.Exists(output.Folder)) return 0;
        var cutoff = time.GetUtcNow().UtcDateTime - TimeSpan.FromDays(output.RetentionDays);
        var removed = 0;
        foreach (var file in new DirectoryInfo(output.Folder).EnumerateFiles().Where(f => f.LastWriteTimeUtc < cutoff))
        {
            file.Delete();
            removed++;
        }
        return removed;
    }
}
