namespace RetailPOS.Application.DTOs;

/// <summary>One role as the wizard's tree shows it, with user and module counts.</summary>
public record RoleTreeNodeDto(
    int Id,
    string Name,
    string? Description,
    bool IsSystemRole,
    int? ParentRoleId,
    int SortOrder,
    string? ColorHex,
    string? IconKey,
    int ActiveUsers,
    int InactiveUsers,
    int GrantedModules,
    bool ExceedsParent,
    bool CanManage,
    bool IsOwnRole);

/// <summary>
/// The Roles tree a wizard needs in ONE call, with the caller's build flags.
/// </summary>
public record RoleTreeDto(
    IReadOnlyList<RoleTreeNodeDto> Roles,
    bool IsVendor,
    bool MayBuild,
    bool OwnerMayBuild);
