/*
 * Defines a two-value MessageChannel enum and a client for a cloud sync service. Every call takes
 * the service base URL, so one client can target any endpoint. Pending business entries are
 * fetched, and each one can be claimed by id (with a bool result), released, marked applied, or
 * rejected with a reason. Reference data and report JSON are published with the admin secret. Live
 * deliveries are read and acknowledged with an API key rather than the admin secret. API keys are
 * generated, listed, revoked, renewed and unbound from a device.
 */
namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// The explicit values 0 and 1 fix the numeric form, so reordering the members does not change
/// stored or transmitted values.
/// </summary>
public enum MessageChannel { WhatsApp = 0, Sms = 1 }

/// <summary>Extended sync-cloud API client with business-entry endpoints.</summary>
public interface ISyncCloudApiClient
{
    // ── Business entry ingestion ──────────────────────────────────────────────
    Task<List<CloudPendingSyncEntry>> GetPendingEntriesAsync(
        string baseUrl, string adminSecret, CancellationToken ct = default);

    Task<bool> ClaimEntryAsync(string baseUrl, string adminSecret, int entryId,
        CancellationToken ct = default);

    Task ReleaseEntryAsync(string baseUrl, string adminSecret, int entryId,
        CancellationToken ct = default);

    Task MarkEntryAppliedAsync(string baseUrl, string adminSecret, int entryId,
        CancellationToken ct = default);

    Task RejectEntryAsync(string baseUrl, string adminSecret, int entryId,
        string reason, CancellationToken ct = default);

    /// <summary>
    /// The connection test needs only the base URL, with no secret or key, and gives its outcome as
    /// a bool.
    /// </summary>
    Task<bool> TestConnectionAsync(string baseUrl, CancellationToken ct = default);

    // ── Reference-data cache ──────────────────────────────────────────────────
    Task PublishReferenceDataAsync(string baseUrl, string adminSecret,
        PublishReferenceDataRequest dto, CancellationToken ct = default);

    // ── Cloud reports ─────────────────────────────────────────────────────────
    Task PublishReportAsync(string baseUrl, string adminSecret,
        string reportJson, CancellationToken ct = default);

    // ── Delivery live requests ────────────────────────────────────────────────
    Task<List<DeliveryLiveEntryResponse>> GetLiveDeliveriesAsync(
        string baseUrl, string apiKey, CancellationToken ct = default);

    Task AcknowledgeDeliveryLiveEntryAsync(string baseUrl, string apiKey, int deliveryId,
        CancellationToken ct = default);

    // ── API Key Management ────────────────────────────────────────────────────
    Task<string> GenerateApiKeyAsync(string baseUrl, string adminSecret, string label,
        int? validityDays, string role = "Manager", int? userId = null, string userName = "",
        CancellationToken ct = default);

    Task<List<ApiKeyInfo>> GetApiKeysAsync(string baseUrl, string adminSecret,
        CancellationToken ct = default);

    Task RevokeApiKeyAsync(string baseUrl, string adminSecret, int id,
        CancellationToken ct = default);

    /// <summary>
    /// Renewal takes the number of extra days and returns a nullable DateTime, so callers must
    /// handle a null result.
    /// </summary>
    Task<DateTime?> RenewApiKeyAsync(string baseUrl, string adminSecret, int id,
        int additionalDays, CancellationToken ct = default);

    Task UnbindDeviceAsync(string baseUrl, string adminSecret, int id,
        CancellationToken ct = default);
}
