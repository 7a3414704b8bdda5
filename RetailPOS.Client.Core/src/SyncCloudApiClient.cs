/*
 * Calls a sync cloud service over an injected HttpClient for key administration, pending-entry
 * handling, reference data, deliveries and report publishing. Each public method builds one
 * request through one of two private builders, sends it, and throws HttpRequestException on a
 * non-success status through EnsureSuccessStatusCode. There are two exceptions: ClaimEntryAsync
 * turns HTTP 409 into false, and TestConnectionAsync turns every failure into false. The class
 * keeps no state besides the HttpClient. The base URL and the credential are passed on every call,
 * so one instance can serve several servers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Primary HttpClient-based implementation of ISyncCloudApiClient.
/// </summary>
public class SyncCloudApiClient(HttpClient http) : ISyncCloudApiClient
{
    private HttpRequestMessage BuildSyncKeyRequest(HttpMethod method, string baseUrl, string apiKey, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        req.Headers.Add("X-Sync-ApiKey", apiKey);
        // With a null body the request has no content at all. The GET calls and the id-only POSTs
        // rely on this.
        if (body is not null) req.Content = JsonContent.Create(body);
        return req;
    }

    /// <summary>
    /// Mirrors BuildSyncKeyRequest exactly, but sends the admin secret header that every
    /// /api/sync/admin endpoint here uses.
    /// </summary>
    private HttpRequestMessage BuildAdminRequest(HttpMethod method, string baseUrl, string adminSecret, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        req.Headers.Add("X-Admin-Secret", adminSecret);
        if (body is not null) req.Content = JsonContent.Create(body);
        return req;
    }

    public async Task<string> GenerateApiKeyAsync(string baseUrl, string adminSecret,
        string label, int? validityDays, string role = "Manager", int? userId = null, string userName = "",
        CancellationToken ct = default)
    {
        // The anonymous object becomes the JSON body, and the nullable validityDays and userId are
        // sent as JSON null when not given.
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret, "/api/sync/admin/generate-key",
            new { label, validityDays, role, userId, userName });
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var result = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        // GetProperty throws KeyNotFoundException if the response has no apiKey property. A JSON
        // null value yields an empty string instead.
        return result.GetProperty("apiKey").GetString() ?? string.Empty;
    }

    // -------------------------------------------------------------------------
    // Sync console — key management
    // -------------------------------------------------------------------------

    /// <summary>
    /// Extends the expiry of an existing API key by <paramref name="additionalDays"/>.
    /// Returns the new expiry datetime, or null if the response carries none.
    /// </summary>
    public async Task<DateTime?> RenewApiKeyAsync(
        string baseUrl, string adminSecret, int id, int additionalDays,
        CancellationToken ct = default)
    {
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret,
            $"/api/sync/admin/renew/{id}",
            new { additionalDays });
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var result = await resp.Content.ReadFromJsonAsync<JsonElement>(ct);
        // A missing or null newExpiresAt gives null. GetDateTime throws if the value is not a date
        // string it can parse.
        if (result.TryGetProperty("newExpiresAt", out var el) && el.ValueKind != JsonValueKind.Null)
            return el.GetDateTime();
        return null;
    }

    public async Task UnbindDeviceAsync(
        string baseUrl, string adminSecret, int id, CancellationToken ct = default)
    {
        // Only the key id in the path identifies the target, and no body is sent.
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret,
            $"/api/sync/admin/unbind-device/{id}");
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<List<ApiKeyInfo>> GetApiKeysAsync(
        string baseUrl, string adminSecret, CancellationToken ct = default)
    {
        using var req = BuildAdminRequest(HttpMethod.Get, baseUrl, adminSecret, "/api/sync/admin/keys");
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        // A response body of literal JSON null deserializes to null, which is replaced by an empty
        // list so callers never get null.
        return await resp.Content.ReadFromJsonAsync<List<ApiKeyInfo>>(ct) ?? new();
    }

    public async Task RevokeApiKeyAsync(
        string baseUrl, string adminSecret, int id, CancellationToken ct = default)
    {
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret, $"/api/sync/admin/revoke/{id}");
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<List<CloudPendingSyncEntry>> GetPendingEntriesAsync(
        string baseUrl, string adminSecret, CancellationToken ct = default)
    {
        using var req = BuildAdminRequest(HttpMethod.Get, baseUrl, adminSecret, "/api/sync/admin/pending");
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        // Like GetApiKeysAsync, this never returns null.
        return await resp.Content.ReadFromJsonAsync<List<CloudPendingSyncEntry>>(ct) ?? new();
    }

    public async Task MarkEntryAppliedAsync(
        string baseUrl, string adminSecret, int entryId, CancellationToken ct = default)
    {
        // The entry id goes in the path, and nothing else is sent.
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret,
            $"/api/sync/admin/mark-applied/{entryId}");
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    // -------------------------------------------------------------------------
    // Two-phase locking (claim / release) — prevents concurrent local sync runs
    // -------------------------------------------------------------------------

    /// <summary>
    /// Claims a cloud entry for this local sync run.
    /// Returns <c>true</c> if the entry was successfully claimed,
    /// <c>false</c> if another client already holds the lock (HTTP 409).
    /// </summary>
    public async Task<bool> ClaimEntryAsync(
        string baseUrl, string adminSecret, int entryId, CancellationToken ct = default)
    {
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret,
            $"/api/sync/admin/claim/{entryId}");
        var resp = await http.SendAsync(req, ct);
        // Checked before EnsureSuccessStatusCode so that a conflict is a normal false result
        // rather than an exception. Any other failing status still throws.
        if (resp.StatusCode == HttpStatusCode.Conflict)
            return false;  // entry locked by another client
        resp.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// Releases a previously claimed cloud entry.
    /// </summary>
    public async Task ReleaseEntryAsync(
        string baseUrl, string adminSecret, int entryId, CancellationToken ct = default)
    {
        // No conflict handling here, so any non-success status, including 409, throws.
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret,
            $"/api/sync/admin/release/{entryId}");
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task RejectEntryAsync(
        string baseUrl, string adminSecret, int entryId, string reason, CancellationToken ct = default)
    {
        // The rejection reason travels in the JSON body as the single property "reason".
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret, $"/api/sync/admin/reject/{entryId}",
            new { reason });
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<bool> TestConnectionAsync(string baseUrl, CancellationToken ct = default)
    {
        try
        {
            // Sends no credential header, so it checks reachability only, not whether a key or
            // secret is valid.
            var resp = await http.GetAsync(baseUrl.TrimEnd('/') + "/health", ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // -------------------------------------------------------------------------
    // Publish reference data DTO
    // -------------------------------------------------------------------------

    public async Task PublishReferenceDataAsync(
        string baseUrl, string adminSecret, PublishReferenceDataRequest dto,
        CancellationToken ct = default)
    {
        // The caller's DTO is serialized as the whole request body.
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret, "/api/sync/admin/reference-data", dto);
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    // -------------------------------------------------------------------------
    // Delivery — live confirmed entries from cloud
    // -------------------------------------------------------------------------

    public async Task<List<DeliveryLiveEntryResponse>> GetLiveDeliveriesAsync(
        string baseUrl, string apiKey, CancellationToken ct = default)
    {
        // One of only two calls authenticated by API key rather than admin secret.
        using var req = BuildSyncKeyRequest(HttpMethod.Get, baseUrl, apiKey, "/api/delivery/live");
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        // Same null-to-empty rule as the other list reads.
        return await resp.Content.ReadFromJsonAsync<List<DeliveryLiveEntryResponse>>(ct) ?? [];
    }

    public async Task AcknowledgeDeliveryLiveEntryAsync(
        string baseUrl, string apiKey, int deliveryId, CancellationToken ct = default)
    {
        // The delivery id is taken from an entry previously returned by GetLiveDeliveriesAsync;
        // the request has no body.
        using var req = BuildSyncKeyRequest(HttpMethod.Post, baseUrl, apiKey, $"/api/delivery/acknowledge/{deliveryId}");
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    // -------------------------------------------------------------------------
    // Monthly profit report publish
    // -------------------------------------------------------------------------

    public async Task PublishReportAsync(
        string baseUrl, string adminSecret, string reportJson,
        CancellationToken ct = default)
    {
        // The report text is wrapped in PublishReportRequest and serialized, rather than being
        // posted as the raw request body.
        using var req = BuildAdminRequest(HttpMethod.Post, baseUrl, adminSecret, "/api/sync/admin/report",
            new PublishReportRequest(reportJson));
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }
}
