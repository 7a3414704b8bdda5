/*
 * Records one audited change to a record: the module, the action, the record's type and id, and
 * its old and new values as JSON text.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public class AuditLogEntry : BaseEntity
{
    /// <summary>
    /// Nullable, so an entry can be stored with no user attached.
    /// </summary>
    public int? UserId { get; set; }
    public string Module { get; set; } = string.Empty;
    public AuditAction Action { get; set; }
    public string RecordType { get; set; } = string.Empty;
    public int RecordId { get; set; }
    public string? OldValuesJson { get; set; }
    public string? NewValuesJson { get; set; }
    public string? IpAddress { get; set; }
    public DateTime Timestamp { get; set; }
}
