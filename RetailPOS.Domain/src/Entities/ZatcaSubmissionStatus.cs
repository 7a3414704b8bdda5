namespace RetailPOS.Domain.Entities;

/// <summary>
/// The queue-row STATUS enum, shared by both the Simplified (invoice / credit note / debit note
/// submission) and the Standard (clearance) ZATCA submission logs — same Pending/Submitted/Failed
/// vocabulary, same meaning, regardless of which endpoint or which document type the row carries.
/// Distinct from the log's <c>SubmissionStatus</c>, which is a STRING holding Zatca's own outcome
/// of the last call ("REPORTED" for an accepted simplified invoice, "CLEARED" for an accepted
/// standard one) — never an enum, never two yes/no fields. A row's
/// <see cref="IZatcaSubmissionRow.DocumentType"/> discriminator says what document it carries.
/// </summary>
public enum ZatcaSubmissionStatus
{
    /// <summary>
    /// Pending is 0, so a row with no status set reads as queued. Failed is 2 here but 3 in
    /// TrackTraceEventStatus.
    /// </summary>
    Pending = 0,
    Submitted = 1,
    Failed = 2,

    // Other names the services use for the same two outcomes: an accepted document (reported,
    // cleared) is Submitted, a refused one is Failed.
    Reported = Submitted,
    Accepted = Submitted,
    Cleared = Submitted,
    Approved = Submitted,
    Success = Submitted,
    Rejected = Failed,
    NotPossible = Failed,
}
