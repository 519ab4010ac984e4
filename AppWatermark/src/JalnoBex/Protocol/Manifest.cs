using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalnoBex.Protocol;

/// <summary>
/// manifest.json, as DocumentWriter writes it and JobView reads it. Each document's SHA-256 is
/// here, so the manifest bytes (what the signature covers) bind every document.
/// </summary>
internal sealed class Manifest
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public int Format { get; set; }
    public Guid? JobId { get; set; }
    public DateTimeOffset? Created { get; set; }
    public string? TenantId { get; set; }
    public string? Environment { get; set; }
    public string? Company { get; set; }
    public string? Title { get; set; }
    public string? Watermark { get; set; }
    public string? Printer { get; set; }

    /// <summary>The lowest version of each reader ("server", "client") the package needs.</summary>
    public IReadOnlyDictionary<string, string>? Requires { get; set; }

    public List<ManifestDocument>? Documents { get; set; }
}

/// <summary>One document of the manifest: documents/{Number}.pdf.</summary>
internal sealed class ManifestDocument
{
    public int Number { get; set; }
    public string? Name { get; set; }
    public string? Printer { get; set; }
    public int? Copies { get; set; }
    public bool RequiresConfirmation { get; set; }
    public string? Sha256 { get; set; }
}
