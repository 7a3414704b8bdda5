/*
 * Wraps the customer endpoints of an HTTP API in typed async methods that exchange JSON through
 * one injected HttpClient, which is the only state kept. Every URL is relative, so the client
 * needs its BaseAddress set before any call. The methods that return lists turn a JSON null body
 * into an empty list. The write methods call EnsureSuccessStatusCode, so a non-success status
 * surfaces as an HttpRequestException.
 */
namespace RetailPOS.Client.Core.ApiClient;

using System.Net.Http.Json;
using RetailPOS.Application.DTOs;

public class CustomerApiClient : ICustomerApiClient
{
    private readonly HttpClient _http;

    public CustomerApiClient(HttpClient http) => _http = http;

    public async Task<List<CustomerListItemDto>> SearchAsync(string? search, CancellationToken ct = default)
    {
        // A blank or whitespace search omits the query string and requests the unfiltered list.
        // Otherwise the term is percent-escaped, so "a&b" is sent as "?search=a%26b".
        var url = "/api/customers" + (string.IsNullOrWhiteSpace(search) ? "" : "?search=" + Uri.EscapeDataString(search));
        var result = await _http.GetFromJsonAsync<List<CustomerListItemDto>>(url, ct);
        // A body of JSON null deserializes to null, and callers get an empty list instead.
        return result ?? new List<CustomerListItemDto>();
    }

    public async Task<CustomerDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<CustomerDetailDto>($"/api/customers/{id}", ct);

    public async Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync("/api/customers", dto, ct);
        response.EnsureSuccessStatusCode();
        // A successful response body is read as a bare JSON integer and returned.
        return await response.Content.ReadFromJsonAsync<int>(ct);
    }

    public async Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default)
    {
        var response = await _http.PutAsJsonAsync($"/api/customers/{id}", dto, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var response = await _http.DeleteAsync($"/api/customers/{id}", ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task<decimal> GetBalanceAsync(int id, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<decimal>($"/api/customers/{id}/balance", ct);

    public async Task<CustomerLedgerDto?> GetLedgerAsync(int id, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<CustomerLedgerDto>($"/api/customers/{id}/ledger", ct);

    public async Task<List<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default)
    {
        var result = await _http.GetFromJsonAsync<List<CustomerListItemDto>>("/api/customers/receivables", ct);
        return result ?? new List<CustomerListItemDto>();
    }

    public async Task<int> RecordPaymentAsync(int customerId, decimal amount, string paymentMode, string reference,
        DateTime paymentDate, string? slipNo = null, string? notes = null, int? terminalId = null,
        int? moneyAccountId = null, CancellationToken ct = default)
    {
        // The payment fields go out as an anonymous object, so their JSON names come from these
        // variable names. Optional arguments left null are sent as JSON null, and the customer id
        // travels only in the path.
        var response = await _http.PostAsJsonAsync(
            $"/api/customers/{customerId}/payments",
            new { amount, paymentMode, reference, paymentDate, slipNo, notes, terminalId, moneyAccountId }, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<int>(ct);
    }

    public async Task<List<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<CustomerPaymentDto>>($"/api/customers/{customerId}/payments", ct)
           ?? new List<CustomerPaymentDto>();

    public async Task UpdatePaymentAsync(int paymentId, UpdatePartyPaymentDto dto, CancellationToken ct = default)
    {
        // Payment edits and deletes address the payment by its own id under the shared payments
        // path, with no customer id.
        var response = await _http.PutAsJsonAsync($"/api/customers/payments/{paymentId}", dto, ct);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeletePaymentAsync(int paymentId, CancellationToken ct = default)
    {
        var response = await _http.DeleteAsync($"/api/customers/payments/{paymentId}", ct);
        response.EnsureSuccessStatusCode();
    }
}
