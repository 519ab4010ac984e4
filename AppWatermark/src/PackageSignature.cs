namespace App.Watermark;

/// <summary>
/// The contents of <c>signature.json</c>: which key produced it and the signature itself.
/// </summary>
/// <param name="Algorithm">The algorithm the value was produced with.</param>
/// <param name="KeyId">The id of the key the client signed with.</param>
/// <param name="TenantId">The tenant the signature belongs to.</param>
/// <param name="Environment">The environment the ids belong to.</param>
/// <param name="Value">The signature bytes.</param>
public sealed record PackageSignature(string Algorithm, string KeyId, string TenantId, string Environment, byte[] Value);
