/*
 * One immutable record holding eight boolean permission flags, including FullAccess.
 */
namespace RetailPOS.Application.DTOs;

public record PermissionFlagsDto(
    bool CanView,
    bool CanAdd,
    bool CanEdit,
    bool CanDelete,
    bool CanApprove,
    bool CanPrint,
    bool CanExport,
    bool FullAccess
);
