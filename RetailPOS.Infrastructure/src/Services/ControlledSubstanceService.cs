/*
 * Keeps the controlled-substance register, tracks the pharmacist duty shifts that register rows
 * point to, prints the register as a PDF, and resolves GS1 scans to products. A sale is logged
 * when LogDispenseIfControlledAsync is called with its invoice id: one row per controlled invoice
 * line, stamped with the open shift and the sale's patient and doctor details. Rows can be
 * corrected later by annotation. Duty shifts open one at a time and close once. The PDF is written
 * by hand as fixed-width text pages.
 */
using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using RetailPOS.Infrastructure.Services.Pharmacy;

namespace RetailPOS.Infrastructure.Services;

/// <summary>
/// The controlled-substance register: a log row for every controlled drug sold, the
/// pharmacist on duty at the time, and the printed register.
/// </summary>
public class ControlledSubstanceService : IControlledSubstanceService
{
    private readonly RetailPosDbContext _db;

    public ControlledSubstanceService(RetailPosDbContext db) => _db = db;

    public async Task LogDispenseIfControlledAsync(int salesInvoiceId, CancellationToken ct = default)
    {
        // Only lines whose product has the Controlled schedule are read. The same product on two
        // invoice lines gives two register rows.
        var lines = await _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.SalesInvoiceId == salesInvoiceId
                        && _db.Products.Any(p => p.Id == l.ProductId && p.DrugSchedule == DrugSchedule.Controlled))
            .Select(l => new { l.ProductId, l.Qty })
            .ToListAsync(ct);
        // A sale with no controlled lines writes nothing.
        if (lines.Count == 0) return;

        // A sale logged once already is not logged again.
        if (await _db.ControlledSubstanceDispenseLogs.AnyAsync(x => x.SalesInvoiceId == salesInvoiceId, ct)) return;

        // Patient and doctor details come from the pharmacy sale detail. If there is none they
        // stay null, and AnnotateDispenseLogAsync can fill them in later.
        var detail = await _db.PharmacySaleDetails.AsNoTracking()
            .FirstOrDefaultAsync(d => d.SalesInvoiceId == salesInvoiceId, ct);
        // The shift open at logging time, or null when no pharmacist is on duty.
        var duty = await ActiveShiftAsync(ct);
        // Every row of one sale gets the same local timestamp.
        var now = DateTime.Now;
        foreach (var l in lines)
            _db.ControlledSubstanceDispenseLogs.Add(new ControlledSubstanceDispenseLog
            {
                DispensedAt = now,
                ProductId = l.ProductId,
                QuantityDispensed = l.Qty,
                SalesInvoiceId = salesInvoiceId,
                PatientName = detail?.PatientName,
                PatientCnic = detail?.PatientIdNo,
                DoctorName = detail?.DoctorName,
                DoctorLicenseNumber = detail?.DoctorLicenseNo,
                PharmacistDutyShiftId = duty?.Id,
            });
        // All rows for the sale are committed in one save.
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<ControlledSubstanceDispenseLogDto>> SearchDispenseLogAsync(
        DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The range covers whole days inclusive: 1 Mar to 3 Mar reads from 1 Mar 00:00 up to, not
        // including, 4 Mar 00:00.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);
        // Sorting by time then id keeps rows with equal timestamps in a stable order. The
        // pharmacist name is null for rows logged with no open shift.
        return await _db.ControlledSubstanceDispenseLogs.AsNoTracking()
            .Where(x => x.DispensedAt >= from && x.DispensedAt < to)
            .OrderBy(x => x.DispensedAt).ThenBy(x => x.Id)
            .Select(x => new ControlledSubstanceDispenseLogDto(
                x.Id, x.ProductId, x.Product.Name, x.SalesInvoiceId, x.SalesInvoice.InvoiceNo,
                x.QuantityDispensed, x.DispensedAt, x.PatientName, x.PatientCnic, x.DoctorName,
                x.DoctorLicenseNumber,
                x.PharmacistDutyShift != null ? x.PharmacistDutyShift.PharmacistName : null))
            .ToListAsync(ct);
    }

    public async Task AnnotateDispenseLogAsync(int dispenseLogId, AnnotateDispenseLogDto dto, CancellationToken ct = default)
    {
        var row = await _db.ControlledSubstanceDispenseLogs.FirstOrDefaultAsync(x => x.Id == dispenseLogId, ct)
                  ?? throw new InvalidOperationException("Register entry not found.");
        // All four fields are overwritten, and a blank value clears the field to null.
        row.PatientName = Opt(dto.PatientName);
        row.PatientCnic = Opt(dto.PatientCnic);
        row.DoctorName = Opt(dto.DoctorName);
        row.DoctorLicenseNumber = Opt(dto.DoctorLicenseNumber);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<byte[]> GenerateRegisterPdfAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The printout reuses the search, so it lists the same rows the screen shows for the same
        // dates.
        var rows = await SearchDispenseLogAsync(fromDate, toDate, ct);
        // The heading spacing lines up with the Cell widths and the two-space separators below.
        var lines = new List<string>
        {
            "Controlled Substance Register",
            $"{fromDate:dd MMM yyyy} - {toDate:dd MMM yyyy}",
            "",
            "Date/time         Invoice       Medicine                  Qty   Patient (ID)                Doctor (licence)         Pharmacist",
        };
        // Quantities use "0.##" padded to four characters, so 2.50 → " 2.5" and 3 → "   3". A
        // patient with no name or ID prints as " ()".
        foreach (var r in rows)
            lines.Add(string.Join("  ",
                r.DispensedAt.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture),
                Cell(r.InvoiceNo, 12), Cell(r.ProductName, 24),
                r.QuantityDispensed.ToString("0.##", CultureInfo.InvariantCulture).PadLeft(4),
                Cell($"{r.PatientName} ({r.PatientCnic})", 26), Cell($"{r.DoctorName} ({r.DoctorLicenseNumber})", 23),
                r.PharmacistName ?? ""));
        // An empty period still produces a page carrying this message.
        if (rows.Count == 0) lines.Add("No controlled substances were dispensed in this period.");
        return TextPdf(lines);
    }

    public async Task<int> StartDutyAsync(StartPharmacistDutyDto dto, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(dto.PharmacistName))
            throw new InvalidOperationException("Enter the pharmacist's name.");
        // Only one shift may be open, so a new shift is refused while any shift lacks an end time.
        if (await ActiveShiftAsync(ct) is { } open)
            throw new InvalidOperationException($"{open.PharmacistName} is still on duty; end that shift first.");
        var shift = new PharmacistDutyShift
        {
            PharmacistName = dto.PharmacistName.Trim(),
            LicenseNumber = Opt(dto.LicenseNumber),
            StartedAt = DateTime.Now,
        };
        _db.PharmacistDutyShifts.Add(shift);
        await _db.SaveChangesAsync(ct);
        // The id is available once the save has assigned it.
        return shift.Id;
    }

    public async Task EndDutyAsync(int dutyShiftId, CancellationToken ct = default)
    {
        var shift = await _db.PharmacistDutyShifts.FirstOrDefaultAsync(s => s.Id == dutyShiftId, ct)
                    ?? throw new InvalidOperationException("Duty shift not found.");
        // A shift's end time is set once and never moved.
        if (shift.EndedAt != null) throw new InvalidOperationException("This duty shift has already ended.");
        shift.EndedAt = DateTime.Now;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<PharmacistDutyShiftDto?> GetActiveDutyAsync(CancellationToken ct = default)
        => await ActiveShiftAsync(ct) is { } s ? ToDto(s) : null;

    public async Task<IReadOnlyList<PharmacistDutyShiftDto>> GetDutyHistoryAsync(DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // A shift is listed if it overlaps the days at all. A shift from 31 May 22:00 to 1 Jun
        // 06:00 appears when querying 1 Jun, and a still-open shift appears for any range ending
        // after it started.
        var from = fromDate.Date;
        var to = toDate.Date.AddDays(1);
        return (await _db.PharmacistDutyShifts.AsNoTracking()
                .Where(s => s.StartedAt < to && (s.EndedAt == null || s.EndedAt >= from))
                .OrderByDescending(s => s.StartedAt).ToListAsync(ct))
            .Select(ToDto).ToList();
    }

    public async Task<ScanGs1BarcodeResultDto> ScanBarcodeAsync(string rawScan, CancellationToken ct = default)
    {
        // A null scan is parsed as empty. Without a GTIN, the batch, expiry and serial are still
        // returned, but with no product.
        var parsed = Gs1BarcodeParser.Parse(rawScan ?? "");
        if (string.IsNullOrWhiteSpace(parsed.Gtin))
            return new ScanGs1BarcodeResultDto("", parsed.BatchNo, parsed.ExpiryDate, parsed.SerialNumber, null, null);
        // The returned GTIN is the normalized one that was used for the lookup.
        var gtin = PharmacyTrackTrace.NormalizeGtin(parsed.Gtin);
        var productId = await PharmacyTrackTrace.ProductForGtinAsync(_db, gtin, ct);
        // A match is reported only for an active product. An inactive match returns a null id and
        // name.
        var product = productId is { } id
            ? await _db.Products.AsNoTracking().Where(p => p.Id == id && p.IsActive)
                .Select(p => new { p.Id, p.Name }).FirstOrDefaultAsync(ct)
            : null;
        return new ScanGs1BarcodeResultDto(gtin, parsed.BatchNo, parsed.ExpiryDate, parsed.SerialNumber,
            product?.Id, product?.Name);
    }

    /// <summary>
    /// With at most one open shift, this returns that shift, or null when nobody is on duty.
    /// </summary>
    private Task<PharmacistDutyShift?> ActiveShiftAsync(CancellationToken ct)
        => _db.PharmacistDutyShifts.Where(s => s.EndedAt == null)
            .OrderByDescending(s => s.StartedAt).FirstOrDefaultAsync(ct);

    private static PharmacistDutyShiftDto ToDto(PharmacistDutyShift s)
        => new(s.Id, s.PharmacistName, s.LicenseNumber, s.StartedAt, s.EndedAt);

    /// <summary>
    /// Trims the value; blank or whitespace becomes null.
    /// </summary>
    private static string? Opt(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Fixes a cell's width: a 15-character invoice number in a 12-wide cell keeps its first 12
    /// characters, and a shorter value is padded with spaces.
    /// </summary>
    private static string Cell(string? s, int width)
    {
        s ??= "";
        return s.Length > width ? s[..width] : s.PadRight(width);
    }

    /// <summary>
    /// A plain PDF of the given lines in a fixed-width font, landscape A4, fifty lines a page.
    /// </summary>
    private static byte[] TextPdf(IReadOnlyList<string> lines)
    {
        // Each text line is 10 points high, so 50 lines starting at y = 560 end near y = 60 on the
        // 595-point-high landscape page.
        const int perPage = 50;
        var pages = lines.Chunk(perPage).ToList();
        // Object number is list index + 1: the catalog is 1, the page tree 2 and the Courier font
        // 3. The references 2 0 R and 3 0 R rely on this order.
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "", // the page tree, filled in below once the page objects are numbered
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
        };
        var kids = new List<int>();
        foreach (var page in pages)
        {
            // Font F1 at 8 points with a leading of 10, starting 30 points from the left edge. T*
            // after each line moves down one leading.
            var sb = new StringBuilder("BT /F1 8 Tf 10 TL 30 560 Td\n");
            foreach (var line in page) sb.Append('(').Append(Escape(line)).Append(") Tj T*\n");
            sb.Append("ET");
            var stream = sb.ToString();
            // The stream length is counted in Latin-1 bytes, the same encoding the file is written
            // in.
            objects.Add($"<< /Length {Encoding.Latin1.GetByteCount(stream)} >>\nstream\n{stream}\nendstream");
            // After this Add, the count equals the content object's number. The first page's
            // content is object 4 and its page object is 5.
            var contentNo = objects.Count;
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentNo} 0 R >>");
            kids.Add(objects.Count);
        }
        // The page tree can be written only now, once every page object has its number.
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => $"{k} 0 R"))}] /Count {kids.Count} >>";

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // Each offset is the byte position where the object starts. These positions are right
            // because Latin-1 writes one byte per character.
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        // Entry 0 is the fixed free entry, followed by one 20-byte entry per object with a
        // ten-digit offset, so Size is the object count + 1.
        pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n")
           .Append(xref).Append("\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());

        // Characters above 255 become '?' so they fit Latin-1. Backslashes and parentheses are
        // escaped because they delimit PDF string literals.
        static string Escape(string s) => new string(s.Select(c => c > 255 ? '?' : c).ToArray())
            .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    }
}
