using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// The pharmacy side of one sales invoice: patient, doctor, prescription and the insurance claim.
/// One row per invoice.
/// </summary>
public class PharmacySaleDetail : BaseEntity
{
    public int SalesInvoiceId { get; set; }
    public SalesInvoice SalesInvoice { get; set; } = null!;

    public int? PatientId { get; set; }
    public string? PatientName { get; set; }
    public string? PatientIdNo { get; set; }
    public string? PatientPhone { get; set; }
    public int? DoctorId { get; set; }
    public string? DoctorName { get; set; }
    public string? DoctorLicenseNo { get; set; }
    public int? PrescriptionId { get; set; }
    /// <summary>An outside e-prescription number.</summary>
    public string? ExternalRxRef { get; set; }

    public int? InsurerCustomerId { get; set; }
    public Customer? InsurerCustomer { get; set; }
    public string? MemberNo { get; set; }
    public string? ApprovalNo { get; set; }
    public decimal CoPayAmount { get; set; }
    public decimal ClaimAmount { get; set; }
    public InsuranceClaimStatus ClaimStatus { get; set; }
    public string? ClaimReference { get; set; }
    public DateTime? ClaimSubmittedAt { get; set; }
    public DateTime? ClaimClosedAt { get; set; }
    public decimal ClaimPaidAmount { get; set; }
    public string? ClaimNotes { get; set; }
}

/// <summary>An insurer or corporate panel: a customer whose members buy at panel terms.</summary>
public class PharmacyPanel : BaseEntity
{
    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public decimal DiscountPct { get; set; }
    public decimal CoPayPct { get; set; }
    public bool RequiresApprovalNo { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A pharmacist's time on duty; an open shift has no end.</summary>
public class PharmacistDutyShift : BaseEntity
{
    public string PharmacistName { get; set; } = string.Empty;
    public string? LicenseNumber { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
}

/// <summary>One controlled-drug hand-out, kept for the controlled substance register.</summary>
public class ControlledSubstanceDispenseLog : BaseEntity
{
    public DateTime DispensedAt { get; set; }
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public decimal QuantityDispensed { get; set; }
    public int SalesInvoiceId { get; set; }
    public SalesInvoice SalesInvoice { get; set; } = null!;
    public string? PatientName { get; set; }
    public string? PatientCnic { get; set; }
    public string? DoctorName { get; set; }
    public string? DoctorLicenseNumber { get; set; }
    public int? PharmacistDutyShiftId { get; set; }
    public PharmacistDutyShift? PharmacistDutyShift { get; set; }
}

/// <summary>A generic (active ingredient) that branded products point at.</summary>
public class DrugGeneric : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? AllergyGroup { get; set; }
    public string? TherapeuticClass { get; set; }
    public string? Notes { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A known interaction between two generics, stored with the lower id as A.</summary>
public class DrugInteraction : BaseEntity
{
    public int GenericAId { get; set; }
    public DrugGeneric GenericA { get; set; } = null!;
    public int GenericBId { get; set; }
    public DrugGeneric GenericB { get; set; } = null!;
    public InteractionSeverity Severity { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? Source { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A cold-chain fridge temperature reading.</summary>
public class FridgeTemperatureLog : BaseEntity
{
    public string FridgeName { get; set; } = string.Empty;
    public DateTime ReadingAt { get; set; }
    public decimal TemperatureC { get; set; }
    public string? RecordedBy { get; set; }
    public string? Notes { get; set; }
}
