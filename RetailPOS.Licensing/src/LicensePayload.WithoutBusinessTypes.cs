/*
 * Holds one licence's fields as a record compared by value.
 */
namespace RetailPOS.Licensing;

/// <summary>
/// EnabledModules may be omitted and is then null.
/// </summary>
public record LicensePayload(
    string LicenseId,
    string ClientName,
    string Product,
    string DeviceFingerprint,
    DateTime IssuedAtUtc,
    DateTime ExpiresAtUtc,
    string? EnabledModules = null);
