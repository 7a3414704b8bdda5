/*
 * Declares the asynchronous calls a client uses to manage roles: reading and editing the role
 * tree, previewing and applying moves, deleting or trimming roles, querying permissions and
 * history, applying templates and setting an owner switch. Every method accepts an optional
 * cancellation token.
 */
using RetailPOS.Application.DTOs;

namespace RetailPOS.Client.Core.ApiClient;

/// <summary>
/// Role Studio client: builds and maintains the role tree, its permissions, history and templates.
/// </summary>
public interface IRoleStudioApiClient
{
    // ─── Tree + create ───
    Task<RoleTreeDto> GetTreeAsync(CancellationToken ct = default);
    Task<int> CreateRoleAsync(CreateRoleDto dto, CancellationToken ct = default);
    Task<int> InsertAboveAsync(int roleId, CreateRoleDto dto, CancellationToken ct = default);
    Task UpdateRoleAsync(int roleId, SaveRoleDto dto, CancellationToken ct = default);

    // ─── Move / delete / trim ───
    Task<MoveRolePreviewDto> PreviewMoveAsync(int roleId, int? newParentRoleId, CancellationToken ct = default);
    /// <summary>
    /// Takes the same role and parent arguments as PreviewMoveAsync, so a caller can show that
    /// preview before making this call.
    /// </summary>
    Task MoveRoleAsync(int roleId, int? newParentRoleId, int? position, CancellationToken ct = default);
    Task DeleteRoleAsync(int roleId, int? reassignToRoleId, CancellationToken ct = default);
    Task<int> TrimToParentAsync(int roleId, CancellationToken ct = default);

    // ─── Permission matrix + audit ───
    Task<IReadOnlyList<PermissionRowDto>> GetMatrixAsync(CancellationToken ct = default);
    Task<IReadOnlyList<WhoCanRowDto>> WhoCanAsync(string module, string action, CancellationToken ct = default);
    /// <summary>
    /// When the caller omits take, it defaults to 200.
    /// </summary>
    Task<IReadOnlyList<RoleHistoryEntryDto>> GetHistoryAsync(int? roleId, int take = 200, CancellationToken ct = default);

    // ─── Templates ───
    Task<ApplyTemplateResultDto> ApplyTemplateAsync(IReadOnlyList<TemplateRoleDto> roles, CancellationToken ct = default);

    // ─── Owner confirmation switch ───
    Task SetOwnerMayBuildAsync(bool allowed, CancellationToken ct = default);
}
