/*
 * Wraps the customer HTTP endpoints for the client: each method builds a relative URL under
 * /api/customers, sends it through the injected HttpClient, and maps JSON to or from the DTOs. The
 * HttpClient is stored as given, so its base address and handlers decide where the relative paths
 * resolve. Write calls check the status before reading any body, and list reads turn a JSON null
 * body into an empty list.
 */
using RetailPOS.Application.DTOs;
using System.Net.Http.Json;

namespace RetailPOS.Client.Core.ApiClient;

public class CustomerApiClient : ICustomerApiClient
{
    private readonly HttpClient _http;
    public CustomerApiClient(HttpClient http) { _http = http; }

    public async Task<List<CustomerListItemDto>> SearchAsync(string? search, CancellationToken ct = default)
    {
        // A blank or whitespace search leaves out the query string; otherwise the term is escaped,
        // so "a b" becomes "?search=a%20b".
        var url = "/api/customers" + (string.IsNullOrWhiteSpace(search) ? "" : "?search=" + Uri.EscapeDataString(search));
        return await _http.GetFromJsonAsync<List<CustomerListItemDto>>(url, ct) ?? new();
    }

    /// <summary>
    /// A non-success status such as 404 throws from GetFromJsonAsync; null comes back only when the
    /// body is JSON null.
    /// </summary>
    public async Task<CustomerDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<CustomerDetailDto?>($"/api/customers/{id}", ct);

    public async Task<int> CreateAsync(UpsertCustomerDto dto, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/customers", dto, ct);
        // This throws HttpRequestException on a non-success status, so the int below is read only
        // from a successful response.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<int>(ct);
    }

    public async Task UpdateAsync(int id, UpsertCustomerDto dto, CancellationToken ct = default)
    {
        var resp = await _http.PutAsJsonAsync($"/api/customers/{id}", dto, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var resp = await _http.DeleteAsync($"/api/customers/{id}", ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<decimal> GetBalanceAsync(int id, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<decimal>($"/api/customers/{id}/balance", ct);

    public async Task<CustomerLedgerDto> GetLedgerAsync(int id, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<CustomerLedgerDto>($"/api/customers/{id}/ledger", ct);

    public async Task<List<CustomerListItemDto>> GetReceivablesAsync(CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<CustomerListItemDto>>("/api/customers/receivables", ct) ?? new();

    public async Task<int> RecordPaymentAsync(int customerId, decimal amount, string paymentMode, string reference, DateTime paymentDate, string? slipNo = null, string? notes = null, int? terminalId = null, int? moneyAccountId = null, CancellationToken ct = default)
    {
        // The anonymous object is serialized with these property names, and optional arguments
        // left unset are sent as JSON null.
        var resp = await _http.PostAsJsonAsync($"/api/customers/{customerId}/payments",
            new { amount, paymentMode, reference, paymentDate, slipNo, notes, terminalId, moneyAccountId }, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<int>(ct);
    }

    public async Task<List<CustomerPaymentDto>> GetPaymentHistoryAsync(int customerId, CancellationToken ct = default)
        => await _http.GetFromJsonAsync<List<CustomerPaymentDto>>($"/api/customers/{customerId}/payments", ct) ?? new();
}
