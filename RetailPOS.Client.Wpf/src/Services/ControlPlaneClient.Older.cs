using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using RetailPOS.Licensing;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>
/// Calls the SaaS control plane (<c>/check-in</c>) and verifies the signed response: no payload is
/// trusted until its signature verifies. Returns null if fresh verification is unavailable; callers
/// fall back to local file-based license validation.
/// Uses its own static HttpClient since this is a transport to an external service, not an app API -
/// the short 15s timeout keeps it from hanging on a dead service.
/// Treat <see cref="ControlPlaneBaseUrl"/> and <see cref="ControlPlanePublicKeyBase64"/> as one atomic
/// release update; either value being wrong prevents a verified check-in.
/// </summary>
public class ControlPlaneClient
{
    public const string ControlPlaneBaseUrl = "https://REPLACE-ME.workers.dev";

    public const string ControlPlanePublicKeyBase64 = "REPLACE-ME";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Null naming policy sends property names exactly as declared instead of camel-casing them.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new() { PropertyNamingPolicy = null };
    /// <summary>
    /// Both constants must be replaced; while either holds the placeholder, check-in returns null
    /// without any network call.
    /// </summary>
    public bool IsConfigured => !ControlPlaneBaseUrl.Contains("REPLACE-ME")
        && ControlPlanePublicKeyBase64 != "REPLACE-ME";

    public async Task<CheckInResponsePayload?> CheckInAsync(
        string licenseId,
        string deviceFingerprint,
        string installedVersion,
        CancellationToken ct = default)
    {
        if (!IsConfigured) return null;

        // A fresh nonce per request lets the verifier reject a signed response replayed from an
        // earlier check-in.
        var nonce = ControlPlaneValidator.CreateNonce();
        var request = new CheckInRequest(
            LicenseId: licenseId,
            DeviceFingerprint: deviceFingerprint,
            InstalledVersion: installedVersion,
            DeviceName: Environment.MachineName,
            OsVersion: Environment.OSVersion.VersionString,
            Nonce: nonce);

        try
        {
            // The shared client's 15-second timeout caps the wait; cancellation via ct also lands
            // in the catch and returns null.
            using var response = await Http.PostAsJsonAsync($"{ControlPlaneBaseUrl}/check-in", request, WireOptions, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            var rawBody = await response.Content.ReadAsStringAsync(ct);
            // The raw body is verified before any parsing is trusted; a bad signature, wrong
            // licence or nonce yields null.
            var result = ControlPlaneValidator.Verify(rawBody, ControlPlanePublicKeyBase64, licenseId, nonce);
            return result.IsValid ? result.Payload : null;
        }
        catch
        {
            // Network failure or timeout -- caller falls back to local-only check.
            return null;
        }
    }
}
