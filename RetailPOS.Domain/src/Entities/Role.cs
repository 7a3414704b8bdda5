/*
 * A user role with flags and display fields (sort order, colour, icon); ParentRoleId is its only
 * link to another role, and stays null for a role with no parent.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A user role; roles nest through the optional parent link.</summary>
public class Role : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsSystemRole { get; set; }
    public bool IsActive { get; set; } = true;
    public int? ParentRoleId { get; set; }
    public int SortOrder { get; set; }
    public string? ColorHex { get; set; }
    public string? IconKey { get; set; }
}
