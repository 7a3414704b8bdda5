/*
 * Turns a payload into a licence key: UTF-8 JSON signed with ECDSA over SHA-256, the two-part form
 * LicenseValidator splits.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Licensing;

public static class LicenseSigner
{
    public static string CreateLicenseKey(LicensePayload payload, string privateKeyBase64)
    {
        var payloadJson = JsonSerializer.Serialize(payload);
        var payloadBytes = Encoding.UTF8.GetBytes(payloadJson);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportECPrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        var signatureBytes = ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256);

        // Base64 never contains a dot, so the single separator splits unambiguously.
        return Convert.ToBase64String(payloadBytes) + "." + Convert.ToBase64String(signatureBytes);
    }
}
