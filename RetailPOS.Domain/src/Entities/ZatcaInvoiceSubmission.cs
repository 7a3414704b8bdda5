/*
 * Tracks the ZATCA submission of one sales invoice: its status, the signed XML, hash, QR and
 * counter produced at signing, the cleared XML, and the retry schedule with the last error.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// One ZATCA submission per sales invoice.
/// </summary>
public class ZatcaInvoiceSubmission : BaseEntity, IZatcaSubmissionRow
{
    public int SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public ZatcaSubmissionStatus Status { get; set; }
    /// <summary>
    /// New rows default to the simplified document type.
    /// </summary>
    public string DocumentType { get; set; } = "simplified";
    public string ZatcaInvoiceUuid { get; set; } = string.Empty;
    public string? ZatcaInvoiceHash { get; set; }
    public string? QrBase64 { get; set; }
    public string? SignedXml { get; set; }
    public int? Icv { get; set; }
    public DateTime? SignedAt { get; set; }
    public string? ClearedXml { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public DateTime? NextAttemptAt { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public int RetryCount { get; set; }
}
