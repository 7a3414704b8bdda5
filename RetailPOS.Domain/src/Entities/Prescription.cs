/*
 * Stores a pharmacy prescription and its lines. The header keeps the patient and doctor as typed
 * text and can also link a clinic patient and doctor. Each line tracks how much of one product was
 * prescribed and how much has been dispensed so far.
 */
using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>
/// A doctor's prescription kept at the pharmacy. Lines are dispensed over one or more sales, and
/// refills count down from <see cref="RefillsAllowed"/>.
/// </summary>
public class Prescription : BaseEntity
{
    public DateTime PrescriptionDate { get; set; }
    public string PatientName { get; set; } = string.Empty;
    public string? PatientCnic { get; set; }
    public string? PatientPhone { get; set; }
    public string DoctorName { get; set; } = string.Empty;
    public string? DoctorLicenseNumber { get; set; }
    public string? ImagePath { get; set; }
    public string? Notes { get; set; }
    public PrescriptionStatus Status { get; set; }

    /// <summary>
    /// These links to clinic records are optional; PatientName and DoctorName stay on the header
    /// whether or not they are set.
    /// </summary>
    public int? PatientId { get; set; }
    public ClinicPatient? Patient { get; set; }
    public int? DoctorId { get; set; }
    public ClinicDoctor? Doctor { get; set; }

    /// <summary>
    /// RefillsUsed is counted against RefillsAllowed; the interval in days and NextRefillDue are
    /// nullable.
    /// </summary>
    public int RefillsAllowed { get; set; }
    public int RefillsUsed { get; set; }
    public int? RefillIntervalDays { get; set; }
    public DateTime? NextRefillDue { get; set; }
    public DateTime? LastReminderSentAt { get; set; }

    public ICollection<PrescriptionLine> Lines { get; set; } = new List<PrescriptionLine>();
}

public class PrescriptionLine : BaseEntity
{
    public int PrescriptionId { get; set; }
    /// <summary>
    /// Declared non-null with null! only to silence the nullable warning; it stays null until it is
    /// assigned or loaded.
    /// </summary>
    public Prescription Prescription { get; set; } = null!;
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public string? Dosage { get; set; }
    /// <summary>
    /// What remains is QuantityPrescribed less QuantityDispensed; for example, 30 prescribed and 12
    /// dispensed leaves 18.
    /// </summary>
    public decimal QuantityPrescribed { get; set; }
    public decimal QuantityDispensed { get; set; }
    /// <summary>The sale that last dispensed from this line.</summary>
    public int? SalesInvoiceId { get; set; }
    public SalesInvoice? SalesInvoice { get; set; }
}
