using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public enum LabOrderStatus
{
    Ordered = 0,
    SampleCollected = 1,
    ResultsEntered = 2,
    Verified = 3,
    Cancelled = 4
}

public enum LabResultType
{
    Numeric = 0,
    Text = 1
}

public enum LabFlag
{
    /// <summary>
    /// None (0) is the unset default, distinct from Normal (1).
    /// </summary>
    None = 0,
    Normal = 1,
    Low = 2,
    High = 3,
    CriticalLow = 4,
    CriticalHigh = 5,
    Abnormal = 6
}
