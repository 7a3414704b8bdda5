/*
 * Checks licenses offline: it splits a dot-joined Base64 key, decodes the JSON payload, verifies
 * an ECDSA SHA-256 signature against a public key, and then tests product, device fingerprint and
 * expiry. Each result pairs a status with the payload whenever the payload could be decoded, so
 * callers can still inspect a rejected license.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RetailPOS.Licensing;

public enum LicenseStatus
{
    Valid,
    Malformed,
    InvalidSignature,
    WrongDevice,
    WrongProduct,
    Expired,
}

public record LicenseCheckResult(LicenseStatus Status, LicensePayload? Payload)
{
    public bool IsValid => Status == LicenseStatus.Valid;
}

public static class LicenseValidator
{
    /// <summary>
    /// Verifies a license key offline against a bundled public key. Checks, in
    /// order: signature (authenticity), product, machine fingerprint (device
    /// binding), then expiry. Signature is checked first so a forged key from
    /// one product can never even reveal whether it would match another
    /// product/device/expiry.
    /// </summary>
    public static LicenseCheckResult Validate(
        string licenseKey,
        string publicKeyBase64,
        string expectedProduct,
        string? currentDeviceFingerprint = null,
        DateTime? nowUtc = null)
    {
        LicensePayload? payload;
        byte[] payloadBytes, signatureBytes;

        try
        {
            var parts = licenseKey.Trim().Split('.');
            // Surrounding whitespace is trimmed first, and then any key with no dot or with more
            // than one dot is malformed.
            if (parts.Length != 2) return new(LicenseStatus.Malformed, null);
            payloadBytes = Convert.FromBase64String(parts[0]);
            signatureBytes = Convert.FromBase64String(parts[1]);
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
            if (payload is null) return new(LicenseStatus.Malformed, null);
        }
        catch
        {
            // Invalid Base64 or invalid JSON throws and ends up here as Malformed.
            return new(LicenseStatus.Malformed, null);
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            if (!ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256))
                return new(LicenseStatus.InvalidSignature, payload);
        }
        catch
        {
            // A public key that fails to import is reported the same way as a signature that does
            // not verify.
            return new(LicenseStatus.InvalidSignature, payload);
        }

        // Products compare case-insensitively, so "retailpos.desktop" matches
        // LicenseProducts.RetailPos.
        if (!string.Equals(payload.Product, expectedProduct, StringComparison.OrdinalIgnoreCase))
            return new(LicenseStatus.WrongProduct, payload);

        if (!HardwareFingerprint.Matches(payload.DeviceFingerprint, currentDeviceFingerprint))
            return new(LicenseStatus.WrongDevice, payload);

        // Expiry is strict: a check made exactly at ExpiresAtUtc still passes, and passing nowUtc
        // replaces the system clock.
        if ((nowUtc ?? DateTime.UtcNow) > payload.ExpiresAtUtc)
            return new(LicenseStatus.Expired, payload);

        return new(LicenseStatus.Valid, payload);
    }
}
