/*
 * Wraps the product HTTP endpoints for the client. Each method builds a relative path under
 * /api/products, sends it through the injected HttpClient, and maps the JSON body to DTOs.
 * Relative paths need the HttpClient to have a BaseAddress set. Non-success statuses throw
 * HttpRequestException, except in the barcode lookup, which turns a 404 into null.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Web;

namespace RetailPOS.Client.Core.ApiClient;

public class ProductApiClient : IProductApiClient
{
    private readonly HttpClient http;
    public ProductApiClient(HttpClient http)
    {
        this.http = http;
    }

    public async Task<List<ProductListItemDto>> SearchAsync(
    string? search, int? categoryId, int? brandId,
    CancellationToken ct = default,int? maxResults = null)
    {
        // Only supplied filters are added, in a fixed order. For example, search "red cap" with
        // brandId 4 gives /api/products?search=red%20cap&brandId=4.
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(search))
            query.Add($"search={Uri.EscapeDataString(search)}");
        if (categoryId.HasValue)
            query.Add($"categoryId={categoryId}");
        if (brandId.HasValue)
            query.Add($"brandId={brandId}");
        if (maxResults.HasValue)
            query.Add($"max={maxResults}");
        var url = "/api/products" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
        // A JSON null body becomes an empty list, so callers never get null.
        return await http.GetFromJsonAsync<List<ProductListItemDto>>(url, ct) ?? new();
    }

    /// <summary>
    /// Unlike the barcode lookup, a 404 here throws. Null comes back only when the body is JSON
    /// null.
    /// </summary>
    public async Task<ProductDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
        => await http.GetFromJsonAsync<ProductDetailDto>($"/api/products/{id}", ct);

    public async Task<ProductDetailDto?> GetByBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        var resp = await http.GetAsync($"/api/products/by-barcode/{Uri.EscapeDataString(barcode)}", ct);
        // This check runs before EnsureSuccessStatusCode, so an unknown barcode yields null
        // instead of an exception.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<ProductDetailDto>(ct);
    }

    public async Task<int> CreateAsync(UpsertProductDto dto, CancellationToken ct = default)
    {
        var resp = await http.PostAsJsonAsync("/api/products", dto, ct);
        resp.EnsureSuccessStatusCode();
        // The body is read as a bare JSON integer, taken as the new product's id.
        return await resp.Content.ReadFromJsonAsync<int>(ct);
    }

    public async Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default)
    {
        var resp = await http.PutAsJsonAsync($"/api/products/{id}", dto, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        var resp = await http.DeleteAsync($"/api/products/{id}", ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<List<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(
        int productId, CancellationToken ct = default)
    {
        var response = await http.GetAsync($"/api/products/{productId}/available-batches", ct);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<List<ProductBatchAvailabilityDto>>(ct);
        // Same null-to-empty rule as SearchAsync.
        return result ?? new List<ProductBatchAvailabilityDto>();
    }
}
