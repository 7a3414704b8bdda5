/*
 * Stores per-action permission flags for one role and module: view, add, edit, delete, print,
 * export and approve, plus a separate FullAccess flag; each flag is false until set.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>One role's rights on one screen / module.</summary>
public class Permission : BaseEntity
{
    public int RoleId { get; set; }
    public Role? Role { get; set; }
    public PermissionModule Module { get; set; }
    public bool CanView { get; set; }
    public bool CanAdd { get; set; }
    public bool CanEdit { get; set; }
    public bool CanDelete { get; set; }
    public bool CanPrint { get; set; }
    public bool CanExport { get; set; }
    public bool CanApprove { get; set; }
    public bool FullAccess { get; set; }
}
