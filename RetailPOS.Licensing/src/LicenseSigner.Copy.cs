/*
 * Signs a license payload by serializing it to JSON, signing the UTF-8 bytes with an ECDSA private
 * key over SHA-256, and joining both parts as Base64 with a dot.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Licensing;

/// <summary>
/// Produces signed license keys ("payload.signature", both Base64) from a
/// private key.
/// </summary>
public static class LicenseSigner
{
    public static string CreateLicenseKey(LicensePayload payload, string privateKeyBase64)
    {
        var json = JsonSerializer.Serialize(payload);
        var payloadBytes = Encoding.UTF8.GetBytes(json);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportECPrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        var signature = ecdsa.SignData(payloadBytes, HashAlgorithmName.SHA256);

        // The validator checks the signature against these exact decoded bytes, not against a
        // re-serialization of the payload.
        return Convert.ToBase64String(payloadBytes) + "." + Convert.ToBase64String(signature);
    }
}
