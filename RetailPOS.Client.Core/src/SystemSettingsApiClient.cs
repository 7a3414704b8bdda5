using System.Net.Http.Json;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>HTTP client for application settings.</summary>
public class SystemSettingsApiClient : ISystemSettingsApiClient
{
    private readonly HttpClient _http;

    /// <summary>Creates a settings client.</summary>
    public SystemSettingsApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>Returns the value for a key, or null when absent.</summary>
    public async Task<string?> GetValueAsync(string key, CancellationToken ct = default)
    {
        // Escaping the key lets keys holding slashes, spaces or '?' travel as one path segment
        // instead of changing the route.
        var resp = await _http.GetFromJsonAsync<SettingValueResponse>(
            $"/api/settings/{Uri.EscapeDataString(key)}", ct);
        // A JSON null body comes back as a null response, so an absent setting and a setting whose
        // value is null both yield null here.
        return resp?.Value;
    }

    /// <summary>Sets the value for a key.</summary>
    public async Task SetValueAsync(string key, string? value, CancellationToken ct = default)
    {
        var response = await _http.PutAsJsonAsync(
            $"/api/settings/{Uri.EscapeDataString(key)}", new { Value = value }, ct);
        // A failed write throws instead of passing quietly, so callers cannot go on as if the
        // value were saved.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Returns every setting as key/value pairs.</summary>
    public async Task<Dictionary<string, string?>> GetAllAsync(CancellationToken ct = default)
    {
        var all = await _http.GetFromJsonAsync<Dictionary<string, string?>>("/api/settings", ct);
        // A null JSON body becomes an empty dictionary, so callers never need a null check.
        return all ?? new Dictionary<string, string?>();
    }

    // Local wrapper for the single-setting response.
    private sealed class SettingValueResponse
    {
        public string Key { get; set; } = "";
        public string? Value { get; set; }
    }
}
