using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// One ZATCA submission per sales return.
/// </summary>
public class ZatcaCreditNoteSubmission : BaseEntity, IZatcaSubmissionRow
{
    /// <summary>
    /// One row per sales return, keyed by its id.
    /// </summary>
    public int SalesReturnId { get; set; }
    public SalesReturn? SalesReturn { get; set; }
    public ZatcaSubmissionStatus Status { get; set; }
    public string? ZatcaInvoiceUuid { get; set; }
    public string? ZatcaInvoiceHash { get; set; }
    public string? QrBase64 { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public int RetryCount { get; set; }

    /// <summary>
    /// A row created without setting this carries the "simplified" type.
    /// </summary>
    public string DocumentType { get; set; } = "simplified";

    /// <summary>The generator's canonical credit note XML, written once and then only sent.</summary>
    public string? SignedXml { get; set; }
    public int? Icv { get; set; }
    public DateTime? SignedAt { get; set; }
    /// <summary>
    /// Held apart from SignedXml, so storing a cleared copy never overwrites the signed XML.
    /// </summary>
    public string? ClearedXml { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public DateTime? NextAttemptAt { get; set; }
}
