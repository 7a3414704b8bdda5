using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// Lifecycle of a single <c>TrackTraceEvent</c>. Mirrors <see cref="ZatcaSubmissionStatus"/>
/// deliberately — same vocabulary, separate type (this grove's submission queues share a SHAPE
/// convention, not a shared enum; see Zatca.cs).
/// </summary>
public enum TrackTraceEventStatus
{
    /// <summary>
    /// Despite the shared words, the numbers differ from ZatcaSubmissionStatus: Failed is 3 here
    /// and 2 there. Never cast one to the other.
    /// </summary>
    Pending = 0,
    Exported = 1,
    Sent = 2,
    Failed = 3,
    Error = Failed,
}

/// <summary>
/// What kind of Track &amp; Trace transaction a queued event carries. Sale/SaleCancel are
/// deliberately OUT OF SCOPE (no caller yet — see TrackTraceEventService's doc comment);
/// Return and Decommission are built and populated, Accept is reserved for the later
/// GS1-credential batch-generation work (Operator's Manual, not yet the canonical spec — the
/// written operation vocabularies still differ; do not build against either until that's resolved).
/// </summary>
public enum TrackTraceEventType
{
    /// <summary>
    /// Accept is 0, so an unset event type reads as Accept.
    /// </summary>
    Accept = 0,
    Sale = 1,
    SaleCancel = 2,
    Return = 3,
    Decommission = 4,
    Commissioned = Accept,
    Sold = Sale,
    Returned = Return,
    Decommissioned = Decommission,
}

/// <summary>
/// One queued Track &amp; Trace report for a serialised pack, exported to the authority and then
/// marked sent or failed.
/// </summary>
public class TrackTraceEvent : BaseEntity
{
    public string Authority { get; set; } = string.Empty;
    public TrackTraceEventType EventType { get; set; }
    public DateTime OccurredAt { get; set; }
    public int ProductId { get; set; }
    public string Gtin { get; set; } = string.Empty;
    public string SerialNo { get; set; } = string.Empty;
    public string? BatchNo { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? DocumentNo { get; set; }
    public string? CounterpartyGln { get; set; }
    public TrackTraceEventStatus Status { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public string? AuthorityReference { get; set; }
    public DateTime? SentAt { get; set; }
}
