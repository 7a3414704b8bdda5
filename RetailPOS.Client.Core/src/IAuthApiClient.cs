using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>Calls the login endpoint of the API.</summary>
public interface IAuthApiClient
{
    /// <summary>Returns the response, or null when credentials are invalid.</summary>
    Task<LoginResponseDto?> LoginAsync(string username, string password, int terminalId, CancellationToken ct = default);
}
