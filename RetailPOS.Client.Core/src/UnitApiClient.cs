/*
 * Wraps the server's unit REST endpoints, sending and reading JSON through the injected
 * HttpClient, whose base address must be set for these relative paths to resolve.
 */
using System.Net.Http.Json;
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

public class UnitApiClient : IUnitApiClient
{
    private readonly HttpClient _http;

    public UnitApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<List<UnitDto>> GetAllAsync(
        CancellationToken ct = default)
    {
        var result = await _http.GetFromJsonAsync<List<UnitDto>>(
            "/api/units", ct);

        // A JSON null body deserializes to null, so an empty list is returned to spare callers a
        // null check.
        return result ?? new();
    }

    public async Task<int> CreateAsync(
        UpsertUnitDto dto,
        CancellationToken ct = default)
    {
        var response = await _http.PostAsJsonAsync(
            "/api/units", dto, ct);

        // Throws on any non-success status before the body is parsed as an int.
        response.EnsureSuccessStatusCode();

        // Expects the body to be a bare JSON integer.
        return await response.Content.ReadFromJsonAsync<int>(
            cancellationToken: ct);
    }

    public async Task UpdateAsync(
        int id,
        UpsertUnitDto dto,
        CancellationToken ct = default)
    {
        var response = await _http.PutAsJsonAsync(
            $"/api/units/{id}", dto, ct);

        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteAsync(
        int id,
        CancellationToken ct = default)
    {
        var response = await _http.DeleteAsync(
            $"/api/units/{id}", ct);

        // Failures surface as exceptions, since nothing is returned.
        response.EnsureSuccessStatusCode();
    }
}
