/*
 * Drives the mobile sync flow end to end. Each test starts a local sync cloud and a module host,
 * stores the cloud's base address and admin secret in the system settings, and reads them back
 * through SettingsAsync before each SyncCloudApiClient call. PushAsync imitates a phone by posting
 * straight to the cloud with an API key and a fixed device id. The admin side lists, claims,
 * applies and revokes through the client. One test follows an expense from push to a saved book
 * entry; the other checks that a revoked key and a wrong admin secret are both refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Tests.Modules;
using SyncCloud;

namespace RetailPOS.Tests.SyncCloud;

/// <summary>
/// Field entries through the sync cloud stand-in with SyncCloudApiClient, as the Sync API Keys and
/// Mobile Sync Inbox screens call it, at the address and secret kept in the MobileSync.* settings.
/// </summary>
public sealed class SyncCloudTests : IAsyncLifetime
{
    private readonly HttpClient _http = new();
    private LocalSyncCloud _cloud = null!;
    private ModuleHost _host = null!;
    /// <summary>
    /// Each access builds a new client around the one shared HttpClient field.
    /// </summary>
    private SyncCloudApiClient Api => new(_http);

    public async Task InitializeAsync()
    {
        _cloud = await LocalSyncCloud.StartAsync("cloud-admin");
        _host = await ModuleHost.StartAsync();
        // The cloud is started before the host so its BaseUri exists to be written here; the tests
        // then read these settings back instead of using _cloud directly.
        await _host.Get<ISystemSettingsService>().SetValueAsync("MobileSync.CloudUrl", _cloud.BaseUri);
        await _host.Get<ISystemSettingsService>().SetValueAsync("MobileSync.AdminSecret", "cloud-admin");
    }

    public async Task DisposeAsync()
    {
        // Teardown runs in reverse of start-up: the host first, then the cloud it was pointed at.
        await _host.DisposeAsync();
        await _cloud.DisposeAsync();
    }

    private async Task<(string Url, string Secret)> SettingsAsync()
    {
        var settings = _host.Get<ISystemSettingsService>();
        // The null-forgiving operators rely on InitializeAsync having set both keys; a missing key
        // would pass null on to the client calls.
        return ((await settings.GetValueAsync("MobileSync.CloudUrl"))!, (await settings.GetValueAsync("MobileSync.AdminSecret"))!);
    }

    /// <summary>What the field-entry phone sends with the key it was given.</summary>
    private Task<HttpResponseMessage> PushAsync(string apiKey, string entryType, object payload)
    {
        // The payload is serialised to a JSON string and sent as the payloadJson field, so the
        // body carries a string and not a nested object; the test later deserialises that string
        // back.
        var req = new HttpRequestMessage(HttpMethod.Post, _cloud.BaseUri + "/api/sync/entries")
        {
            Content = JsonContent.Create(new { entryType, payloadJson = JsonSerializer.Serialize(payload) }),
        };
        req.Headers.Add("X-Sync-ApiKey", apiKey);
        // Every push uses the same device id, which the first test later finds recorded as the
        // key's BoundDeviceId.
        req.Headers.Add("X-Device-Id", "phone-1");
        return _http.SendAsync(req);
    }

    [Fact]
    public async Task A_field_expense_is_claimed_once_applied_to_the_books_and_leaves_the_inbox()
    {
        var (url, secret) = await SettingsAsync();
        // The label given here is what the pending entry reports as SubmittedByLabel.
        var key = await Api.GenerateApiKeyAsync(url, secret, "Forecourt phone", 30, "Filler");
        var sent = new ExpenseSyncPayload(DateTime.Today, "Generator diesel", null, "City depot", 850m, "Cash", "from the field");
        // A push with a live key must answer 201 Created.
        Assert.Equal(HttpStatusCode.Created, (await PushAsync(key, "Expense", sent)).StatusCode);

        var entry = Assert.Single(await Api.GetPendingEntriesAsync(url, secret));
        Assert.Equal(("Expense", "Forecourt phone"), (entry.EntryType, entry.SubmittedByLabel));
        Assert.True(await Api.ClaimEntryAsync(url, secret, entry.Id));
        // Claiming the same entry a second time returns false, so only one claimant can take an
        // entry.
        Assert.False(await Api.ClaimEntryAsync(url, secret, entry.Id));

        // MobileSyncInboxViewModel (WPF) applies an Expense entry with IExpenseApiClient.CreateAsync,
        // which DirectExpenseApiClient hands to IExpenseService; this is that call.
        var p = JsonSerializer.Deserialize<ExpenseSyncPayload>(entry.PayloadJson)!;
        var expenses = _host.Get<IExpenseService>();
        var category = await expenses.AddCategoryAsync("Generator");
        var id = await expenses.CreateAsync(new UpsertExpenseDto(
            p.ExpenseDate, p.ExpenseType, category.Id, p.PaidTo, p.Notes!, p.Amount, p.PaymentMode, _host.TerminalId, null));
        // Marking the entry applied, after the expense exists, is what removes it from the pending
        // list checked next.
        await Api.MarkEntryAppliedAsync(url, secret, entry.Id);

        Assert.Empty(await Api.GetPendingEntriesAsync(url, secret));
        var saved = await expenses.GetForEditAsync(id);
        Assert.Equal((850m, "City depot", "Generator diesel"), (saved.Amount, saved.PaidTo, saved.ExpenseType));
        // The single key now carries the device id sent in PushAsync's header.
        Assert.Equal("phone-1", Assert.Single(await Api.GetApiKeysAsync(url, secret)).BoundDeviceId);
    }

    [Fact]
    public async Task A_revoked_key_and_a_wrong_admin_secret_are_refused()
    {
        var (url, secret) = await SettingsAsync();
        var key = await Api.GenerateApiKeyAsync(url, secret, "Lost phone", null);
        // Assert.Single also checks that exactly one key exists before it is revoked by its id.
        await Api.RevokeApiKeyAsync(url, secret, Assert.Single(await Api.GetApiKeysAsync(url, secret)).Id);

        var dip = new TankDipSyncPayload(1, "Tank 1", DateTime.Today, 4200m, null, null);
        // The revoked key gets 401 and nothing reaches the inbox, while the key still lists, now
        // inactive.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PushAsync(key, "TankDip", dip)).StatusCode);
        Assert.Empty(await Api.GetPendingEntriesAsync(url, secret));
        Assert.False(Assert.Single(await Api.GetApiKeysAsync(url, secret)).IsActive);
        // A wrong admin secret makes the client throw HttpRequestException instead of returning an
        // empty list.
        await Assert.ThrowsAsync<HttpRequestException>(() => Api.GetPendingEntriesAsync(url, "guess"));
    }
}
