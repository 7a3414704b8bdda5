using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// In-process implementation of IAuthApiClient. Delegates to IAuthService in RetailPOS.Infrastructure
/// and returns the DTO directly.
/// </summary>
public class DirectAuthApiClient : IAuthApiClient
{
    private readonly IAuthService _authService;

    public DirectAuthApiClient(IAuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// Packs the three arguments into a LoginRequestDto. The password reaches the service exactly
    /// as given, with no hashing here.
    /// </summary>
    public Task<LoginResponseDto> LoginAsync(string username, string password, int terminalId, CancellationToken ct = default)
        => _authService.LoginAsync(new LoginRequestDto(username, password, terminalId), ct);
}
