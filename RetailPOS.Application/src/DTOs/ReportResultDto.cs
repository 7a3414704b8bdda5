namespace RetailPOS.Application.DTOs;

/// <summary>
/// The uniform shape every report handler returns - the grid model. Columns carry
/// the header plus alignment/format/group metadata so the UI, the print layout and
/// (later) the export all read the same thing.
///
/// Rows are object arrays, one cell per column, positional. A group row is an object
/// array whose cells are null except the label cell; the report UI treats a row whose
/// cells are all null as a group header. <c>Totals</c> is the grand-total row, or null.
/// </summary>
public record ReportResultDto(
    string ReportId,
    IReadOnlyList<ReportColumnDto> Columns,
    IReadOnlyList<object?[]> Rows,
    object?[]? Totals,
    bool Truncated);

/// <summary>
/// One block a multi-section report dumps under a title, each with its own headers.
/// Used by the trial balance (the debit side and the credit side are different columns).
/// </summary>
public record ReportSectionDto(string Title, ReportResultDto Result, IReadOnlyList<string> Headers);
