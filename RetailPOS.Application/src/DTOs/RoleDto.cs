/*
 * Immutable record carrying a role's identity, optional description and system-role flag.
 */
namespace RetailPOS.Application.DTOs;

public record RoleDto(int Id, string Name, string? Description, bool IsSystemRole);
