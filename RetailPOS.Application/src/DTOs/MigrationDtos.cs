namespace RetailPOS.Application.DTOs;

#if LEGACY_DUPLICATE // repeats a type that stands elsewhere in this project
/// <summary>
/// Status decides which of the preview counts this row adds to.
/// </summary>
public record MigrationPreviewRowDto(
    int RowNumber,
    MigrationRowStatus Status,
    string Action,
    string? Key,
    string? Description,
    string Message);
#endif

public record MigrationPreviewDto(
    string Module,
    IReadOnlyList<string> FileProblems,
    IReadOnlyList<string> IgnoredColumns,
    IReadOnlyList<MigrationPreviewRowDto> Rows)
{
    /// <summary>
    /// Ready counts the rows marked Ready; Skip, Error and Warning rows are never ready, so
    /// ReadyCount plus the other three counts equals Rows.Count.
    /// </summary>
    public int ReadyCount => Rows.Count(x => x.Status == MigrationRowStatus.Ready);
    public int SkipCount => Rows.Count(x => x.Status == MigrationRowStatus.Skip);
    public int ErrorCount => Rows.Count(x => x.Status == MigrationRowStatus.Error);
    public int WarningCount => Rows.Count(x => x.Status == MigrationRowStatus.Warning);
}

public record MigrationResultDto(
    int Created,
    int Updated,
    int Skipped,
    int Failed,
    IReadOnlyList<string> FailureMessages,
    string? BatchNo);

public record HistoricalInvoiceDto(
    int Id,
    string? BatchNo,
    string InvoiceNo,
    DateTime InvoiceDate,
    string PartyCode,
    string PartyName,
    string PaymentMode,
    decimal SubTotal,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal Total,
    decimal Paid,
    string? Notes);
