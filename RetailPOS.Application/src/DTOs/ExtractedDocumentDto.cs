/*
 * Records that carry document-extraction data: an extraction's outcome, a stored log entry with
 * its extracted fields, confidence and status, and the requests that apply an entry as an expense
 * or reject it with a reason.
 */
namespace RetailPOS.Application.DTOs;

public record ExtractDocumentResultDto(
    int LogId,
    bool Success,
    string? ErrorMessage,
    Dictionary<string, string>? ExtractedFields,
    decimal? ConfidenceScore
);

public record DocumentExtractionLogDto(
    int Id,
    string ImagePath,
    string DocumentType,
    DateTime CapturedAt,
    Dictionary<string, string>? ExtractedFields,
    decimal? ConfidenceScore,
    string Status,
    string? AppliedEntryReference,
    string? ReviewNotes
);

public record ApplyExtractionAsExpenseDto(
    int LogId,
    DateTime ExpenseDate,
    string ExpenseType,
    int CategoryId,
    string PaidTo,
    decimal Amount,
    string PaymentMode
);

public record RejectExtractionDto(
    int LogId,
    string Reason
);
