/*
 * Wraps the server's sales-return endpoints: two lookups fetch an original invoice by number or
 * barcode, a search lists returnable invoices in a date range, and a create call posts the return.
 * Every request goes through the injected HttpClient with a relative path, so it relies on that
 * client's base address.
 */
using RetailPOS.Application.DTOs;
using System.Net.Http.Json;

namespace RetailPOS.Client.Core.ApiClient;

public class SalesReturnApiClient : ISalesReturnApiClient
{
    private readonly HttpClient _http;

    public SalesReturnApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<OriginalInvoiceLookupDto?> LookupByInvoiceNoAsync(
        string invoiceNo,
        CancellationToken ct = default)
    {
        // Escaping keeps characters such as '/' or '#' in the invoice number from changing the
        // route.
        var response = await _http.GetAsync(
            $"/api/sales-returns/lookup-by-invoice/{Uri.EscapeDataString(invoiceNo)}",
            ct);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        // A 404 has already returned null, so any other non-success status throws
        // HttpRequestException here; a 200 with a JSON null body also yields null.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<OriginalInvoiceLookupDto>(ct);
    }

    public async Task<OriginalInvoiceLookupDto?> LookupByBarcodeAsync(
        string barcode,
        CancellationToken ct = default)
    {
        var response = await _http.GetAsync(
            $"/api/sales-returns/lookup-by-barcode/{Uri.EscapeDataString(barcode)}",
            ct);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;

        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<OriginalInvoiceLookupDto>(ct);
    }

    public async Task<SalesReturnResultDto> CreateReturnAsync(
        CreateSalesReturnDto dto,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync("/api/sales-returns", dto, ct);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            // Unlike the lookups, the response body is put into the exception message, so the
            // server's reason text reaches the caller.
            throw new HttpRequestException($"Return failed: {body}");
        }

        return await response.Content.ReadFromJsonAsync<SalesReturnResultDto>(ct)
               ?? throw new InvalidOperationException("Empty response from server.");
    }

    public async Task<List<ReturnableInvoiceDto>> SearchInvoicesAsync(
        DateTime fromDate, DateTime toDate, string? searchText,
        CancellationToken ct = default)
    {
        // Only the date part of each bound is sent, and a null searchText becomes an empty q
        // parameter rather than being left out.
        var result = await _http.GetFromJsonAsync<List<ReturnableInvoiceDto>>(
            $"/api/sales-returns/invoices?from={fromDate:yyyy-MM-dd}&to={toDate:yyyy-MM-dd}&q={Uri.EscapeDataString(searchText ?? "")}", ct);
        return result ?? new List<ReturnableInvoiceDto>();
    }
}
