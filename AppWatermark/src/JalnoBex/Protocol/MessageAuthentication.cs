using System.Security.Cryptography;

namespace JalnoBex.Protocol;

/// <summary>The keyed MAC of a package: HMAC-SHA256 over manifest.json.</summary>
public static class MessageAuthentication
{
    /// <summary>signature.json's "algorithm".</summary>
    public const string Algorithm = "HMAC-SHA256";

    public static byte[] Compute(byte[] key, ReadOnlySpan<byte> body)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(body.ToArray());
    }

    /// <summary>Compares in constant time, so the time taken does not tell how much of a MAC was right.</summary>
    public static bool Matches(byte[] key, ReadOnlySpan<byte> body, byte[] mac)
    {
        byte[] expected = Compute(key, body);
        if (mac.Length != expected.Length)
            return false;
        int difference = 0;
        for (int i = 0; i < expected.Length; i++)
            difference |= expected[i] ^ mac[i];
        return difference == 0;
    }
}
