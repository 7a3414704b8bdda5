namespace RetailPOS.Application.DTOs;

/// <summary>
/// A row in the global ZATCA submission queue.
/// <para>
/// B2B (saved-invoice) rows carry only the legacy submission fields; B2C (POS sale /
/// day-close) rows also carry the issuance fields (<see cref="SourceId"/>,
/// <see cref="IssuedAt"/>, <see cref="Amount"/>, <see cref="Icv"/>, <see cref="IsSigned"/>,
/// <see cref="PartyName"/>, <see cref="IsOverdue"/>) so the row can render the signed-XML
/// lifecycle stage without a second round-trip. The issuance fields default sensibly so
/// existing B2B call sites remain unaffected.
/// </para>
/// </summary>
public record ZatcaSubmissionQueueItemDto(
    int       Id,
    string    Kind,                        // "B2B" (saved invoice) or "B2C" (POS document / day-close)
    string    DocumentNo,
    string    Status,
    string    DocumentType,                // InvoiceType for B2B saved invoices; DocumentType for B2C
    string?   ZatcaInvoiceUuid,
    DateTime? SubmittedAt,
    string?   ErrorMessage,
    int       RetryCount,
    // ── B2C issuance metadata (null / default for B2B rows) ───────────────────────────
    int       SourceId          = 0,          // the POS sale / day-close / return id (B2C only)
    DateTime? IssuedAt          = null,       // issue time — invoice time for B2B, close/signing time for B2C
    decimal   Amount            = 0m,         // gross invoice total
    int?      Icv               = null,       // ICV snapshot — 0 until freshly signed
    bool      IsSigned          = false,      // a signed UBL XML exists in the vault
    string?   PartyName         = null,       // buyer / customer (day-close text for Simplified B2C)
    bool      IsOverdue         = false,      // crossed the 24-hour Phase-2 reporting deadline
    string?   Stage             = null,       // precomputed lifecycle stage (Unsigned/Signed/Cleared/Reported/Rejected/Pending/NotReported/Voided)
    DateTime? SignedAtUtc       = null)       // newest signed-XML time — pairs with IssuedAt for the Issued → Signed clock time
{
    /// <summary>
    /// Server-authoritative submit eligibility. A voided (cancelled) return must never be
    /// re-submitted to ZATCA — the server rejects it anyway; disabling the action here keeps
    /// the UI honest and saves a pointless round-trip. Every other stage is submittable.
    /// </summary>
    public bool CanSubmit => Stage != "Voided";
}
