/*
 * Keeps a per-pack ledger in PackSerials, keyed by normalised GTIN plus trimmed serial, and moves
 * each pack between on-shelf, sold and written-off states as purchases, sales, voids and lot
 * write-offs happen. CheckSaleSerialsAsync only reads and reports problems before a sale, and
 * RecordSaleAsync then writes the sale. Each recording method reads SettingsAsync and, when
 * tracking is enabled, adds a Pending TrackTraceEvent through Queue to the same context. The
 * ledger change and its event are therefore persisted by one SaveChangesAsync, and none of these
 * methods opens a transaction.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Branding;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

/// <summary>
/// Serialised-medicine track-and-trace. Each dispensed pack carries a manufacturer's
/// GTIN + serial number. The pharmacy records what crossed its counter and when, and queues
/// a pending event for the configured authority.
/// </summary>
public static class PharmacyTrackTrace
{
    /// <summary>
    /// SettingsAsync falls back to one of these two codes whenever the stored authority matches
    /// neither exactly.
    /// </summary>
    public const string Rsd = "SFDA-RSD";
    public const string Drap = "DRAP";

    // ---- settings ---------------------------------------------------------

    private static async Task<string> Setting(RetailPosDbContext db, string key, CancellationToken ct) =>
        await db.SystemSettings.AsNoTracking()
            .Where(s => s.Key == key)
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);

    public static async Task<(bool enabled, string authority, string? shopGln)> SettingsAsync(
        RetailPosDbContext db, CancellationToken ct = default)
    {
        // Tracking is on unless the setting parses as false. A missing value or text such as "no"
        // fails TryParse and leaves it enabled; only "false" in any casing disables it.
        var enabled = !bool.TryParse(await Setting(db, "Pharmacy.TrackTraceEnabled", ct), out var b) || b;
        var authority = await Setting(db, "Pharmacy.TrackTraceAuthority", ct);
        // The comparison is exact and case-sensitive, so null, blank or differently cased values
        // are replaced by the brand default.
        if (authority is not (Rsd or Drap))
            authority = AppBrand.IsArabian ? Rsd : Drap;

        var gln = await Setting(db, "Pharmacy.ShopGln", ct);
        // A blank GLN becomes null; anything else is returned trimmed.
        return (enabled, authority, string.IsNullOrWhiteSpace(gln) ? null : gln.Trim());
    }

    // ---- identity ---------------------------------------------------------

    /// <summary>Keeps the digits of a scanned GTIN and normalises them to 14 digits.</summary>
    public static string NormalizeGtin(string gtin)
    {
        // A null input is treated as empty, and every non-digit character such as brackets or
        // spaces is dropped.
        var digits = new string((gtin ?? "").Where(char.IsDigit).ToArray());
        // Longer input keeps its last 14 digits, so "(01)09501101020917" gives the 16 digits
        // "0109501101020917" and then "09501101020917". Shorter input is left-padded with zeros.
        return digits.Length >= 14 ? digits[^14..] : digits.PadLeft(14, '0');
    }

    /// <summary>Resolves a scanned pack to a product by matching its GTIN against the
    /// product barcode (14 digits, without leading zeros, or as 13 digits).</summary>
    public static async Task<int?> ProductForGtinAsync(RetailPosDbContext db, string gtin, CancellationToken ct)
    {
        var g = NormalizeGtin(gtin);
        var trimmed = g.TrimStart('0');
        // NormalizeGtin always returns 14 digits, so this strips exactly one leading zero. For
        // "00012345678905", trimmed is "12345678905" and thirteen is "0012345678905".
        var thirteen = g.Length == 14 && g[0] == '0' ? g[1..] : g;
        // If several products share any of the three forms, the first row returned wins. If none
        // match, the result is null.
        return await db.Products.AsNoTracking()
            .Where(p => p.Barcode == g || p.Barcode == trimmed || p.Barcode == thirteen)
            .Select(p => (int?)p.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>Lists the problems with the scanned packs of a sale: a missing serial, a pack
    /// scanned twice, a pack not on the sale, a pack of another product, a pack already sold,
    /// or one written off / returned.</summary>
    public static async Task<List<string>> CheckSaleSerialsAsync(
        RetailPosDbContext db, IEnumerable<int> lineProductIds, IReadOnlyList<ScannedPackDto>? packs,
        CancellationToken ct)
    {
        var problems = new List<string>();
        // A sale with no scanned packs produces no problems.
        if (packs is null || packs.Count == 0)
            return problems;

        var productIds = lineProductIds.ToHashSet();
        // Keys use the normalised GTIN, so the same pack scanned with and without a prefix still
        // counts as a duplicate.
        var seen = new HashSet<string>();
        foreach (var p in packs)
        {
            var gtin = NormalizeGtin(p.Gtin);
            var serial = (p.SerialNo ?? "").Trim();
            if (serial.Length == 0)
            {
                problems.Add($"A scanned pack of GTIN {gtin} has no serial number.");
                continue;
            }
            if (!seen.Add($"{gtin}|{serial}"))
            {
                problems.Add($"Pack {gtin} / {serial} was scanned twice.");
                continue;
            }
            // This step does not skip the ledger lookup, so one pack can report both this problem
            // and a later one.
            if (!productIds.Contains(p.ProductId))
                problems.Add($"Pack {gtin} / {serial} is not one of the medicines on this sale.");

            // The ledger is queried once per pack. A pack never seen before, for example one
            // bought before tracking began, passes.
            var existing = await db.PackSerials.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Gtin == gtin && x.SerialNo == serial, ct);
            if (existing is null)
                continue;   // pack not seen before

            if (existing.ProductId != p.ProductId)
            {
                problems.Add($"Pack {gtin} / {serial} belongs to another product.");
                continue;
            }
            // A pack that is on the shelf raises no problem.
            if (existing.Status == PackSerialStatus.Sold)
            {
                // The invoice number is fetched only to name it in the message. It is omitted when
                // the pack has no invoice link or the invoice is not found.
                var on = existing.SalesInvoiceId is { } sid
                    ? await db.SalesInvoices.AsNoTracking().Where(i => i.Id == sid).Select(i => i.InvoiceNo).FirstOrDefaultAsync(ct)
                    : null;
                problems.Add($"Pack {gtin} / {serial} was already sold{(on is null ? "" : $" on {on}")} - the code may be copied. Do not sell this pack.");
            }
            else if (existing.Status is PackSerialStatus.WrittenOff or PackSerialStatus.ReturnedToSupplier)
            {
                problems.Add($"Pack {gtin} / {serial} was {(existing.Status == PackSerialStatus.WrittenOff ? "written off" : "returned to the distributor")} - it cannot be sold.");
            }
        }
        return problems;
    }

    // ---- recording --------------------------------------------------------

    /// <summary>Records each scanned pack as sold against the invoice. Saves (no transaction
    /// of its own).</summary>
    public static async Task RecordSaleAsync(
        RetailPosDbContext db, int salesInvoiceId, IReadOnlyList<ScannedPackDto>? packs, CancellationToken ct)
    {
        if (packs is null || packs.Count == 0)
            return;
        // Settings are read once per call, not once per pack.
        var (enabled, authority, _) = await SettingsAsync(db, ct);
        // This is a database query, so the invoice must already be saved. FirstAsync throws if it
        // is not found.
        var invoice = await db.SalesInvoices.AsNoTracking().FirstAsync(i => i.Id == salesInvoiceId, ct);

        foreach (var p in packs)
        {
            var gtin = NormalizeGtin(p.Gtin);
            var serial = p.SerialNo.Trim();
            // The query is tracked so that edits to an existing row are saved. A pack with no
            // ledger row is created at the point of sale.
            var row = await db.PackSerials.FirstOrDefaultAsync(x => x.Gtin == gtin && x.SerialNo == serial, ct);
            if (row is null)
            {
                row = new PackSerial { ProductId = p.ProductId, Gtin = gtin, SerialNo = serial };
                db.PackSerials.Add(row);
            }
            // The ??= operators keep any batch and expiry already recorded at receipt. Scanned
            // values only fill gaps.
            row.BatchNo ??= p.BatchNo;
            row.ExpiryDate ??= p.ExpiryDate;
            // The lot is matched by product and batch number, but only when the row has no lot yet
            // and has a batch number.
            row.ProductBatchId ??= string.IsNullOrWhiteSpace(row.BatchNo) ? null : await db.ProductBatches.AsNoTracking()
                .Where(b => b.ProductId == p.ProductId && b.BatchNo == row.BatchNo)
                .Select(b => (int?)b.Id).FirstOrDefaultAsync(ct);
            row.Status = PackSerialStatus.Sold;
            row.SalesInvoiceId = salesInvoiceId;
            // The sale time is the invoice date rather than the clock, so the event shares that
            // timestamp.
            row.SoldAt = invoice.InvoiceDate;

            if (enabled)
                Queue(db, authority, TrackTraceEventType.Sold, row, invoice.InvoiceDate, invoice.InvoiceNo,
                    counterpartyGln: null);
        }
        // One save covers every pack row and every queued event of the sale.
        await db.SaveChangesAsync(ct);
    }

    /// <summary>An invoice was voided — its sold packs are back on the shelf and a return
    /// event is queued for each.</summary>
    public static async Task OnSaleVoidedAsync(
        RetailPosDbContext db, int salesInvoiceId, string invoiceNo, CancellationToken ct)
    {
        // Only packs still marked Sold against this invoice are reverted.
        var rows = await db.PackSerials.Where(x => x.SalesInvoiceId == salesInvoiceId && x.Status == PackSerialStatus.Sold)
            .ToListAsync(ct);
        if (rows.Count == 0)
            return;
        var (enabled, authority, _) = await SettingsAsync(db, ct);
        foreach (var row in rows)
        {
            // PurchaseInvoiceId and ReceivedAt are kept, so the pack looks received again.
            row.Status = PackSerialStatus.OnShelf;
            row.SalesInvoiceId = null;
            row.SoldAt = null;
            if (enabled)
                Queue(db, authority, TrackTraceEventType.Returned, row, DateTime.Now, invoiceNo, null);
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Records a received pack. <paramref name="batchId"/> links the pack to its lot.
    /// A pack already on the shelf from an earlier purchase is left as it is.</summary>
    public static async Task RecordReceiptAsync(
        RetailPosDbContext db, int productId, int? batchId, string gtin, string? serial, string batchNo,
        DateTime? expiry, int purchaseInvoiceId, string? documentNo, DateTime when, CancellationToken ct)
    {
        // A line without both a GTIN and a serial is not serialised and is skipped without error.
        if (string.IsNullOrWhiteSpace(gtin) || string.IsNullOrWhiteSpace(serial))
            return;
        var g = NormalizeGtin(gtin);
        var s = serial.Trim();

        var row = await db.PackSerials.FirstOrDefaultAsync(x => x.Gtin == g && x.SerialNo == s, ct);
        if (row is null)
        {
            row = new PackSerial { ProductId = productId, Gtin = g, SerialNo = s };
            db.PackSerials.Add(row);
        }
        else if (row.Status == PackSerialStatus.OnShelf && row.PurchaseInvoiceId is not null)
            return;

        // Lot, batch and expiry already on the row win over the values passed in.
        row.ProductBatchId ??= batchId;
        row.BatchNo ??= batchNo;
        row.ExpiryDate ??= expiry;
        row.Status = PackSerialStatus.OnShelf;
        row.PurchaseInvoiceId = purchaseInvoiceId;
        row.ReceivedAt = when;

        // Each received pack reads the settings again and saves on its own.
        var (enabled, authority, _) = await SettingsAsync(db, ct);
        if (enabled)
            Queue(db, authority, TrackTraceEventType.Commissioned, row, when, documentNo, counterpartyGln: null);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Decommission every pack of a lot that is still on the shelf.</summary>
    public static async Task DecommissionBatchAsync(
        RetailPosDbContext db, int batchId, string? documentNo, CancellationToken ct)
    {
        // Only on-shelf packs of the lot are changed. Sold packs keep their state.
        var rows = await db.PackSerials.Where(x => x.ProductBatchId == batchId && x.Status == PackSerialStatus.OnShelf)
            .ToListAsync(ct);
        if (rows.Count == 0)
            return;
        var (enabled, authority, _) = await SettingsAsync(db, ct);
        foreach (var row in rows)
        {
            // The invoice and purchase links are left intact. Only the status changes.
            row.Status = PackSerialStatus.WrittenOff;
            if (enabled)
                Queue(db, authority, TrackTraceEventType.Decommissioned, row, DateTime.Now, documentNo, null);
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The event is only added to the context, so the caller's SaveChangesAsync persists it. It
    /// copies the row's identity, batch and expiry as they stand at this call.
    /// </summary>
    private static void Queue(RetailPosDbContext db, string authority, TrackTraceEventType type, PackSerial row,
        DateTime when, string? documentNo, string? counterpartyGln) => db.TrackTraceEvents.Add(new TrackTraceEvent
    {
        Authority = authority,
        EventType = type,
        OccurredAt = when,
        ProductId = row.ProductId,
        Gtin = row.Gtin,
        SerialNo = row.SerialNo,
        BatchNo = row.BatchNo,
        ExpiryDate = row.ExpiryDate,
        DocumentNo = documentNo,
        CounterpartyGln = counterpartyGln,
        Status = TrackTraceEventStatus.Pending,
    });
}
