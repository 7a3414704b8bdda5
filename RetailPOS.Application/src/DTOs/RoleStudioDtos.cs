namespace RetailPOS.Application.DTOs;

// Role Studio DTOs: the wire contract for role templates and their application.

/// <summary>A role inside a role-template: stamped onto the role of the same Name, created under
/// <paramref name="ParentName"/> when it does not exist yet.</summary>
public record TemplateRoleDto(
    string Name,
    string ParentName,
    string Description,
    string? ColorHex,
    string? IconKey,
    System.Collections.Generic.IReadOnlyList<TemplateGrantDto> Grants);

/// <summary>One module's capability flags inside a role-template.</summary>
public record TemplateGrantDto(
    string Module,
    bool CanView,
    bool CanAdd,
    bool CanEdit,
    bool CanDelete,
    bool CanApprove,
    bool CanPrint,
    bool CanExport,
    bool FullAccess);

/// <summary>Outcome of applying a template: the role names that were created and those skipped.</summary>
public record ApplyTemplateResultDto(
    System.Collections.Generic.IReadOnlyList<string> Created,
    System.Collections.Generic.IReadOnlyList<string> Skipped);
