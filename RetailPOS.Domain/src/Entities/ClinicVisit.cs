using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

public enum ClinicVisitStatus
{
    Billed = 0,
    Cancelled = 1,
    // A visit is billed when it is saved, so these names stand for the same state.
    Open = Billed,
    Active = Billed,
    Completed = Billed,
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
    Cancelled = 5,
    Completed = Done,
    Seen = Done,
    NoShow = Skipped,
}

/// <summary>A clinic patient; the MRN is issued by the clinic.</summary>
public class ClinicPatient : BaseEntity
{
    public string Mrn { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime? DateOfBirth { get; set; }
    /// <summary>An age given without a date of birth, as it was on <see cref="AgeRecordedOn"/>.</summary>
    public int? AgeYears { get; set; }
    public DateTime? AgeRecordedOn { get; set; }
    public PatientGender Gender { get; set; }
    public string? Phone { get; set; }
    public string? NationalId { get; set; }
    public string? Address { get; set; }
    public string? Allergies { get; set; }
    public string? Notes { get; set; }
    public int? PanelCustomerId { get; set; }
    public Customer? PanelCustomer { get; set; }
    public string? PanelMemberNo { get; set; }
    public int? FamilyHeadPatientId { get; set; }
    public bool IsActive { get; set; } = true;
}

public class ClinicDoctor : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Speciality { get; set; }
    public string? RegistrationNo { get; set; }
    public string? Phone { get; set; }
    public decimal ConsultationFee { get; set; }
    /// <summary>The doctor's percentage of the share base of each visit.</summary>
    public decimal SharePct { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>One payout of a doctor's share over a date range, posted as one journal.</summary>
public class ClinicDoctorSettlement : BaseEntity
{
    public string SettlementNo { get; set; } = string.Empty;
    public int DoctorId { get; set; }
    public ClinicDoctor Doctor { get; set; } = null!;
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public decimal ShareBase { get; set; }
    public decimal Amount { get; set; }
    public string PaymentMode { get; set; } = string.Empty;
    public DateTime PaidAt { get; set; }
    public string? Notes { get; set; }
    public int? JournalEntryId { get; set; }
}

/// <summary>A clinic service, sold through its own (non-stock) product.</summary>
public class ClinicServiceItem : BaseEntity
{
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public string? Category { get; set; }
    public bool DoctorShareApplies { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<ClinicServicePanelPrice> PanelPrices { get; set; } = new List<ClinicServicePanelPrice>();
}

/// <summary>The price of a service for one panel (insurer or company).</summary>
public class ClinicServicePanelPrice : BaseEntity
{
    public int ClinicServiceItemId { get; set; }
    public int PanelCustomerId { get; set; }
    public Customer? PanelCustomer { get; set; }
    public decimal Price { get; set; }
}

/// <summary>A queue token: the patient's number for one doctor on one day.</summary>
public class ClinicToken : BaseEntity
{
    public int TokenNo { get; set; }
    public DateTime TokenDate { get; set; }
    public int DoctorId { get; set; }
    public ClinicDoctor? Doctor { get; set; }
    public int PatientId { get; set; }
    public ClinicPatient? Patient { get; set; }
    public ClinicTokenStatus Status { get; set; }
    public DateTime IssuedAt { get; set; }
    public DateTime? CalledAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public string? Reason { get; set; }
}

/// <summary>A billed visit: its lines are invoiced through a sales invoice.</summary>
public class ClinicVisit : BaseEntity
{
    public string VisitNo { get; set; } = string.Empty;
    public DateTime VisitDate { get; set; }
    public int PatientId { get; set; }
    public ClinicPatient Patient { get; set; } = null!;
    public int? DoctorId { get; set; }
    public ClinicDoctor? Doctor { get; set; }
    public ClinicVisitStatus Status { get; set; }
    public string? Complaint { get; set; }
    public string? Notes { get; set; }
    public int SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
    public int? PanelCustomerId { get; set; }
    public decimal DoctorShareBase { get; set; }
    public decimal DoctorShareAmount { get; set; }
    public int? DoctorSettlementId { get; set; }
    public string? CancelReason { get; set; }
    /// <summary>The client's key for one save, so a repeated request returns the same visit.</summary>
    public string? RequestKey { get; set; }

    public ICollection<ClinicVisitLine> Lines { get; set; } = new List<ClinicVisitLine>();
}

public class ClinicVisitLine : BaseEntity
{
    public int ClinicVisitId { get; set; }
    public ClinicVisit Visit { get; set; } = null!;
    public int ClinicServiceItemId { get; set; }
    public ClinicServiceItem Service { get; set; } = null!;
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPct { get; set; }
    public decimal TaxPct { get; set; }
    /// <summary>Taxable amount of the line after its discount.</summary>
    public decimal NetAmount { get; set; }
}

public class ClinicVitals : BaseEntity
{
    public int PatientId { get; set; }
    public ClinicPatient? Patient { get; set; }
    public int? ClinicVisitId { get; set; }
    public ClinicVisit? Visit { get; set; }
    public int? ClinicTokenId { get; set; }
    public DateTime RecordedAt { get; set; }
    public int? SystolicBp { get; set; }
    public int? DiastolicBp { get; set; }
    public decimal? TemperatureC { get; set; }
    public decimal? WeightKg { get; set; }
    public decimal? HeightCm { get; set; }
    public int? PulseBpm { get; set; }
    public int? Spo2 { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A doctor's prescription written at the clinic.</summary>
public class ClinicPrescription : BaseEntity
{
    public string RxNo { get; set; } = string.Empty;
    public DateTime RxDate { get; set; }
    public int PatientId { get; set; }
    public ClinicPatient Patient { get; set; } = null!;
    public int? DoctorId { get; set; }
    public ClinicDoctor? Doctor { get; set; }
    public int? ClinicVisitId { get; set; }
    public ClinicVisit? Visit { get; set; }
    public string? Diagnosis { get; set; }
    public string? Advice { get; set; }
    public DateTime? FollowUpDate { get; set; }
    public PrescriptionState State { get; set; }
    public string? RequestKey { get; set; }

    public ICollection<ClinicPrescriptionLine> Lines { get; set; } = new List<ClinicPrescriptionLine>();
}

public class ClinicPrescriptionLine : BaseEntity
{
    public int ClinicPrescriptionId { get; set; }
    public int SortOrder { get; set; }
    /// <summary>Null for a medicine written by name that the shop does not stock.</summary>
    public int? ProductId { get; set; }
    public Product? Product { get; set; }
    public string MedicineName { get; set; } = string.Empty;
    public string? Dosage { get; set; }
    public string? Frequency { get; set; }
    public int? DurationDays { get; set; }
    public string? Instructions { get; set; }
    public decimal Quantity { get; set; }
    public decimal QuantityDispensed { get; set; }
    public int? SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
}
