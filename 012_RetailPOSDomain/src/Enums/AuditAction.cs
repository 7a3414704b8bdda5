namespace RetailPOS.Domain.Enums;

public enum AuditAction
{
    /// <summary>
    /// Create is 0, the default for an unset audit action.
    /// </summary>
    Create = 0,
    Update = 1,
    Delete = 2
}
