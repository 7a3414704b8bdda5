/*
 * Records carrying a paper form scan: a submission with template id, submitter name and base64
 * photo, a result view, and a confirmation of reviewed values.
 */
namespace RetailPOS.Application.DTOs;

public record SubmitPaperFormScanDto(
    int    PaperFormTemplateId,
    string SubmittedByName,
    string PhotoBase64
);

/// <summary>
/// ExtractedValues maps field keys to text; OverallConfidence and ReviewNotes may be null.
/// </summary>
public record PaperFormScanResultDto(
    int                         Id,
    int                         PaperFormTemplateId,
    string                      TemplateName,
    string                      ProcessType,
    string                      SubmittedByName,
    DateTime                    SubmittedAt,
    string                      Status,
    Dictionary<string, string>  ExtractedValues,
    decimal?                    OverallConfidence,
    string?                     ReviewNotes
);

public record ConfirmPaperFormScanDto(
    int                         ScanId,
    Dictionary<string, string>  ConfirmedValues,
    string?                     ReviewNotes
);
