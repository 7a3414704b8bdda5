/*
 * Holds the signed licence contents; LicenseSigner serializes it to JSON, and LicenseValidator
 * reads it back.
 */
namespace RetailPOS.Licensing;

public record LicensePayload(
    string LicenseId,
    string ClientName,
    string Product,
    string DeviceFingerprint,
    DateTime IssuedAtUtc,
    DateTime ExpiresAtUtc,
    string? EnabledModules = null,
    string? BusinessTypes = null);
