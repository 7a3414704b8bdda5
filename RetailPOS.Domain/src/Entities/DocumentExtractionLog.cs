using RetailPOS.Domain.Common;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Domain.Entities;

/// <summary>A scanned document, the fields read from it and the attendant's review of them.</summary>
public class DocumentExtractionLog : BaseEntity
{
    public string ImagePath { get; set; } = string.Empty;
    public DocumentType DocumentType { get; set; }
    public DateTime CapturedAt { get; set; }
    public string? ExtractedJson { get; set; }
    public string ParsedFieldsJson { get; set; } = string.Empty;
    public decimal? ConfidenceScore { get; set; }
    public DocumentExtractionStatus Status { get; set; }
    public string? AppliedEntryReference { get; set; }
    public string? ReviewNotes { get; set; }
}
