using RetailPOS.Domain.Common;

namespace RetailPOS.Domain.Entities;

/// <summary>A printable paper form laid out for one process; its fields are read back from scans.</summary>
public class PaperFormTemplate : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string ProcessType { get; set; } = string.Empty;
    public string DesignJson { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// A photographed, filled-in paper form and the values read from it, awaiting review.
/// The value maps are stored as JSON objects of field name to text.
/// </summary>
public class PaperFormScan : BaseEntity
{
    public int PaperFormTemplateId { get; set; }
    public PaperFormTemplate? PaperFormTemplate { get; set; }
    public string SubmittedByName { get; set; } = string.Empty;
    public DateTime SubmittedAt { get; set; }
    public string? PhotoPath { get; set; }
    public PaperFormScanStatus Status { get; set; }
    public string ExtractedValuesJson { get; set; } = "{}";
    public string? ConfirmedValuesJson { get; set; }
    public decimal? OverallConfidence { get; set; }
    public string? ReviewNotes { get; set; }
}
