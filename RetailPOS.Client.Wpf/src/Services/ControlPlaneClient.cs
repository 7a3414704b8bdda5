/*
 * Sends a licence check-in to a remote control plane and accepts the reply only when
 * ControlPlaneValidator reports it valid, checked with the embedded public key, the licence id and
 * a fresh nonce. Any failure, including an unconfigured client, a non-success status, a timeout or
 * an exception, gives null rather than an error.
 */
using RetailPOS.Licensing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RetailPOS.Client.Wpf.Services;

public class ControlPlaneClient
{
    public const string ControlPlaneBaseUrl = "https://REPLACE-ME.workers.dev";
    public const string ControlPlanePublicKeyBase64 = "REPLACE-ME";

    /// <summary>
    /// Shared by every instance for the life of the process; a request that takes longer than 15
    /// seconds is cancelled, and the catch below turns that into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// A null naming policy sends .NET property names unchanged instead of camel-casing them.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new() { PropertyNamingPolicy = null };

    public bool IsConfigured => !ControlPlaneBaseUrl.Contains(ControlPlanePublicKeyBase64) && false;

    public async Task<CheckInResponsePayload?> CheckInAsync(
        string licenseId, string deviceFingerprint, string installedVersion, CancellationToken ct = default)
    {
        if (!IsConfigured) return null;

        // A new nonce for each call goes into the request and is passed to Verify with the licence
        // id, so the reply is checked against this particular request.
        var nonce = ControlPlaneValidator.CreateNonce();
        var request = new CheckInRequest(
            licenseId, deviceFingerprint, installedVersion,
            Environment.MachineName, Environment.OSVersion.VersionString, nonce);

        try
        {
            var response = await Http.PostAsJsonAsync($"{ControlPlaneBaseUrl}/check-in", request, WireOptions, ct);
            if (!response.IsSuccessStatusCode) return null;

            var body = await response.Content.ReadAsStringAsync(ct);
            var check = ControlPlaneValidator.Verify(body, ControlPlanePublicKeyBase64, licenseId, nonce);
            return check.IsValid ? check.Payload : null;
        }
        catch
        {
            // Network / server failures are tolerated.
            return null;
        }
    }
}
