/*
 * Immutable JSON sidecar for one spooled job; SpoolStore changes it only through `with` copies,
 * and ReadAll accepts it only when JobId matches the file name.
 */
using JalnoBex.Server.Platform;
using JalnoBex.Server.Security;

namespace JalnoBex.Server.Spool;

public sealed record SpoolMeta
{
    public string JobId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Queue { get; init; } = "";
    public string KeyId { get; init; } = "";
    public DateTimeOffset CreatedUtc { get; init; }
    public int Attempts { get; init; }
    public SpoolStatus Status { get; init; }
    public string? Error { get; init; }
    public string? Watermark { get; init; }
}
