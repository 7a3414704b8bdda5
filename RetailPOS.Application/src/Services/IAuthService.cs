using RetailPOS.Application.DTOs;

// The callers (010's AuthService, the client's DirectAuthApiClient) reach this interface through
// RetailPOS.Infrastructure.Services, so it is declared in that namespace.
namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Signs a user in at a terminal: checks the credentials and returns who is signed in, with
/// their role and any shift already open, or why the sign-in failed.
/// </summary>
public interface IAuthService
{
    Task<LoginResponseDto> LoginAsync(LoginRequestDto request, CancellationToken ct = default);
}
