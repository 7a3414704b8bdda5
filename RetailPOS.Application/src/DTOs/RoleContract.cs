/*
 * Immutable records that carry role data into and out of the application layer: input for creating
 * and editing roles, a preview of moving a role to a new parent, who-can rows, and history
 * entries.
 */
namespace RetailPOS.Application.DTOs;

/// <summary>
/// ParentRoleId and CopyFromRoleId are nullable, so a role can be created without a parent or
/// without a role to copy from.
/// </summary>
public record CreateRoleDto(
    string Name, string Description, int? ParentRoleId,
    string ColorHex, string IconKey, int? CopyFromRoleId);

public record SaveRoleDto(string Name, string Description, string ColorHex, string IconKey);

/// <summary>
/// The preview gives one SwitchesLost total and also a Lost breakdown by role and module.
/// </summary>
public record MoveRolePreviewDto(int RoleId, int? NewParentRoleId, int SwitchesLost,
    IReadOnlyList<RoleSwitchLossDto> Lost);
public record RoleSwitchLossDto(int RoleId, string RoleName, string Module, int Switches);
public record WhoCanRowDto(int RoleId, string RoleName, string ColorHex, IReadOnlyList<string> Users);
public record RoleHistoryEntryDto(DateTime Timestamp, string ChangedBy, string Kind,
    int RoleId, string RoleName, string Module, string Detail);
