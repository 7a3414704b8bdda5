/*
 * Signs a user in over HTTP. LoginAsync packs name, password and terminal into a LoginRequestDto,
 * posts it as JSON and reads back a LoginResponseDto. An error status or an empty body becomes a
 * failed result instead of a throw. The file also holds a record that pairs ledger entries with
 * their summary.
 */
using RetailPOS.Application.DTOs;
using System.Net.Http.Json;

namespace RetailPOS.Client.Core.ApiClient;

public record LedgerResultDto(
    List<LedgerEntryDto> Entries,
    LedgerSummaryDto Summary);

public class AuthApiClient : IAuthApiClient
{
    private readonly HttpClient _http;

    public AuthApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<LoginResponseDto> LoginAsync(string username, string password, int terminalId, CancellationToken ct = default)
    {
        var request  = new LoginRequestDto(username, password, terminalId);
        // A non-success status becomes a failed result without reading the body.
        var response = await _http.PostAsJsonAsync("/api/auth/login", request, ct);
        if (!response.IsSuccessStatusCode)
            return new LoginResponseDto(false, $"Login failed ({(int)response.StatusCode}).");
        var result   = await response.Content.ReadFromJsonAsync<LoginResponseDto>(ct);
        // A body that deserializes to null, such as the JSON literal null, still gives a failed
        // result rather than a null return.
        return result ?? new LoginResponseDto(false, "No response from server.");
    }
}
