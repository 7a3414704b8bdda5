using RetailPOS.Application.DTOs;

namespace RetailPOS.Application.Services;

/// <summary>
/// Role Studio service contract. One service backs the role graph, the permission matrix,
/// who-can queries, history, and templates.
/// </summary>
public interface IRoleStudioService
{
    /// <summary>Full tree payload the graph draws.</summary>
    Task<RoleTreeDto> GetTreeAsync(CancellationToken ct = default);

    // ── Tree CRUD (graph nodes) ────────────────────────────────────────────────
    /// <summary>Create a role from <paramref name="dto"/>; returns the new role's id.</summary>
    Task<int> CreateRoleAsync(CreateRoleDto dto, CancellationToken ct = default);

    /// <summary>"Split": create a new node from <paramref name="dto"/> and place
    /// <paramref name="roleId"/> under it; returns the new node's id.</summary>
    Task<int> InsertAboveAsync(int roleId, CreateRoleDto dto, CancellationToken ct = default);

    /// <summary>Edit the existing node's fields.</summary>
    Task UpdateRoleAsync(int roleId, SaveRoleDto dto, CancellationToken ct = default);

    /// <summary>Re-parent a node. <paramref name="newParentRoleId"/> == null = "move to top" (parentless).
    /// <paramref name="position"/> == null = append at the end of the new parent's children.</summary>
    Task MoveRoleAsync(int roleId, int? newParentRoleId, int? position, CancellationToken ct = default);

    /// <summary>Predictive preview for a drag/re-parent.</summary>
    Task<MoveRolePreviewDto> PreviewMoveAsync(int roleId, int? newParentRoleId, CancellationToken ct = default);

    /// <summary>Delete a node, optionally reassigning its users to <paramref name="reassignToRoleId"/>.</summary>
    Task DeleteRoleAsync(int roleId, int? reassignToRoleId, CancellationToken ct = default);

    /// <summary>Trim the node <paramref name="roleId"/> to its parent; returns a count.</summary>
    Task<int> TrimToParentAsync(int roleId, CancellationToken ct = default);

    // ── Permissions ────────────────────────────────────────────────────────────
    /// <summary>The permission matrix.</summary>
    Task<IReadOnlyList<PermissionRowDto>> GetMatrixAsync(CancellationToken ct = default);

    /// <summary>"Who can X": the users allowed to perform <paramref name="action"/> on
    /// <paramref name="module"/>.</summary>
    Task<IReadOnlyList<WhoCanRowDto>> WhoCanAsync(string module, string action, CancellationToken ct = default);

    /// <summary>Stamp a bundle of roles and their grants; returns the role names created and skipped.</summary>
    Task<ApplyTemplateResultDto> ApplyTemplateAsync(IReadOnlyList<TemplateRoleDto> roles, CancellationToken ct = default);

    /// <summary>Turns the owner-may-build setting on or off.</summary>
    Task SetOwnerMayBuildAsync(bool allowed, CancellationToken ct = default);

    /// <summary>History of role edits, optionally for one role; <paramref name="take"/> limits the payload.</summary>
    Task<IReadOnlyList<RoleHistoryEntryDto>> GetHistoryAsync(int? roleId, int take = 200, CancellationToken ct = default);
}
