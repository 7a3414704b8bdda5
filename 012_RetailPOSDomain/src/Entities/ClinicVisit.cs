using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public enum ClinicVisitStatus
{
    Billed = 0,
    Cancelled = 1
}

public enum ClinicTokenStatus
{
    /// <summary>
    /// Waiting is 0, the default for an unset token status.
    /// </summary>
    Waiting = 0,
    Called = 1,
    InConsultation = 2,
    Done = 3,
    Skipped = 4,
    Cancelled = 5
}
