namespace RetailPOS.Application.DTOs;

/// <summary>
/// Password is nullable.
/// </summary>
public record LoginRequestDto(string Username, string? Password, int TerminalId);

/// <summary>
/// Optional flags default to false, so callers that omit them get false.
/// </summary>
public record LoginResponseDto(
    bool Success,
    string? ErrorMessage,
    int? UserId,
    string? FullName,
    string? RoleName,
    string? Token,
    int? OpenShiftSessionId,
    bool UsingDefaultCredentials = false,
    bool IsVendorSuperAdmin = false,
    bool IsTechnician = false,
    bool IsPrimaryVendor = false);

public record CurrentUserDto(int UserId, string Username, string FullName, string RoleName, int RoleId);
