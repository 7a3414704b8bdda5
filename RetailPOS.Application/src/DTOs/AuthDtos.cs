namespace RetailPOS.Application.DTOs;

/// <summary>
/// Password is nullable.
/// </summary>
public record LoginRequestDto(string Username, string? Password, int TerminalId);

/// <summary>
/// Optional flags default to false, so callers that omit them get false; a failed sign-in
/// passes only Success and ErrorMessage, leaving the user fields null.
/// </summary>
public record LoginResponseDto(
    bool Success,
    string? ErrorMessage,
    int? UserId = null,
    string? FullName = null,
    string? RoleName = null,
    string? Token = null,
    int? OpenShiftSessionId = null,
    bool UsingDefaultCredentials = false,
    bool IsVendorSuperAdmin = false,
    bool IsTechnician = false,
    bool IsPrimaryVendor = false);

public record CurrentUserDto(int UserId, string Username, string FullName, string RoleName, int RoleId);
