using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Services.DataMigration;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    private readonly RetailPosDbContext _db;
    private readonly ISystemSettingsService _settings;
    private readonly IStockAdjustmentService _adjustments;
    private readonly IPurchaseReturnService _returns;
    private readonly IPurchaseOrderService _orders;
    private readonly IClinicService _clinic;
    private readonly ICustomerService _customers;
    private readonly IProductService _products;

    // ---------------- Track & Trace ----------------

    public async Task<Gs1PackDto> ParsePackAsync(string rawScan, CancellationToken ct = default)
    {
        var parsed = Gs1BarcodeParser.Parse(rawScan ?? "");
        // Without a GTIN, only what was read is returned and no product lookup is made.
        if (string.IsNullOrWhiteSpace(parsed.Gtin))
            return new Gs1PackDto(null, parsed.SerialNumber, parsed.BatchNo, parsed.ExpiryDate, null, null);

        var gtin = PharmacyTrackTrace.NormalizeGtin(parsed.Gtin);
        var productId = await PharmacyTrackTrace.ProductForGtinAsync(_db, gtin, ct);
        string? name = null;
        if (productId.HasValue)
            name = await _db.Products.AsNoTracking().Where(p => p.Id == productId.Value).Select(p => p.Name).FirstOrDefaultAsync(ct);
        return new Gs1PackDto(gtin, parsed.SerialNumber, parsed.BatchNo, parsed.ExpiryDate, productId, name);
    }

    public async Task<PackSerialDto?> FindPackAsync(string gtin, string serialNo, CancellationToken ct = default)
    {
        var g = PharmacyTrackTrace.NormalizeGtin(gtin);
        // The GTIN is normalised and the serial trimmed to match how pack serials are looked up.
        var s = (serialNo ?? "").Trim();
        var row = await _db.PackSerials.AsNoTracking().Include(x => x.Product)
            .FirstOrDefaultAsync(x => x.Gtin == g && x.SerialNo == s, ct);
        if (row == null) return null;
        string? invoiceNo = null;
        if (row.SalesInvoiceId is { } sid)
            invoiceNo = await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == sid).Select(i => i.InvoiceNo).FirstOrDefaultAsync(ct);
        return new PackSerialDto(row.Id, row.Product?.Name ?? "", row.Gtin, row.SerialNo, row.BatchNo, row.ExpiryDate,
            row.Status.ToString(), invoiceNo, row.ReceivedAt, row.SoldAt);
    }

    public async Task<IReadOnlyList<TrackTraceEventDto>> GetTrackTraceEventsAsync(string status, DateTime fromDate,
        DateTime toDate, CancellationToken ct = default)
    {
        // The upper bound is midnight after toDate and is exclusive, so the whole last day counts
        // whatever time toDate carries. For example, a toDate of 3 March at 14:00 gives a bound of
        // 4 March at 00:00.
        var to = toDate.Date.AddDays(1);
        var q = _db.TrackTraceEvents.AsNoTracking().Where(e => e.OccurredAt >= fromDate.Date && e.OccurredAt < to);
        // A status that does not parse as an event status is ignored, and the list is then not
        // filtered by status at all.
        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<TrackTraceEventStatus>(status, true, out var st))
            q = q.Where(e => e.Status == st);

        // The cap is applied after sorting by time, so only the oldest 5000 matching events are
        // returned.
        var rows = await q.OrderBy(e => e.OccurredAt).Take(5000).ToListAsync(ct);
        var ids = rows.Select(r => r.ProductId).Distinct().ToList();
        var names = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return rows.Select(e => new TrackTraceEventDto(e.Id, e.Authority, e.EventType.ToString(), e.OccurredAt,
            names.GetValueOrDefault(e.ProductId, ""), e.Gtin, e.SerialNo, e.BatchNo, e.ExpiryDate, e.DocumentNo,
            e.Status.ToString(), e.Attempts, e.LastError, e.AuthorityReference, e.SentAt)).ToList();
    }

    private static string Csv(string? v)
    {
        v ??= "";
        // A value is quoted only when it holds a comma, quote or line break, and inner quotes are
        // doubled. For example, a"b becomes "a""b".
        return v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }

    public async Task<string> ExportTrackTraceAsync(IReadOnlyList<int> eventIds, CancellationToken ct = default)
    {
        if (eventIds.Count == 0) throw new InvalidOperationException("Choose the events to export.");

        var gln = (await PharmacyTrackTrace.SettingsAsync(_db, ct)).Item3;

        // These rows are tracked so the status changes below are saved. Ids with no matching event
        // are skipped without error.
        var rows = await _db.TrackTraceEvents.Where(x => eventIds.Contains(x.Id)).OrderBy(x => x.OccurredAt).ToListAsync(ct);

        var sb = new StringBuilder();
        sb.AppendLine("Authority,EventType,EventDateTime,ShopGLN,GTIN,SerialNumber,BatchNumber,ExpiryDate,DocumentNo,CounterpartyGLN,GS1ElementString");
        foreach (var r in rows)
        {
            // Builds the GS1 element string: GTIN (01) and serial (21), then batch (10) only when
            // present, then expiry (17) as yyMMdd only when present.
            var ai = "(01)" + r.Gtin + "(21)" + r.SerialNo +
                     (string.IsNullOrWhiteSpace(r.BatchNo) ? "" : "(10)" + r.BatchNo) +
                     (r.ExpiryDate is { } x ? $"(17){x:yyMMdd}" : "");

            sb.AppendLine(string.Join(",",
                Csv(r.Authority), Csv(r.EventType.ToString()), Csv(r.OccurredAt.ToString("s", CultureInfo.InvariantCulture)),
                Csv(gln), Csv(r.Gtin), Csv(r.SerialNo), Csv(r.BatchNo),
                Csv(r.ExpiryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                Csv(r.DocumentNo), Csv(r.CounterpartyGln), Csv(ai)));

            // Exported but not yet confirmed by the authority.
            if (r.Status is TrackTraceEventStatus.Pending or TrackTraceEventStatus.Error) r.Status = TrackTraceEventStatus.Exported;
            // Attempts goes up on every export, even for events already Sent or Exported. Only the
            // status change is limited to Pending and Error.
            r.Attempts++;
        }

        // The status changes are saved before the CSV is returned. If saving throws, the caller
        // gets no file.
        await _db.SaveChangesAsync(ct);
        return sb.ToString();
    }

    public async Task MarkTrackTraceSentAsync(MarkTrackTraceSentDto dto, CancellationToken ct = default)
    {
        if (dto.EventIds.Count == 0) throw new InvalidOperationException("Choose the events first.");
        var rows = await _db.TrackTraceEvents.Where(x => dto.EventIds.Contains(x.Id)).ToListAsync(ct);
        foreach (var r in rows)
        {
            if (dto.Failed)
            {
                r.Status = TrackTraceEventStatus.Error;
                // A stored error is capped at 500 characters. A blank error falls back to a fixed
                // rejection text.
                r.LastError = string.IsNullOrWhiteSpace(dto.Error) ? "Rejected by the authority" : dto.Error!.Length > 500 ? dto.Error[..500] : dto.Error;
            }
            else
            {
                r.Status = TrackTraceEventStatus.Sent;
                r.SentAt = DateTime.Now;
                r.LastError = null;
                // A blank reference keeps any reference already stored on the event.
                if (!string.IsNullOrWhiteSpace(dto.AuthorityReference)) r.AuthorityReference = dto.AuthorityReference.Trim();
            }
        }
        await _db.SaveChangesAsync(ct);
    }

    // ---------------- Imports ----------------

    /// <summary>
    /// Reads a CSV or xlsx file into rows of header-normalised key/value pairs, numbering
    /// each row by its source line so errors point at something the user can open.
    /// </summary>
    private static List<(int Line, Dictionary<string, string> Row)> ReadTable(byte[] content, string fileName)
    {
        List<string[]> grid;
        var lines = new List<int>();
        if (fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            var sheet = XlsxTableReader.Read(content).FirstOrDefault(s => s.Rows.Count > 0)
                        ?? throw new InvalidOperationException("The workbook has no rows.");
            grid = sheet.Rows.Select(r => r.Cells).ToList();
            lines = sheet.Rows.Select(r => r.Number).ToList();
        }
        else
        {
            // A leading byte-order mark is dropped so that it does not end up in the first header
            // key.
            grid = ParseCsv(Encoding.UTF8.GetString(content).TrimStart('\uFEFF'));
            // For CSV, the numbers count parsed records, so a quoted cell spanning lines does not
            // advance them.
            lines = Enumerable.Range(1, grid.Count).ToList();
        }

        if (grid.Count < 2) throw new InvalidOperationException("The file has no data rows under the header.");

        var headers = grid[0].Select(Key).ToArray();
        var rows = new List<(int, Dictionary<string, string>)>();
        for (var r = 1; r < grid.Count; r++)
        {
            var dict = new Dictionary<string, string>();
            // A short row simply lacks the later keys, and cells beyond the last header are
            // dropped.
            for (var i = 0; i < headers.Length && i < grid[r].Length; i++)
            {
                // Columns with an empty key are skipped. When two headers normalise to the same
                // key, the first column wins.
                if (headers[i].Length == 0 || dict.ContainsKey(headers[i])) continue;
                dict[headers[i]] = grid[r][i]?.Trim() ?? "";
            }
            // Rows whose cells are all blank are left out, but their line numbers stay unused.
            if (dict.Values.Any(v => v.Length > 0)) rows.Add((lines[r], dict));
        }
        return rows;
    }

    /// <summary>
    /// Lower-cases the header and keeps only letters and digits, so "Batch No." becomes "batchno".
    /// </summary>
    private static string Key(string header) =>
        new((header ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// The trimmed value of the first listed alias that has a non-blank value in the row.
    /// </summary>
    private static string? Pick(Dictionary<string, string> row, params string[] names)
    {
        foreach (var n in names)
            if (row.TryGetValue(n, out var v) && !string.IsNullOrWhiteSpace(v)) return v.Trim();
        return null;
    }

    private static List<string[]> ParseCsv(string text)
    {
        var rows = new List<string[]>();
        var cells = new List<string>();
        var cur = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                // Inside quotes, a doubled quote stands for one literal quote.
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; }
                else if (c == '"') inQuotes = false;
                else cur.Append(c);
                continue;
            }
            if (c == '"') { inQuotes = true; }
            else if (c == ',') { cells.Add(cur.ToString()); cur.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                // CRLF counts as a single break, and a lone CR or LF also ends the row.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                cells.Add(cur.ToString()); cur.Clear();
                rows.Add(cells.ToArray()); cells.Clear();
            }
            else cur.Append(c);
        }
        // Emits a last row that has no trailing newline. A trailing newline adds no empty row.
        if (cur.Length > 0 || cells.Count > 0) { cells.Add(cur.ToString()); rows.Add(cells.ToArray()); }
        return rows;
    }

    /// <summary>Exact numeric text, or <c>null</c> when the cell is blank/unusable.</summary>
    private static decimal? Number(string? text)
#if MIGRATION_ROW_NUMBERS // MigrationRow.TryParseNumber is still missing from data migration
        => string.IsNullOrWhiteSpace(text) || !MigrationRow.TryParseNumber(text, out var v) ? null : v;
#else // meanwhile plain invariant numbers are read
        => string.IsNullOrWhiteSpace(text) || !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? null : v;
#endif

    public async Task<IReadOnlyList<DrugInteractionDto>> GetInteractionsAsync(string? search = null, CancellationToken ct = default)
    {
        IQueryable<DrugInteraction> q = _db.DrugInteractions.AsNoTracking()
            .Include(i => i.GenericA).Include(i => i.GenericB);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            q = q.Where(i => i.GenericA.Name.Contains(t) || i.GenericB.Name.Contains(t));
        }
        // The cap is applied before sorting, so severity ordering covers only the rows fetched.
        var rows = await q.Take(2000).ToListAsync(ct);
        return rows.OrderByDescending(i => i.Severity).ThenBy(i => i.GenericA.Name)
            .Select(i => new DrugInteractionDto(i.Id, i.GenericAId, i.GenericA.Name, i.GenericBId, i.GenericB.Name,
                i.Severity.ToString(), i.Description, i.Source, i.IsActive)).ToList();
    }
}
