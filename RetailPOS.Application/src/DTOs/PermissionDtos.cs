/*
 * Records describing a role's permission flags for one module.
 */
namespace RetailPOS.Application.DTOs;

public record PermissionRowDto(
    int Id,
    int RoleId,
    string Module,
    bool CanView,
    bool CanAdd,
    bool CanEdit,
    bool CanDelete,
    bool CanApprove,
    bool CanPrint,
    bool CanExport,
    bool FullAccess);

/// <summary>
/// Holds the same eight flags but no Id, RoleId or Module.
/// </summary>
public record UpdatePermissionDto(
    bool CanView,
    bool CanAdd,
    bool CanEdit,
    bool CanDelete,
    bool CanApprove,
    bool CanPrint,
    bool CanExport,
    bool FullAccess);
