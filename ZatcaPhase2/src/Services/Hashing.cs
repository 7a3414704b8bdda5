using System.Security.Cryptography;
using System.Text;

namespace ZatcaPhase2.Services;

/// <summary>
/// The hash rule, in one place:
///   UTF-8 text → SHA-256 → lowercase HEX string → UTF-8 encode that hex text → Base64.
/// </summary>
public static class Hashing
{
    /// <summary>
    /// SHA-256 always yields 32 bytes, so the hex string is 64 characters and its Base64 is 88
    /// characters.
    /// </summary>
    public static byte[] Sha256(byte[] data) => SHA256.HashData(data);

    /// <summary>Lowercase hex SHA-256 of the UTF-8 text.</summary>
    public static string HexSha256(string utf8) => Convert.ToHexString(Sha256(Encoding.UTF8.GetBytes(utf8))).ToLowerInvariant();

    /// <summary>BASE64( HEX_SHA256( utf8 ) ).</summary>
    public static string Base64OfHexSha256(string utf8) => Convert.ToBase64String(Encoding.UTF8.GetBytes(HexSha256(utf8)));

    /// <summary>BASE64(SHA256(raw)).</summary>
    public static string Base64Sha256(byte[] data) => Convert.ToBase64String(Sha256(data));
}
