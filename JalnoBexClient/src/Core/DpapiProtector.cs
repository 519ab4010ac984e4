using System.Security.Cryptography;

namespace JalnoBex.Client.Core;

/// <summary>Protects secrets on disk with DPAPI for the current user.</summary>
public sealed class DpapiProtector
{
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>Throws CryptographicException when the data was protected for another user.</summary>
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
