/*
 * Decide parses a provisioning text and classifies it against a snapshot loaded from the store,
 * writing nothing. Confirm takes that decision, re-checks it and hands the change to the store's
 * Update together with the StoreChanges value captured at Decide's Load, so Decide must run first
 * against the same store. When Update returns false, the result is NeedsReconfirm and the caller
 * has to start over. ReadFile and ReadZoneIdentifier supply the text and the download origin that
 * Decide works from.
 */
using System.Text;
using JalnoBex.Client.Registration;

namespace JalnoBex.Client.Core;

/// <summary>
/// Turns a provisioning text into a trusted source: <see cref="Decide"/> judges it against the
/// store and writes nothing; <see cref="Confirm"/> stores it once the user has agreed.
/// </summary>
public static class SourceImport
{
    // What a .cprint (a ZIP) begins with, read as text.
    private const string ZipSignature = "PK\u0003\u0004";

    /// <summary>
    /// Checks run in a fixed order, and the first one that applies sets the kind: ZIP signature,
    /// parse, version, expiry, same key id (Refresh or Conflict), same user (Rotation), unknown
    /// tenant (OtherTenant), otherwise New.
    /// </summary>
    public static SourceDecision Decide(string text, TrustedSourceStore store, string? zone, DateTimeOffset now, bool allowV1 = false)
    {
        text = text.Trim();
        // Testing this before parsing gives a .cprint a clear reason rather than a parse error;
        // ReadFile lets an oversized ZIP through for this.
        if (text.StartsWith(ZipSignature, StringComparison.Ordinal))
            return new(ImportKind.DocumentFile, null, allowV1) { Reason = "This is a print document (.cprint), not a trusted source file. Open it to print it." };
        Provisioning file;
        try
        {
            file = Provisioning.Parse(text);
        }
        catch (FormatException exception)
        {
            return new(ImportKind.Invalid, null, allowV1) { Reason = exception.Message };
        }
        if (file.Version < 2 && !allowV1)
            return new(ImportKind.Invalid, null, allowV1) { Reason = "The file is in the old format (version 1), with no user and no expiry. Get a new one in Business Central (Connect This PC)." };

        var data = store.Load();
        // HostUrl is preferred and ReferrerUrl is the fallback. If a zone exists but names
        // neither, from is null and ForeignOrigin is still set, because IsBusinessCentral(null) is
        // false.
        var from = zone is null ? null : ZoneValue(zone, "HostUrl") ?? ZoneValue(zone, "ReferrerUrl");
        // Every later result is a with-copy of this one, so fingerprint, origin flags and
        // StoreChanges are filled in for all kinds from here on.
        var decision = new SourceDecision(ImportKind.New, file, allowV1)
        {
            NewFingerprint = TrustedSourceStore.Fingerprint(file.Secret),
            StoredTenantIds = data.Sources.Select(s => s.TenantId).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            DownloadedFrom = from,
            // No zone (a pasted string, or a file system that keeps none) gives no warning.
            ForeignOrigin = zone is not null && !IsBusinessCentral(from),
            OriginMismatch = from is not null && NamesOtherSource(from, file),
            StoreChanges = data.Changes,
        };
        // An expiry exactly equal to now counts as expired.
        if (file.Expires <= now)
            return decision with { Kind = ImportKind.Expired, Reason = $"The file expired on {file.Expires:yyyy-MM-dd HH:mm} (UTC). Get a new one in Business Central (Connect This PC)." };

        var same = data.Sources.Where(s => TrustedSourceStore.Matches(s, file.TenantId, file.Environment)).ToList();
        // Key ids are compared ordinally and case-sensitively here and in Confirm.
        var existing = same.FirstOrDefault(s => s.KeyId == file.KeyId);
        if (existing is not null)
        {
            // A missing stored secret cannot match, so it yields Conflict rather than Refresh.
            var secret = store.Find(file.TenantId, file.Environment, file.KeyId);
            return decision with
            {
                Kind = secret is not null && secret.SequenceEqual(file.Secret) ? ImportKind.Refresh : ImportKind.Conflict,
                ExistingFingerprint = existing.Fingerprint,
                StoredUserName = existing.UserName ?? existing.UserId,
                StoredAdded = existing.Added,
            };
        }

        // Sorting by Added puts the newest key last. For example, with keys A and then B for the
        // same user, OldKeyId is B and SupersedeKeyIds is [A, B].
        var previous = same.Where(s => SameUser(s, file)).OrderBy(s => s.Added).ToList();
        if (previous.Count > 0)
            return decision with
            {
                Kind = ImportKind.Rotation,
                OldKeyId = previous[^1].KeyId,
                SupersedeKeyIds = previous.Select(s => s.KeyId).ToList(),
                StoredUserName = previous[^1].UserName ?? previous[^1].UserId,
                StoredAdded = previous[^1].Added,
            };
        // An empty store gives New rather than OtherTenant.
        return data.Sources.Count > 0 && !data.Sources.Any(s => TrustedSourceStore.Same(s.TenantId, file.TenantId))
            ? decision with { Kind = ImportKind.OtherTenant }
            : decision;
    }

    /// <summary>
    /// Stores the decided source. Writes nothing unless it returns Added; NeedsReconfirm when the
    /// store changed since <see cref="Decide"/>.
    /// </summary>
    public static ImportResult Confirm(SourceDecision decision, TrustedSourceStore store, DateTimeOffset now, string? typedEnvironment, bool replace)
    {
        var file = decision.File;
        // Expiry is checked again against Confirm's own now, since time passes between Decide and
        // Confirm.
        if (file is null || !decision.CanTrust || file.Expires <= now)
            return ImportResult.Refused;
        if (decision.Kind == ImportKind.Conflict && !replace)
            return ImportResult.NeedsReplace;
        if (decision.NeedsTypedName && !EnvironmentNameMatches(file, typedEnvironment))
            return ImportResult.NeedsEnvironmentName;

        // The entry is built outside the update callback. Supersedes carries key ids only for a
        // rotation.
        var entry = store.Entry(file, now) with { Supersedes = decision.Kind == ImportKind.Rotation ? decision.SupersedeKeyIds : [] };
        // StoreChanges comes from Decide's Load; a false result from Update becomes
        // NeedsReconfirm.
        return store.Update(decision.StoreChanges, sources =>
        {
            // The same tenant, environment and key match as in Decide, now run against the store's
            // current list.
            var index = sources.FindIndex(s => TrustedSourceStore.Matches(s, file.TenantId, file.Environment) && s.KeyId == file.KeyId);
            if (index < 0)
                sources.Add(entry);
            else
                // A pending rotation stays; a refresh also keeps when the key was first trusted.
                sources[index] = entry with
                {
                    Added = decision.Kind == ImportKind.Refresh ? sources[index].Added : now,
                    Supersedes = sources[index].Supersedes,
                };
        }) ? ImportResult.Added : ImportResult.NeedsReconfirm;
    }

    /// <summary>Reads a provisioning file; a .cprint is returned as it begins, for Decide to name it.</summary>
    public static string ReadFile(string path)
    {
        byte[] bytes;
        // At most one byte past the limit is read, enough to tell that a file is too large without
        // reading all of it.
        using (var reader = new BinaryReader(File.OpenRead(path)))
            bytes = reader.ReadBytes((int)LaunchArguments.MaxSourceFileBytes + 1);
        var text = new StreamReader(new MemoryStream(bytes), Encoding.UTF8).ReadToEnd();
        // Oversized text is refused unless it starts like a ZIP, which then passes through so
        // Decide can name it.
        if (bytes.Length > LaunchArguments.MaxSourceFileBytes && !text.StartsWith(ZipSignature, StringComparison.Ordinal))
            throw new FormatException($"The file is too large to be a trusted source file (the limit is {LaunchArguments.MaxSourceFileBytes / 1024} KB).");
        return text;
    }

    /// <summary>The file's Zone.Identifier (where it was downloaded from); null where the file system keeps none, as off Windows.</summary>
    public static string? ReadZoneIdentifier(string path)
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            // The zone is read from the file's Zone.Identifier stream, using the \\?\ prefix on
            // the full path.
            return File.ReadAllText(@"\\?\" + Path.GetFullPath(path) + ":Zone.Identifier");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // Each listed failure reads as "no origin recorded" rather than as an error.
            return null;
        }
    }

    /// <summary>
    /// The typed name is trimmed and compared case-insensitively, so " production " matches
    /// "Production"; null never matches.
    /// </summary>
    public static bool EnvironmentNameMatches(Provisioning file, string? typed) =>
        string.Equals(typed?.Trim(), file.Environment, StringComparison.OrdinalIgnoreCase);

    private static string? ZoneValue(string zone, string name) =>
        zone.Split('\r', '\n').Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?.Substring(name.Length + 1);

    /// <summary>
    /// Only https counts. The leading dot lets "dynamics.com" itself match, while "xdynamics.com"
    /// does not.
    /// </summary>
    private static bool IsBusinessCentral(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && ("." + uri.Host).EndsWith(".dynamics.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>A Business Central address reads /{tenant id}/{environment}/...; either may differ from the file's.</summary>
    private static bool NamesOtherSource(string url, Provisioning file)
    {
        // A URL that cannot be parsed reports no mismatch.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        var segments = uri.AbsolutePath.Split(['/'], StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
        // The first GUID-shaped segment is taken as the tenant and the one after it as the
        // environment. For example, /{file tenant}/Sandbox/... against a file for Production
        // returns true.
        var tenantIndex = segments.FindIndex(segment => Guid.TryParse(segment, out _));
        return tenantIndex >= 0 && (!TrustedSourceStore.Same(segments[tenantIndex], file.TenantId)
            || (tenantIndex + 1 < segments.Count && !TrustedSourceStore.Same(segments[tenantIndex + 1], file.Environment)));
    }

    /// <summary>
    /// UserId decides when the file has one; otherwise UserName does. A file with neither never
    /// matches, so it cannot be a rotation.
    /// </summary>
    private static bool SameUser(TrustedSource source, Provisioning file) => file.UserId is not null
        ? string.Equals(source.UserId, file.UserId, StringComparison.OrdinalIgnoreCase)
        : file.UserName is not null && string.Equals(source.UserName, file.UserName, StringComparison.OrdinalIgnoreCase);
}
