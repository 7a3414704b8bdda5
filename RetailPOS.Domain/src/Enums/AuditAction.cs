namespace RetailPOS.Domain.Enums;

public enum AuditAction
{
    /// <summary>
    /// Create is 0, the default for an unset audit action.
    /// </summary>
    Create = 0,
    Update = 1,
    Delete = 2,
    Approve = 3,
    Import = 4,
    Validate = 5,
    Void = 6,
    CreditNoteCreated = 7,
    DebitNoteCreated = 8,
    // Other names the services use for Create and Update.
    Created = Create,
    Edit = Update,
}
