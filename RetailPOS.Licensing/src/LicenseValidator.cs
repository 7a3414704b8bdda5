/*
 * Checks a licence key and reports the first failing stage as a LicenseStatus, returning the
 * decoded payload once it parses. The order is parse, signature, product, device, expiry. Caught
 * exceptions turn bad Base64, bad JSON or a bad public key into Malformed or InvalidSignature
 * instead of throwing.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RetailPOS.Licensing;

public record LicenseCheckResult(LicenseStatus Status, LicensePayload? Payload)
{
    public bool IsValid => Status == LicenseStatus.Valid;
}

public static class LicenseValidator
{
    public static LicenseCheckResult Validate(
        string licenseKey,
        string publicKeyBase64,
        string expectedProduct,
        string? currentDeviceFingerprint = null,
        DateTime? nowUtc = null)
    {
        LicensePayload? payload;
        byte[] payloadBytes;
        byte[] signatureBytes;

        try
        {
            // Trim tolerates surrounding whitespace; exactly two dot-separated parts are needed,
            // so "a.b.c" is Malformed.
            var parts = licenseKey.Trim().Split('.');
            if (parts.Length != 2)
                return new LicenseCheckResult(LicenseStatus.Malformed, null);

            payloadBytes    = Convert.FromBase64String(parts[0]);
            signatureBytes  = Convert.FromBase64String(parts[1]);

            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
            if (payload is null)
                return new LicenseCheckResult(LicenseStatus.Malformed, null);
        }
        catch
        {
            return new LicenseCheckResult(LicenseStatus.Malformed, null);
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);

            // The signature covers the exact decoded payload bytes, so verifying these rather than
            // re-serializing the payload keeps any byte change detectable.
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                return new LicenseCheckResult(LicenseStatus.InvalidSignature, payload);
        }
        catch
        {
            // An unreadable public key or signature also lands here, still carrying the unverified
            // payload.
            return new LicenseCheckResult(LicenseStatus.InvalidSignature, payload);
        }

        // Checked after the signature so a key signed for another product is WrongProduct rather than
        // Malformed or InvalidSignature — the activation screen says which product.
        if (!string.Equals(payload.Product, expectedProduct, StringComparison.OrdinalIgnoreCase))
            return new LicenseCheckResult(LicenseStatus.WrongProduct, payload);

        if (!HardwareFingerprint.Matches(payload.DeviceFingerprint, currentDeviceFingerprint))
            return new LicenseCheckResult(LicenseStatus.WrongDevice, payload);

        // nowUtc lets callers fix the clock; expiry is strict, so a time equal to ExpiresAtUtc is
        // still Valid.
        var now = nowUtc ?? DateTime.UtcNow;
        if (now > payload.ExpiresAtUtc)
            return new LicenseCheckResult(LicenseStatus.Expired, payload);

        return new LicenseCheckResult(LicenseStatus.Valid, payload);
    }
}
