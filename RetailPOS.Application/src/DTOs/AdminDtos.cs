/*
 * Immutable records carrying administration data: terminal status, roles, user list rows, and the
 * payloads for creating and updating users.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// LastSeenAtUtc, AppVersion, LastIp and LatencyMs are nullable, so each may be absent.
/// </summary>
public record TerminalHealthDto(
    int Id,
    string Name,
    string MachineName,
    bool IsHostTerminal,
    bool HasOpenShift,
    DateTime? LastSeenAtUtc,
    string? AppVersion,
    string? LastIp,
    int? LatencyMs
);

public record RoleDto(
    int Id,
    string Name,
    string? Description,
    bool IsSystemRole
);

public record UserListItemDto(
    int Id,
    string Username,
    string FullName,
    string? Email,
    string RoleName,
    bool IsActive,
    DateTime? LastLoginAt
);

public record CreateUserDto(
    string Username,
    string Password,
    string FullName,
    string? Email,
    int RoleId,
    bool IsActive
);

/// <summary>
/// Unlike CreateUserDto, it carries no Username or Password field.
/// </summary>
public record UpdateUserDto(
    string FullName,
    string? Email,
    int RoleId,
    bool IsActive
);
