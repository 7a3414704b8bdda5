/*
 * Calls the category endpoints under /api/categories like the brand client, and adds a fetch of a
 * single item. The injected HttpClient needs a BaseAddress because every request path is relative.
 * An error status from any call surfaces as an HttpRequestException.
 */
using System.Net.Http.Json;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient
{
    /// <summary>
    /// Kategori işlemleri için ApiClient.
    /// Endpoint'ler /api/categories altında.
    /// </summary>
    public class CategoryApiClient : ICategoryApiClient
    {
        private readonly HttpClient _http;

        public CategoryApiClient(HttpClient http) => _http = http;

        // ── Category CRUD ───────────────────────────────────────────────────

        public async Task<List<CategoryDto>> GetAllAsync(CancellationToken ct = default)
            => await _http.GetFromJsonAsync<List<CategoryDto>>("/api/categories", ct)
               ?? new List<CategoryDto>();

        /// <summary>
        /// Null comes back only when the body is JSON null. A 404 or other error status throws
        /// rather than returning null.
        /// </summary>
        public async Task<CategoryDto?> GetByIdAsync(int id, CancellationToken ct = default)
            => await _http.GetFromJsonAsync<CategoryDto>($"/api/categories/{id}", ct);

        public async Task<int> CreateAsync(UpsertCategoryDto dto, CancellationToken ct = default)
        {
            var res = await _http.PostAsJsonAsync("/api/categories", dto, ct);
            res.EnsureSuccessStatusCode();
            // Reached only after a success status, this returns the int written in the response
            // body to the caller.
            return await res.Content.ReadFromJsonAsync<int>(ct);
        }

        public async Task UpdateAsync(int id, UpsertCategoryDto dto, CancellationToken ct = default)
        {
            var res = await _http.PutAsJsonAsync($"/api/categories/{id}", dto, ct);
            res.EnsureSuccessStatusCode();
        }

        public async Task DeleteAsync(int id, CancellationToken ct = default)
        {
            var res = await _http.DeleteAsync($"/api/categories/{id}", ct);
            res.EnsureSuccessStatusCode();
        }
    }
}
