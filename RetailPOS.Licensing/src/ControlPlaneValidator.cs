/*
 * Checks a signed check-in response of the form base64(payload JSON).base64(signature) and returns
 * the first failing step as a status. The payload is parsed first, then its ECDSA SHA-256
 * signature is checked against the supplied SubjectPublicKeyInfo key. After that, the license id
 * and nonce are compared with the request's values. Only a fully valid payload is passed through
 * ControlPlaneStatus.Normalize.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RetailPOS.Licensing;

public record ControlPlaneCheckResult(ControlPlaneResponseStatus Status, CheckInResponsePayload? Payload)
{
    public bool IsValid => Status == ControlPlaneResponseStatus.Valid;
}

public static class ControlPlaneValidator
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };

    public static ControlPlaneCheckResult Verify(
        string signedResponse, string controlPlanePublicKeyBase64,
        string expectedLicenseId, string expectedNonce)
    {
        CheckInResponsePayload? payload;
        byte[] payloadBytes, signatureBytes;
        try
        {
            var parts = signedResponse.Trim().Split('.');
            // Exactly one dot is required, so "a.b.c" or a string with no dot is reported as
            // Malformed.
            if (parts.Length != 2) return new(ControlPlaneResponseStatus.Malformed, null);
            payloadBytes = Convert.FromBase64String(parts[0]);
            signatureBytes = Convert.FromBase64String(parts[1]);
            payload = JsonSerializer.Deserialize<CheckInResponsePayload>(payloadBytes, SerializerOptions);
            if (payload is null) return new(ControlPlaneResponseStatus.Malformed, null);
        }
        catch { return new(ControlPlaneResponseStatus.Malformed, null); }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(controlPlanePublicKeyBase64), out _);
            // The signature is checked over the raw decoded payload bytes rather than a
            // re-serialized object, so JSON formatting or casing differences cannot affect
            // verification.
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                return new(ControlPlaneResponseStatus.InvalidSignature, payload);
        }
        catch { return new(ControlPlaneResponseStatus.InvalidSignature, payload); }

        if (!string.Equals(payload.LicenseId, expectedLicenseId, StringComparison.OrdinalIgnoreCase))
            return new(ControlPlaneResponseStatus.WrongLicense, payload);

        // Ordinal comparison is used here, unlike the case-insensitive license id, so the nonce
        // must match CreateNonce's output exactly. That output is 16 random bytes as 32 uppercase
        // hex characters.
        if (!string.Equals(payload.Nonce, expectedNonce, StringComparison.Ordinal))
            return new(ControlPlaneResponseStatus.NonceMismatch, payload);

        return new(ControlPlaneResponseStatus.Valid, ControlPlaneStatus.Normalize(payload));
    }

    public static string CreateNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}
