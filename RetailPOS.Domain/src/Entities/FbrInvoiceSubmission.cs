/*
 * Tracks one sales invoice's FBR submission: its status, the FBR invoice number once set, the last
 * error message, and retry timing through the attempt count and the last and next attempt times.
 */
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>One FBR submission per sales invoice.</summary>
public class FbrInvoiceSubmission : BaseEntity
{
    public int SalesInvoiceId { get; set; }
    public FbrSubmissionStatus Status { get; set; }
    public string? FbrInvoiceNumber { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public int RetryCount { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public DateTime? NextAttemptAt { get; set; }
}
