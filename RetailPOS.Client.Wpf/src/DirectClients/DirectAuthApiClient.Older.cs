using RetailPOS.Application.DTOs;
using RetailPOS.Client.Core.ApiClient;
using RetailPOS.Infrastructure.Services;

namespace RetailPOS.Client.Wpf.DirectClients;

/// <summary>
/// Implements IAuthApiClient by calling IAuthService directly (in-process).
/// No HTTP calls — replaces ApiAuthClient when running as a desktop POS terminal.
/// </summary>
public class DirectAuthApiClient : IAuthApiClient
{
    private readonly IAuthService _authService;
    public DirectAuthApiClient(IAuthService authService) { _authService = authService; }

    /// <summary>
    /// Packs the arguments into a LoginRequestDto; a null response is returned unchanged for the
    /// caller to handle.
    /// </summary>
    public Task<LoginResponseDto?> LoginAsync(string username, string password, int terminalId, CancellationToken ct = default)
        => _authService.LoginAsync(new LoginRequestDto(username, password, terminalId), ct);
}
