using JalnoBex.Core;
using JalnoBex.Protocol;

namespace JalnoBex.Client.Core;

public sealed record SignatureResult(
    SignatureStatus Status,
    string Message,
    bool KeepFile = false,
    string? Detail = null);

public static class SignatureChecker
{
    /// <summary>
    /// The refusal shown when a file is unsigned or its source is not one connected to this PC.
    /// </summary>
    public const string NotConnectedMessage =
        "This file was not sent by a Business Central you have connected to this PC. In Business Central, choose Connect This PC (Anslut den "
        + "här datorn) on the Cloud Printers page (Molnskrivare).";

    public static SignatureResult Check(CprintJob package, ClientSettings settings, ISourceKeys keys)
    {
        bool allowUnsigned = settings.AllowUnsigned;
        var signature = package.Signature();

        // An unsigned file can only be accepted when the setting allows it, and then it is marked
        // as not verified.
        if (signature is null)
            return allowUnsigned
                ? new SignatureResult(SignatureStatus.UnsignedAllowed,
                    "The file is not signed (accepted because 'allow unsigned documents' is on).")
                : new SignatureResult(SignatureStatus.Rejected, NotConnectedMessage, Detail: "The file is not signed, and unsigned documents are refused.");

        // A retry copy signed by this PC is looked up even when it names no tenant or
        // environment; every other signed file must name both.
        if (!string.Equals(signature.KeyId, Signer.LocalRetry, StringComparison.Ordinal)
            && (signature.TenantId.Length == 0 || signature.Environment.Length == 0))
            return new SignatureResult(SignatureStatus.Rejected,
                "The file is signed but does not name its tenant and environment, so the key cannot be selected.");

        byte[]? sourceKey = keys.Find(signature.TenantId, signature.Environment, signature.KeyId);
        // KeepFile is set only on this refusal, since the source may be connected later and the
        // file printed then.
        if (sourceKey is null)
        {
            // No key is registered for this source: refused and kept, unless unsigned
            // documents are allowed, in which case it is accepted unverified.
            return allowUnsigned
                ? new SignatureResult(SignatureStatus.UnsignedAllowed,
                    "Signed with key '" + signature.KeyId + "', which is not a trusted source; accepted unverified because 'allow unsigned documents' is on.")
                : new SignatureResult(SignatureStatus.Rejected, NotConnectedMessage,
                    KeepFile: true,
                    Detail: "Not from a trusted source: no key '" + signature.KeyId + "' is registered for tenant " + signature.TenantId + ", environment '" + signature.Environment + "'.");
        }

        // The MAC covers only the body, so it is checked with the source's key; any mismatch is
        // reported as modified or signed with a different key.
        return !MessageAuthentication.Matches(sourceKey, package.Body().Span, signature.Value)
            ? new SignatureResult(SignatureStatus.Rejected,
                "The signature is invalid: the file was modified after Business Central signed it, or it was signed with a different key.")
            : new SignatureResult(SignatureStatus.Verified, "Signature verified (key '" + signature.KeyId + "').");
    }
}
