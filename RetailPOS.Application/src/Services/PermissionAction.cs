namespace RetailPOS.Application.Services;

/// <summary>
/// The seven actions a <c>UserRole</c>'s flag for a given <c>PermissionModule</c> gates.
/// Declared here, in Application, so
/// <c>IAuthService.CurrentSession.CanDo(module, action)</c> stays service-interface-only —
/// WPF/Android never reference <c>RetailPOS.Domain.Enums.UserRole</c>'s property names
/// directly as strings.
/// </summary>
public enum PermissionAction
{
    /// <summary>
    /// Open or list the module.
    /// </summary>
    View,
    Add,
    Edit,
    Delete,
    /// <summary>
    /// Approval step, separate from Edit.
    /// </summary>
    Approve,
    Print,
    Export,
}
