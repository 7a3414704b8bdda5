/*
 * Wraps an injected HttpClient to call the brand endpoints under /api/brands with JSON bodies.
 * Each path is relative, so the client needs a BaseAddress.
 */
using System.Net.Http.Json;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient
{
    public class BrandApiClient : IBrandApiClient
    {
        private readonly HttpClient _http;

        public BrandApiClient(HttpClient http) => _http = http;

        /// <summary>
        /// A JSON null body becomes an empty list. A non-success status throws from
        /// GetFromJsonAsync instead.
        /// </summary>
        public async Task<List<BrandDto>> GetAllAsync(CancellationToken ct = default)
            => await _http.GetFromJsonAsync<List<BrandDto>>("/api/brands", ct)
               ?? new List<BrandDto>();

        public async Task<int> CreateAsync(UpsertBrandDto dto, CancellationToken ct = default)
        {
            var res = await _http.PostAsJsonAsync("/api/brands", dto, ct);
            // Throwing here on a non-2xx status means the body is read as an int only after
            // success.
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadFromJsonAsync<int>(ct);
        }

        public async Task UpdateAsync(int id, UpsertBrandDto dto, CancellationToken ct = default)
        {
            var res = await _http.PutAsJsonAsync($"/api/brands/{id}", dto, ct);
            res.EnsureSuccessStatusCode();
        }

        public async Task DeleteAsync(int id, CancellationToken ct = default)
        {
            var res = await _http.DeleteAsync($"/api/brands/{id}", ct);
            res.EnsureSuccessStatusCode();
        }
    }
}
