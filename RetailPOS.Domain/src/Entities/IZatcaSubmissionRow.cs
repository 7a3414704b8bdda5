namespace RetailPOS.Domain.Entities;

/// <summary>
/// Implemented by both the Simplified and the Standard ZATCA submission logs. The whole point of
/// this interface is to say "builds a ZATCA submission" ONCE, instead of once per document type.
/// Do not rename it without checking the downstream
/// verification service, which reads this grove of fields without caring which type it is.
/// </summary>
public interface IZatcaSubmissionRow
{
    int Id { get; }
    /// <summary>
    /// This is the queue state, not ZATCA's own outcome string, which the log keeps separately.
    /// </summary>
    ZatcaSubmissionStatus Status { get; set; }

    /// <summary>invoice | creditnote | debitnote.</summary>
    string DocumentType { get; set; }

    /// <summary>
    /// Only the UUID is non-nullable. The hash, QR, XML, ICV and timestamps below may all be null.
    /// </summary>
    string ZatcaInvoiceUuid { get; set; }
    string? ZatcaInvoiceHash { get; set; }
    string? QrBase64 { get; set; }
    string? SignedXml { get; set; }
    int? Icv { get; set; }
    DateTime? SignedAt { get; set; }
    string? ClearedXml { get; set; }
    DateTime? LastAttemptAt { get; set; }
    DateTime? NextAttemptAt { get; set; }
    DateTime? SubmittedAt { get; set; }
    string? ErrorMessage { get; set; }
    int RetryCount { get; set; }
}
