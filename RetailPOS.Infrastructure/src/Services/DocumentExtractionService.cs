/*
 * Turns uploaded document images into reviewable extraction records, which are then turned into
 * expenses or rejected. ExtractAsync writes the image to a folder under the application base
 * directory and passes the bytes to the provider. It then saves a PendingReview log holding the
 * raw response and the fields serialized as JSON. Read methods load logs without tracking and map
 * the stored field JSON back into a dictionary. ApplyAsExpenseAsync and RejectAsync load a tracked
 * log, change its status and save it, but only apply checks that the log is still pending.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// Pluggable document extraction service.
/// Calls an <see cref="IDocumentExtractionProvider"/> for the actual vision-model
/// call, stores the image + extracted carrier, and applies accepted data as
/// expenses.
/// </summary>
public class DocumentExtractionService : IDocumentExtractionService
{
    private readonly RetailPosDbContext _db;
    private readonly IDocumentExtractionProvider _provider;
    private readonly IExpenseService _expenseService;
    /// <summary>
    /// Fixed at construction; every stored image path points inside this folder.
    /// </summary>
    private readonly string _imageStorageDir;

    public DocumentExtractionService(
        RetailPosDbContext db,
        IDocumentExtractionProvider provider,
        IExpenseService expenseService)
    {
        _db = db;
        _provider = provider;
        _expenseService = expenseService;

        // Directory.CreateDirectory returns without error when the folder already exists, so each
        // construction of the service may call it.
        _imageStorageDir = Path.Combine(AppContext.BaseDirectory, "document-extraction-images");
        Directory.CreateDirectory(_imageStorageDir);
    }

    /// <summary>Stores the image, calls the provider, logs the result, returns the log id + extracted fields.</summary>
    public async Task<ExtractDocumentResultDto> ExtractAsync(ExtractDocumentRequestDto dto, CancellationToken ct = default)
    {
        // This overload is case-sensitive, so the name must match a DocumentType member exactly; a
        // mismatch throws before any file is written.
        if (!Enum.TryParse<DocumentType>(dto.DocumentType, out var documentType))
        {
            throw new ArgumentException("Unknown document type: " + dto.DocumentType);
        }

        // 1. Save the image to the local storage directory
        var ext = dto.MimeType.Contains("png") ? ".png" : ".jpg";
        // Type name, UTC time to the second and a hyphen-free GUID together keep two uploads made
        // in the same second from overwriting each other.
        var fileName = $"{documentType}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}{ext}";
        var imagePath = Path.Combine(_imageStorageDir, fileName);
        // The image is written before the provider runs, so it stays on disk even if the provider
        // fails; if the provider throws, no log is saved.
        await File.WriteAllBytesAsync(imagePath, dto.ImageBytes, ct);

        // 2. Call the provider to extract fields
        var result = await _provider.ExtractAsync(dto.ImageBytes, dto.MimeType, dto.DocumentType, ct);

        // 3. Log the extraction
        var log = new DocumentExtractionLog
        {
            ImagePath = imagePath,
            DocumentType = documentType,
            CapturedAt = DateTime.Now,
            ExtractedJson = result.RawResponseJson,
            ParsedFieldsJson = JsonSerializer.Serialize(result.Fields),
            ConfidenceScore = result.ConfidenceScore,
            Status = DocumentExtractionStatus.PendingReview
        };
        _db.DocumentExtractionLogs.Add(log);
        // Saving assigns log.Id, which the result below relies on.
        await _db.SaveChangesAsync(ct);

        // A failed extraction still gets a log and an id, stored as PendingReview like a
        // successful one.
        return new ExtractDocumentResultDto(
            log.Id, result.Success, result.ErrorMessage, result.Fields, result.ConfidenceScore);
    }

    /// <summary>Logs that are awaiting user review.</summary>
    public async Task<IReadOnlyList<DocumentExtractionLogDto>> GetPendingReviewAsync(CancellationToken ct = default)
    {
        // Rows are loaded first and mapped in memory because MapToDto deserializes JSON, which the
        // query provider cannot translate; newest captures come first.
        return (await _db.DocumentExtractionLogs
            .AsNoTracking()
            .Where(l => l.Status == DocumentExtractionStatus.PendingReview)
            .OrderByDescending(l => l.CapturedAt)
            .ToListAsync(ct))
            .Select(MapToDto)
            .ToList();
    }

    /// <summary>Single log by id.</summary>
    public async Task<DocumentExtractionLogDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var log = await _db.DocumentExtractionLogs.AsNoTracking()
            .FirstOrDefaultAsync(l => l.Id == id, ct);
        return log == null ? null : MapToDto(log);
    }

    /// <summary>Applies an accepted extraction as an expense.</summary>
    public async Task ApplyAsExpenseAsync(ApplyExtractionAsExpenseDto dto, CancellationToken ct = default)
    {
        // Loaded with tracking so the status changes below are written by SaveChangesAsync.
        var log = await _db.DocumentExtractionLogs.FirstOrDefaultAsync(l => l.Id == dto.LogId, ct)
            ?? throw new KeyNotFoundException($"Extraction log {dto.LogId} not found.");
        // Blocks applying a log twice or applying one that was already rejected.
        if (log.Status != DocumentExtractionStatus.PendingReview)
            throw new InvalidOperationException($"Extraction log {dto.LogId} is not pending review.");

        // Create the expense
        var expenseId = await _expenseService.CreateAsync(new UpsertExpenseDto(
            dto.ExpenseDate, dto.ExpenseType, dto.CategoryId, dto.PaidTo,
            string.Empty, dto.Amount, dto.PaymentMode, null, null), ct);

        // The expense is saved by its own service before this update, so if this save fails the
        // expense exists while the log stays pending.
        log.Status = DocumentExtractionStatus.Applied;
        log.AppliedEntryReference = $"Expense#{expenseId}";
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Marks an extraction as rejected.</summary>
    public async Task RejectAsync(RejectExtractionDto dto, CancellationToken ct = default)
    {
        var log = await _db.DocumentExtractionLogs.FirstOrDefaultAsync(l => l.Id == dto.LogId, ct)
            ?? throw new KeyNotFoundException($"Extraction log {dto.LogId} not found.");

        // Unlike apply, no status check is made, so any existing log can be set to Rejected.
        log.Status = DocumentExtractionStatus.Rejected;
        log.ReviewNotes = dto.Reason;
        await _db.SaveChangesAsync(ct);
    }

    private static DocumentExtractionLogDto MapToDto(DocumentExtractionLog log)
    {
        Dictionary<string, string> fields;
        try
        {
            // Null or malformed JSON throws or yields null, and either way the caller gets an
            // empty dictionary instead of the read failing.
            fields = JsonSerializer.Deserialize<Dictionary<string, string>>(log.ParsedFieldsJson) ?? new();
        }
        catch
        {
            fields = new();
        }

        // Enum values are sent as their member names.
        return new DocumentExtractionLogDto(
            log.Id,
            log.ImagePath,
            log.DocumentType.ToString(),
            log.CapturedAt,
            fields,
            log.ConfidenceScore,
            log.Status.ToString(),
            log.AppliedEntryReference,
            log.ReviewNotes);
    }
}
