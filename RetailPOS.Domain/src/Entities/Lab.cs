using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public enum LabOrderStatus
{
    Ordered = 0,
    SampleCollected = 1,
    ResultsEntered = 2,
    Verified = 3,
    Cancelled = 4,
    InProgress = ResultsEntered,
    Completed = Verified,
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

/// <summary>A lab test, sold through its clinic service item.</summary>
public class LabTest : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameArabic { get; set; }
    public string? NameUrdu { get; set; }
    public string Department { get; set; } = string.Empty;
    public string? SampleType { get; set; }
    public string? Unit { get; set; }
    public LabResultType ResultType { get; set; }
    public int DecimalPlaces { get; set; }
    public int TurnaroundHours { get; set; }
    public int ClinicServiceItemId { get; set; }
    public ClinicServiceItem? ServiceItem { get; set; }
    /// <summary>Stock item used up per test (a tube, a strip), if any.</summary>
    public int? ConsumableProductId { get; set; }
    public Product? ConsumableProduct { get; set; }
    public decimal ConsumableQty { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<LabTestRange> Ranges { get; set; } = new List<LabTestRange>();
}

/// <summary>
/// A reference range for a gender and an age band. Age bands are half-open: from inclusive, to
/// exclusive; a null upper bound has no end.
/// </summary>
public class LabTestRange : BaseEntity
{
    public int LabTestId { get; set; }
    public PatientGender Gender { get; set; }
    public decimal AgeFromYears { get; set; }
    public decimal? AgeToYears { get; set; }
    public decimal? LowNormal { get; set; }
    public decimal? HighNormal { get; set; }
    public decimal? CriticalLow { get; set; }
    public decimal? CriticalHigh { get; set; }
    /// <summary>The expected answer of a text test, e.g. "Negative".</summary>
    public string? NormalText { get; set; }
    public string? Note { get; set; }
}

/// <summary>A group of tests sold as one service.</summary>
public class LabPanel : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? NameArabic { get; set; }
    public int ClinicServiceItemId { get; set; }
    public ClinicServiceItem? ServiceItem { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<LabPanelTest> Tests { get; set; } = new List<LabPanelTest>();
}

public class LabPanelTest : BaseEntity
{
    public int LabPanelId { get; set; }
    public int LabTestId { get; set; }
    public LabTest? Test { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>A patient's lab order: one sample barcode, one result line per test.</summary>
public class LabOrder : BaseEntity
{
    public string OrderNo { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public int PatientId { get; set; }
    public ClinicPatient Patient { get; set; } = null!;
    public int? ClinicVisitId { get; set; }
    public ClinicVisit? Visit { get; set; }
    public int? ReferrerDoctorId { get; set; }
    public ClinicDoctor? ReferrerDoctor { get; set; }
    public string? ReferrerName { get; set; }
    public string SampleBarcode { get; set; } = string.Empty;
    public LabOrderStatus Status { get; set; }
    public DateTime? SampleCollectedAt { get; set; }
    public int? SampleCollectedByUserId { get; set; }
    public DateTime? VerifiedAt { get; set; }
    public int? VerifiedByUserId { get; set; }
    public DateTime? ReportSentAt { get; set; }
    /// <summary>True once the tests' consumables have been taken out of stock.</summary>
    public bool ConsumablesPosted { get; set; }
    public string? Notes { get; set; }
    public string? CancelReason { get; set; }

    public ICollection<LabOrderItem> Items { get; set; } = new List<LabOrderItem>();
}

public class LabOrderItem : BaseEntity
{
    public int LabOrderId { get; set; }
    public LabOrder Order { get; set; } = null!;
    public int LabTestId { get; set; }
    public LabTest Test { get; set; } = null!;
    /// <summary>The panel the test was ordered through, if any.</summary>
    public int? LabPanelId { get; set; }
    public LabPanel? Panel { get; set; }
    public int SortOrder { get; set; }
    public decimal? ResultValue { get; set; }
    public string? ResultText { get; set; }
    public LabFlag Flag { get; set; }
    public string? RangeText { get; set; }
    /// <summary>The test's unit when the result was entered.</summary>
    public string? UnitSnapshot { get; set; }
    public string? Remarks { get; set; }
    public DateTime? ResultEnteredAt { get; set; }
    public int? ResultEnteredByUserId { get; set; }
}
