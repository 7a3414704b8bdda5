namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Represents an API key's metadata returned by the server.
/// </summary>
public record ApiKeyInfo(
    int Id,
    string Label,
    string ApiKey,
    bool IsActive,
    DateTime? LastUsedAt,
    DateTime? ExpiresAt,
    string? BoundDeviceId,
    DateTime? BoundAt,
    string Role = "Manager",
    int? UserId = null,
    string? UserName = "");
