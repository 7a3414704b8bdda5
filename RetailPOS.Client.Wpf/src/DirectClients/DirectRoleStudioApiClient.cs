/*
 * Serves the role-studio client interface in-process by handing every call straight to an injected
 * role-studio service, with the same arguments and cancellation token. No caching or translation
 * happens here, so the results, ordering rules and errors are entirely the service's.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Client.Core.ApiClient;

namespace RetailPOS.Client.Wpf.DirectClients;

public class DirectRoleStudioApiClient : IRoleStudioApiClient
{
    /// <summary>
    /// The only state, set once by the constructor and shared by every forwarding method.
    /// </summary>
    private readonly IRoleStudioService _service;

    public DirectRoleStudioApiClient(IRoleStudioService service)
    {
        _service = service;
    }

    /// <summary>
    /// Each method returns the service's task without awaiting it, so an exception the service
    /// throws before returning a task reaches the caller directly, not through the task.
    /// </summary>
    public Task<RoleTreeDto> GetTreeAsync(CancellationToken ct = default) => _service.GetTreeAsync(ct);
    public Task<int> CreateRoleAsync(CreateRoleDto dto, CancellationToken ct = default) => _service.CreateRoleAsync(dto, ct);
    public Task<int> InsertAboveAsync(int roleId, CreateRoleDto dto, CancellationToken ct = default) => _service.InsertAboveAsync(roleId, dto, ct);
    public Task UpdateRoleAsync(int roleId, SaveRoleDto dto, CancellationToken ct = default) => _service.UpdateRoleAsync(roleId, dto, ct);
    public Task<MoveRolePreviewDto> PreviewMoveAsync(int roleId, int? newParentRoleId, CancellationToken ct = default) => _service.PreviewMoveAsync(roleId, newParentRoleId, ct);
    /// <summary>
    /// Null parent or position values pass through unchanged; the service decides what they mean.
    /// </summary>
    public Task MoveRoleAsync(int roleId, int? newParentRoleId, int? position, CancellationToken ct = default) => _service.MoveRoleAsync(roleId, newParentRoleId, position, ct);
    public Task DeleteRoleAsync(int roleId, int? reassignToRoleId, CancellationToken ct = default) => _service.DeleteRoleAsync(roleId, reassignToRoleId, ct);
    public Task<int> TrimToParentAsync(int roleId, CancellationToken ct = default) => _service.TrimToParentAsync(roleId, ct);
    public Task<IReadOnlyList<PermissionRowDto>> GetMatrixAsync(CancellationToken ct = default) => _service.GetMatrixAsync(ct);
    public Task<IReadOnlyList<WhoCanRowDto>> WhoCanAsync(string module, string action, CancellationToken ct = default) => _service.WhoCanAsync(module, action, ct);
    /// <summary>
    /// When the caller omits take, the value 200 is filled in here and passed on.
    /// </summary>
    public Task<IReadOnlyList<RoleHistoryEntryDto>> GetHistoryAsync(int? roleId, int take = 200, CancellationToken ct = default) => _service.GetHistoryAsync(roleId, take, ct);
    public Task<ApplyTemplateResultDto> ApplyTemplateAsync(IReadOnlyList<TemplateRoleDto> roles, CancellationToken ct = default) => _service.ApplyTemplateAsync(roles, ct);
    public Task SetOwnerMayBuildAsync(bool allowed, CancellationToken ct = default) => _service.SetOwnerMayBuildAsync(allowed, ct);
}
