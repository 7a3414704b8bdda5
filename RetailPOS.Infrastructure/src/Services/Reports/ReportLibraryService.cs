using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services.Reports;

/// <summary>
/// Query service for the Reports hub - runs catalog definitions and exposes
/// the filter lookup lists. PDF rendering is delegated to ReportPdfRenderer.
/// </summary>
public class ReportLibraryService : IReportLibraryService
{
    private readonly RetailPosDbContext _db;
    /// <summary>
    /// The catalog is built once per process and shared by all instances. Lazy's default
    /// thread-safe mode means concurrent first calls build it only once.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ReportDefinition>> All =
        new(BuildAll);
    /// <summary>
    /// ToDictionary throws on a duplicate Id, so two catalog entries sharing an id fail the first
    /// lookup. Ids are matched case-sensitively.
    /// </summary>
    private static readonly Lazy<Dictionary<string, ReportDefinition>> ById =
        new(() => All.Value.ToDictionary(d => d.Id, StringComparer.Ordinal));

    // Hard ceiling on rows per run - keeps a pathological no-filter report
    // (years of 1m-grain movements) from exhausting memory. Rows past the
    // ceiling are dropped and the result is flagged as truncated.
    public const int MaxRows = 50_000;

    public ReportLibraryService(RetailPosDbContext db) => _db = db;

    private static IReadOnlyList<ReportDefinition> BuildAll() =>
        Enumerable.Empty<ReportDefinition>()
            .Concat(SalesReports.All())
            .Concat(PurchaseReports.All())
            .Concat(InventoryReports.All())
            .Concat(CustomerReports.All())
            .Concat(SupplierReports.All())
            .Concat(CashReports.All())
            .Concat(AccountReports.All())
            .Concat(TaxReports.All())
            .Concat(StaffReports.All())
            .Concat(BusinessTypeReports.All())
            .Concat(UnitReports.All())
            .Concat(ClinicReports.All())
            .Concat(CateringReports.All())
            .ToList();

    public IReadOnlyList<ReportDefinitionDto> GetDefinitions() =>
        All.Value.Select(d => d.Dto).ToList();

    public async Task<ReportResultDto> RunAsync(
        string reportId, ReportParametersDto parameters,
        CancellationToken ct = default)
    {
        if (!ById.Value.TryGetValue(reportId, out var def))
            throw new KeyNotFoundException($"Report '{reportId}' not found.");

        // Only the date parts are compared, so equal days with a later From time still pass. A
        // same-day range is valid.
        if (parameters.FromDate.Date > parameters.ToDate.Date)
            throw new InvalidOperationException(
                "'From' date is after 'To' date - swap them to see results.");

        // Fill unset tunables from the definition so every consumer
        // (grid, PDF summary, Excel/CSV) sees the effective values.
        if (parameters.Days <= 0) parameters.Days = def.Dto.DefaultDays;
        // Zero and negative values both count as unset. The caller's parameters object is changed
        // in place, so the defaults stay visible to it after the call.
        if (parameters.TopN <= 0) parameters.TopN = def.Dto.DefaultTopN;

        // Rows are buffered in full before totals are computed, since Totals needs every kept row.
        // Totals cover only the kept rows, not those dropped past the ceiling.
        var rows = new List<object?[]>();
        var truncated = false;

        // The catalog is the single source of truth - no SP dispatch, so
        // there is nothing to keep in lock-step with the DTO.
        foreach (var row in await def.Run(new ReportContext(_db, parameters, ct)))
        {
            // The check runs before adding, so at most MaxRows rows are kept, and truncated is set
            // only when a further row exists. A result of exactly 50,000 rows is not flagged.
            if (rows.Count == MaxRows) { truncated = true; break; }
            rows.Add(row);
        }

        return new ReportResultDto(
            def.Id, def.Dto.Columns, rows, Totals(def.Dto.Columns, rows), truncated);
    }

    /// <summary>
    /// Column sums for the report footer, for columns flagged Total only.
    /// Number columns sum their ints; other columns sum decimals and ints.
    /// Any other value counts as zero; unflagged columns stay null
    /// (footer cell renders blank).
    /// </summary>
    private static object?[] Totals(
        IReadOnlyList<ReportColumnDto> columns, List<object?[]> rows)
    {
        // Columns not flagged Total keep null, so the footer array always has one slot per column.
        var sums = new object?[columns.Count];
        for (var i = 0; i < columns.Count; i++)
        {
            if (!columns[i].Total)
                continue;
            if (columns[i].Kind == ReportColumnKind.Integer)
                sums[i] = rows.Sum(r => r[i] is int n ? n : 0);
            else
                sums[i] = rows.Sum(r => r[i] switch
                {
                    decimal d => d,
                    int n => (decimal)n,
                    _ => 0m,
                });
        }
        return sums;
    }

    /// <summary>Populates one filter dropdown - lightweight id/name projections.</summary>
    public async Task<IReadOnlyList<ReportLookupItemDto>> GetLookupAsync(
        ReportFilterKind kind, CancellationToken ct = default)
    {
        // An unknown filter kind gives an empty list, not an error, so its dropdown just renders
        // empty.
        var items = kind switch
        {
            ReportFilterKind.Customer =>
                await _db.Customers.AsNoTracking().Select(c => new ReportLookupItemDto(c.Id, c.Name + " (" + c.Code + ")")).ToListAsync(ct),
            ReportFilterKind.Supplier =>
                await _db.Suppliers.AsNoTracking().Select(s => new ReportLookupItemDto(s.Id, s.Name + " (" + s.Code + ")")).ToListAsync(ct),
            ReportFilterKind.Product =>
                await _db.Products.AsNoTracking().Select(p => new ReportLookupItemDto(p.Id, p.Name + " (" + p.Code + ")")).ToListAsync(ct),
            ReportFilterKind.Category =>
                await _db.Categories.AsNoTracking().Select(c => new ReportLookupItemDto(c.Id, c.Name)).ToListAsync(ct),
            ReportFilterKind.Brand =>
                await _db.Brands.AsNoTracking().Select(b => new ReportLookupItemDto(b.Id, b.Name)).ToListAsync(ct),
            ReportFilterKind.Warehouse =>
                await _db.Warehouses.AsNoTracking().Select(w => new ReportLookupItemDto(w.Id, w.Name)).ToListAsync(ct),
            ReportFilterKind.User =>
                await _db.Users.AsNoTracking().Select(u => new ReportLookupItemDto(u.Id, u.FullName + " (" + u.Username + ")")).ToListAsync(ct),
            ReportFilterKind.Employee =>
                await _db.Employees.AsNoTracking().Select(e => new ReportLookupItemDto(e.Id, e.FullName + " (" + e.Code + ")")).ToListAsync(ct),
            _ => new List<ReportLookupItemDto>(),
        };
        // Sorting happens in memory after projection, using the current culture and ignoring case,
        // so the order can differ by locale from database collation.
        return items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public byte[] RenderPdf(ReportResultDto result, ReportPrintRequestDto request)
        => ReportPdfRenderer.Render(result, request);

    public byte[] RenderSectionsPdf(
        IReadOnlyList<ReportSectionDto> sections, ReportPrintRequestDto request)
        => ReportPdfRenderer.RenderSections(sections, request);
}
