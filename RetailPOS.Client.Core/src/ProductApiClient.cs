/*
 * Wraps the product endpoints of an HTTP API as typed async calls: each method builds a relative
 * path and query string, sends it through the one injected HttpClient, and reads the JSON body
 * into DTOs. Relative paths resolve against whatever base address that client carries. A
 * non-success status throws from EnsureSuccessStatusCode or the GetFromJson helpers, except a 404
 * on barcode lookup, which returns null. JSON null bodies on list and page calls become empty
 * results.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient
{
    public class ProductApiClient : IProductApiClient
    {
        private readonly HttpClient _http;

        public ProductApiClient(HttpClient http) { _http = http; }

        public async Task<List<ProductListItemDto>> SearchAsync(
            string? search, int? categoryId, int? brandId,
            CancellationToken ct = default, int? maxResults = null)
        {
            var qs = new List<string>();
            // Only the free-text term needs escaping, since the numeric ids format safely; a blank
            // or whitespace-only search is left out entirely.
            if (!string.IsNullOrWhiteSpace(search)) qs.Add("search=" + System.Uri.EscapeDataString(search));
            if (categoryId is not null) qs.Add($"categoryId={categoryId}");
            if (brandId is not null) qs.Add($"brandId={brandId}");
            if (maxResults is not null) qs.Add($"max={maxResults}");

            // For example, search "milk" with brandId 3 gives
            // "/api/products?search=milk&brandId=3", and no filters gives a bare "/api/products".
            var path = "/api/products" + (qs.Count > 0 ? "?" + string.Join("&", qs) : "");
            // A JSON null body yields an empty list, so callers never get null.
            return await _http.GetFromJsonAsync<List<ProductListItemDto>>(path, ct) ?? new();
        }

        public async Task<ProductPageDto> SearchPageAsync(
            string? search, int? categoryId, bool activeOnly, int page, int pageSize,
            int? brandId = null,
            CancellationToken ct = default)
        {
            // These three are always sent; the bool formats as "True" or "False".
            var qs = new List<string> { $"page={page}", $"pageSize={pageSize}", $"activeOnly={activeOnly}" };
            if (!string.IsNullOrWhiteSpace(search)) qs.Add("search=" + System.Uri.EscapeDataString(search));
            if (categoryId is not null) qs.Add($"categoryId={categoryId}");
            if (brandId is not null) qs.Add($"brandId={brandId}");
            var path = "/api/products/page?" + string.Join("&", qs);
            // A null body becomes an empty page with a total of 0.
            return await _http.GetFromJsonAsync<ProductPageDto>(path, ct)
                   ?? new ProductPageDto(new List<ProductListItemDto>(), 0);
        }

        /// <summary>
        /// GetFromJsonAsync throws on any non-success status, including 404, so this returns null
        /// only for a JSON null body.
        /// </summary>
        public async Task<ProductDetailDto?> GetByIdAsync(int id, CancellationToken ct = default)
            => await _http.GetFromJsonAsync<ProductDetailDto>($"/api/products/{id}", ct);

        public async Task<ProductDetailDto?> GetByBarcodeAsync(string barcode, CancellationToken ct = default)
        {
            var resp = await _http.GetAsync($"/api/products/by-barcode/{Uri.EscapeDataString(barcode)}", ct);
            // Checked before EnsureSuccessStatusCode so an unknown barcode returns null instead of
            // throwing.
            if (resp.StatusCode == HttpStatusCode.NotFound) return null;
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<ProductDetailDto>(ct);
        }

        public async Task<int> CreateAsync(UpsertProductDto dto, CancellationToken ct = default)
        {
            var resp = await _http.PostAsJsonAsync("/api/products", dto, ct);
            resp.EnsureSuccessStatusCode();
            // The body is read as a bare integer, the id the server assigned.
            return await resp.Content.ReadFromJsonAsync<int>(ct);
        }

        public async Task UpdateAsync(int id, UpsertProductDto dto, CancellationToken ct = default)
        {
            var resp = await _http.PutAsJsonAsync($"/api/products/{id}", dto, ct);
            resp.EnsureSuccessStatusCode();
        }

        public async Task DeleteAsync(int id, CancellationToken ct = default)
        {
            var resp = await _http.DeleteAsync($"/api/products/{id}", ct);
            resp.EnsureSuccessStatusCode();
        }

        public async Task<List<ProductBatchAvailabilityDto>> GetAvailableBatchesAsync(int productId, CancellationToken ct = default)
        {
            var resp = await _http.GetAsync($"/api/products/{productId}/available-batches", ct);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<List<ProductBatchAvailabilityDto>>(ct) ?? new();
        }
    }
}
