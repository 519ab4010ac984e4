namespace JalnoBex.Core;

/// <summary>What the signature check made of a package.</summary>
public enum SignatureStatus
{
    Verified,
    UnsignedAllowed,
    Rejected,
}
