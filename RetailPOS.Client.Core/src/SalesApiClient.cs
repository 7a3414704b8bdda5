/*
 * Wraps the backend's sales endpoints in typed async calls that send and read JSON through one
 * HttpClient supplied by the caller. Calls that post either put the server's error body into an
 * HttpRequestException or call EnsureSuccessStatusCode. They then read a SalesInvoiceResultDto and
 * throw InvalidOperationException if the body reads as null. Reads that return lists fall back to
 * an empty list when the body is null. Held orders use their own routes to be listed, resumed,
 * completed into an invoice or deleted. Every path is relative, so the client needs its
 * BaseAddress set.
 */
using RetailPOS.Application.DTOs;
using System.Net.Http.Json;

namespace RetailPOS.Client.Core.ApiClient;

public class SalesApiClient : ISalesApiClient
{
    /// <summary>
    /// Nothing in this class disposes the client; its lifetime stays with whoever created it.
    /// </summary>
    private readonly HttpClient _http;

    public SalesApiClient(HttpClient http)
        => _http = http;

    public async Task<SalesInvoiceResultDto> CreateInvoiceAsync(
        CreateSalesInvoiceDto dto,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync("/api/sales", dto, ct);

        // On failure the server's response text becomes the exception message, so the caller sees
        // the server's own error detail.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Sale failed: {body}");
        }

        return await response.Content
                   .ReadFromJsonAsync<SalesInvoiceResultDto>(ct)
               ?? throw new InvalidOperationException("Empty response from server.");
    }

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on any non-success status, including 404. Null
    /// is returned only for a literal JSON null body.
    /// </summary>
    public async Task<SalesInvoiceResultDto?> GetByIdAsync(
        int id,
        CancellationToken ct = default)
        => await _http.GetFromJsonAsync<SalesInvoiceResultDto?>(
               $"/api/sales/{id}", ct);

    // Backend: POST /api/sales/held/{id}/complete
    public async Task<SalesInvoiceResultDto> CompleteHeldOrderAsync(
        int heldInvoiceId,
        CreateSalesInvoiceDto dto,
        CancellationToken ct = default)
    {
        // Follows the same error and empty-body handling as CreateInvoiceAsync, but sends the new
        // invoice data against an existing held invoice id.
        var response = await _http.PostAsJsonAsync(
            $"/api/sales/held/{heldInvoiceId}/complete", dto, ct);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException(
                $"Could not complete held order: {body}");
        }

        return await response.Content.ReadFromJsonAsync<SalesInvoiceResultDto>(ct)
               ?? throw new InvalidOperationException("Empty response from server.");
    }

    public async Task<List<HeldOrderSummaryDto>> GetHeldOrdersAsync(
       CancellationToken ct = default)
       => await _http.GetFromJsonAsync<List<HeldOrderSummaryDto>>(
              "/api/sales/held", ct)
          ?? new();

    public async Task DeleteHeldOrderAsync(
        int id,
        CancellationToken ct = default)
    {
        var response = await _http.DeleteAsync($"/api/sales/held/{id}", ct);
        // EnsureSuccessStatusCode throws without the server's body text, unlike the create and
        // complete calls.
        response.EnsureSuccessStatusCode();
    }

    public async Task<SalesInvoiceResultDto> ResumeHeldOrderAsync(
        int id,
        CancellationToken ct = default)
    {
        // Null content sends a POST with no body, so the id in the route is all the server
        // receives.
        var response = await _http.PostAsync(
            $"/api/sales/held/{id}/resume", null, ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SalesInvoiceResultDto>(ct)
               ?? throw new InvalidOperationException("Empty response from server.");
    }

    public async Task<List<SalesInvoiceListItemDto>> SearchInvoicesAsync(
        DateTime? fromDate,
        DateTime? toDate,
        string? searchText,
        CancellationToken ct = default)
    {
        var parts = new List<string>();

        // Escaped, so the '+' of a local time's offset is not read back as a space.
        if (fromDate.HasValue)
            parts.Add($"fromDate={Uri.EscapeDataString(fromDate.Value.ToString("o"))}");
        if (toDate.HasValue)
            parts.Add($"toDate={Uri.EscapeDataString(toDate.Value.ToString("o"))}");
        // Whitespace-only search text is dropped rather than sent as an empty filter.
        if (!string.IsNullOrWhiteSpace(searchText))
            parts.Add($"searchText={Uri.EscapeDataString(searchText)}");

        // With only toDate and searchText "abc", the result is "?toDate=…&searchText=abc"; with no
        // filters, no "?" is appended at all.
        var query = parts.Count > 0
            ? "?" + string.Join("&", parts)
            : "";

        return await _http.GetFromJsonAsync<List<SalesInvoiceListItemDto>>(
                   $"/api/sales/search{query}", ct)
               ?? new();
    }

    public async Task<SalesInvoiceResultDto> VoidInvoiceAsync(
        int invoiceId,
        int voidedByUserId,
        string reason,
        CancellationToken ct = default)
    {
        // The anonymous object's property names come from the local variable names, so it
        // serializes as voidedByUserId and reason.
        var response = await _http.PostAsJsonAsync(
            $"/api/sales/{invoiceId}/void",
            new { voidedByUserId, reason }, ct);

        response.EnsureSuccessStatusCode();

        return await response.Content
                   .ReadFromJsonAsync<SalesInvoiceResultDto>(ct)
               ?? throw new InvalidOperationException(
                   "Void succeeded but the server returned no invoice data.");
    }

    public async Task<List<VoidedSaleReportItemDto>> GetVoidedSalesAsync(
        DateTime? fromDate,
        DateTime? toDate,
        CancellationToken ct = default)
    {
        // Build query string manually — fromDate/toDate are optional
        var parts = new List<string>();
        // Builds the query the same way as SearchInvoicesAsync, without the text filter.
        if (fromDate.HasValue) parts.Add($"fromDate={Uri.EscapeDataString(fromDate.Value.ToString("o"))}");
        if (toDate.HasValue) parts.Add($"toDate={Uri.EscapeDataString(toDate.Value.ToString("o"))}");

        var query = parts.Count > 0
            ? "?" + string.Join("&", parts)
            : "";

        return await _http.GetFromJsonAsync<List<VoidedSaleReportItemDto>>(
                   $"/api/sales/voided{query}", ct)
               ?? new();
    }
}
