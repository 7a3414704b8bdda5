using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using RetailPOS.Application.DTOs;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using RetailPOS.Infrastructure.Persistence;
using System.Text.Json;
using static RetailPOS.Infrastructure.Services.Billing.BillingEngine.Vars;
namespace RetailPOS.Infrastructure.Services.Billing;

/// <summary>
/// The billing compiler. It reads the posted fiscal documents - it never writes one -
/// selects them to the definition and shapes the bill from their lines.
/// </summary>
internal sealed partial class BillingEngine
{
    private readonly RetailPosDbContext _db;
    private readonly CancellationToken _ct;

    public BillingEngine(RetailPosDbContext db, CancellationToken ct)
    {
        _db = db;
        _ct = ct;
    }

    /// <summary>
    /// What every party walked into the period owing: its opening balance, plus what is
    /// still unpaid on its completed invoices, less its receipts and the approved returns
    /// credited to its account, all dated before the given date.
    /// </summary>
    private async Task<Dictionary<int, decimal>> BalancesBeforeAsync(
        IReadOnlyCollection<PartyX> parties, DateTime before)
    {
        // The customer ledger as StatementService keeps it.
        var balances = parties.ToDictionary(p => p.Id, p => p.OpeningBalance);
        var ids = parties.Select(p => p.Id).ToList();
        foreach (var s in await ChunkedAsync(ids, ch => _db.SalesInvoices.AsNoTracking()
            .Where(s => ch.Contains(s.CustomerId) && s.Status == SalesInvoiceStatus.Completed && s.InvoiceDate < before)
            .GroupBy(s => s.CustomerId)
            .Select(g => new { g.Key, Due = g.Sum(s => s.NetTotal - (s.AmountPaid - s.ChangeGiven)) })
            .ToListAsync(_ct)))
            balances[s.Key] += s.Due;
        foreach (var p in await ChunkedAsync(ids, ch => _db.CustomerPayments.AsNoTracking()
            .Where(p => ch.Contains(p.CustomerId) && p.PaymentDate < before)
            .GroupBy(p => p.CustomerId)
            .Select(g => new { g.Key, Total = g.Sum(p => p.Amount) })
            .ToListAsync(_ct)))
            balances[p.Key] -= p.Total;
        foreach (var r in await ChunkedAsync(ids, ch => _db.SalesReturns.AsNoTracking()
            .Where(r => ch.Contains(r.CustomerId) && r.RefundMode == RefundMode.CustomerCredit
                     && r.ApprovalStatus == ApprovalStatus.Approved && r.ReturnDate < before)
            .GroupBy(r => r.CustomerId)
            .Select(g => new { g.Key, Total = g.Sum(r => r.RefundAmount) })
            .ToListAsync(_ct)))
            balances[r.Key] -= r.Total;
        return balances;
#if LEGACY_DUPLICATE // another data model (opening entries, vouchers, posted returns)
        // Every party starts from its stored opening balance, so parties with no posted activity
        // still get an entry.
        var balances = parties.ToDictionary(p => p.Id, p => p.OpeningBalance);
        var ids = parties.Select(p => p.Id).ToList();

        // Opening entries flagged as an as-at import count regardless of their date. Each adds
        // only its still-unreceived part.
        foreach (var e in await ChunkedAsync(ids, ch => _db.OpeningEntries
            .Where(e => e.IsPosted && ch.Contains(e.PartyId)
                     && (e.Date.Date <= before.Date || e.IsAsAtImport))
            .GroupBy(e => e.PartyId)
            .Select(g => new { Key = g.Key, Due = g.Sum(d => d.Amount - d.ReceivedAmount) })
            .ToListAsync(_ct)))
            balances[e.Key] += e.Due;
        // Receipts are matched on PartyId here, while MovementsAfterAsync matches on AccountId.
        foreach (var h in await ChunkedAsync(ids, ch => _db.Vouchers
            .Where(v => v.IsPosted && ch.Contains(v.PartyId!.Value) && v.Date.Date <= before.Date
                     && v.Kind == VoucherKind.Receipt && v.PartyType == PartyType.Customer)
            .GroupBy(v => v.PartyId!.Value)
            .Select(g => new { Key = g.Key, Total = g.Sum(v => v.Amount) })
            .ToListAsync(_ct)))
            balances[h.Key] -= h.Total;
        foreach (var s in await ChunkedAsync(ids, ch => _db.SalesReturns
            .Where(s => s.IsPosted && ch.Contains(s.CustomerId) && s.Date.Date <= before.Date)
            .GroupBy(s => s.CustomerId)
            .Select(g => new { Key = g.Key, Total = g.Sum(s => s.Total) })
            .ToListAsync(_ct)))
            balances[s.Key] -= s.Total;

        return balances;
#endif
    }

#if LEGACY_DUPLICATE // another data model (vouchers, opening entries by account); nothing calls it

    /// <summary>
    /// What the posted ledger moved from the given date on: receipts and sales returns as
    /// credits, opening entries as charges.
    /// </summary>
    internal async Task<(decimal Credits, decimal Charges)> MovementsAfterAsync(
        IReadOnlyCollection<int> ids, DateTime fromInclusive)
    {
        decimal credits = 0, charges = 0;
        foreach (var c in await ChunkedAsync(ids, ch => _db.Vouchers
            .Where(v => v.IsPosted && v.AccountId != null && ch.Contains(v.AccountId!.Value)
                     && v.Date >= fromInclusive && v.Kind == VoucherKind.Receipt
                     && v.PartyType == PartyType.Customer)
            .Select(v => v.Amount).ToListAsync(_ct)))
            credits += c;
        foreach (var c in await ChunkedAsync(ids, ch => _db.SalesReturns
            .Where(s => s.IsPosted && s.AccountId != null
                     && ch.Contains(s.AccountId!.Value) && s.Date >= fromInclusive)
            .Select(s => s.Total).ToListAsync(_ct)))
            credits += c;
        foreach (var c in await ChunkedAsync(ids, ch => _db.OpeningEntries
            .Where(e => e.IsPosted && e.AccountId != null
                     && ch.Contains(e.AccountId!.Value) && e.Date >= fromInclusive)
            .Select(e => e.Amount).ToListAsync(_ct)))
            charges += c;
        return (credits, charges);
    }
#endif

    // ====================================================================
    //  Documents
    // ====================================================================

    /// <summary>
    /// Reads the business facts in the period and attaches their lines - nothing is written.
    /// </summary>
    private async Task<List<DocFact>> LoadDocumentsAsync(
        List<int> ids, Dictionary<int, PartyX> parties, DateTime from, DateTime toExcl)
    {
        var docs = (await ChunkedAsync(ids, ch => _db.SalesInvoices.AsNoTracking()
            .Where(s => s.Status == SalesInvoiceStatus.Completed && ch.Contains(s.CustomerId)
                     && s.InvoiceDate >= from && s.InvoiceDate < toExcl)
            .Select(s => new
            {
                s.Id, s.InvoiceNo, Date = s.InvoiceDate, s.CustomerId, s.WarehouseId, Mode = s.PaymentMode,
                Discount = s.DiscountAmount, Total = s.NetTotal, Tax = s.TaxAmount, PaidAmount = s.AmountPaid - s.ChangeGiven, s.Notes,
                Warehouse = s.Warehouse != null ? s.Warehouse.Name : "",
                SalesPerson = s.SalesPerson != null ? s.SalesPerson.FullName : ""
            })
            .ToListAsync(_ct)))
            .Select(s =>
            {
                // A customer missing from the supplied parties falls back to _Missing, so building
                // the document never fails on a null party.
                var p = parties.GetValueOrDefault(s.CustomerId) ?? _Missing;
                return new DocFact
                {
                    Id = s.Id, No = s.InvoiceNo, Date = s.Date, Discount = s.Discount, Net = s.Total, Tax = s.Tax,
                    Paid = s.PaidAmount, Notes = s.Notes ?? "", CustomerId = s.CustomerId, WarehouseId = s.WarehouseId,
                    Mode = s.Mode.ToString(),
                    Warehouse = s.Warehouse,
                    SalesPerson = s.SalesPerson,
                    Party = p
                };
            })
            .OrderBy(d => d.Date).ThenBy(d => d.No)
            .ToList();

        if (docs.Count == 0) return docs;
        var byId = docs.ToDictionary(d => d.Id);
        var docIds = docs.Select(d => d.Id).ToList();
        foreach (var l in (await ChunkedAsync(docIds, ch => _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => ch.Contains(l.SalesInvoiceId))
            .Select(l => new
            {
                l.Id, l.SalesInvoiceId, l.ProductId, ProductCode = l.Product!.Code, Product = l.Product.Name,
                NameArabic = l.Product.NameArabic, NameUrdu = l.Product.NameUrdu,
                CategoryId = l.Product.CategoryId, Category = l.Product.Category != null ? l.Product.Category.Name : "",
                Unit = l.Unit != null ? l.Unit.Abbreviation : "",
                l.Qty, l.UnitPrice, l.DiscountPct, l.TaxPct, l.LineTotal,
                Batch = l.ProductBatch != null ? l.ProductBatch.BatchNo : null,
                Expiry = l.ProductBatch != null ? l.ProductBatch.ExpiryDate : null
            })
            .ToListAsync(_ct))).OrderBy(l => l.Id))
        {
            byId[l.SalesInvoiceId].Lines.Add(new LineFact
            {
                ProductId = l.ProductId, ProductCode = l.ProductCode, Product = l.Product,
                ProductArabic = l.NameArabic, ProductUrdu = l.NameUrdu, CategoryId = l.CategoryId, Category = l.Category,
                Unit = l.Unit, Qty = l.Qty, Rate = l.UnitPrice, DiscountPct = l.DiscountPct, VatPct = l.TaxPct, Total = l.LineTotal,
                Gross = l.Qty * l.UnitPrice,
                Discount = l.Qty * l.UnitPrice * l.DiscountPct / 100m,
                BatchNo = l.Batch, Expiry = l.Expiry
            });
        }
        // Business facts must be attached before Share runs, because fuel slips can replace a
        // document's lines. Sharing the old lines would restate rows that are later discarded.
        await AddBusinessFactsAsync(docIds, byId);

        foreach (var d in docs)
        {
            foreach (var l in d.Lines)
            {
                l.Doc = d;
                // Fuel slip and meter lines already carry their own reading date. Only lines
                // without one take the document date.
                if (l.Date == default) l.Date = d.Date;
            }
            Share(d);
        }
        return docs;
    }

    /// <summary>
    /// Restates a document's lines so they add back to the totals the ledger was posted
    /// with - each in proportion to its value - and spreads the document's VAT over its
    /// taxed lines. The last line, and the last taxed line, take the rounding remainder.
    /// </summary>
    private static void Share(DocFact d)
    {
        // A document with no lines has nothing to restate; returning here also keeps the
        // count-based weights below from dividing by zero.
        if (d.Lines.Count == 0) return;

        var gross = d.Lines.Sum(l => l.Total);
        // The tax inside a VAT-inclusive line total is Total * pct / (100 + pct); for example 115
        // at 15% holds 15. These amounts weight how the document's VAT is spread.
        var pool = d.Lines.Select(l => l.VatPct > 0 ? l.Total * l.VatPct / (100m + l.VatPct) : 0).ToList();
        var poolGross = pool.Sum();
        var totalNet = d.Net;
        var totalTax = d.Tax;
        var totalDisc = d.Discount;
        // The last line with a nonzero pool amount takes the VAT remainder. When no line carries
        // VAT, the last line takes it instead.
        var taxed = poolGross != 0 ? pool.FindLastIndex(v => v != 0) : d.Lines.Count - 1;

        for (var i = 0; i < d.Lines.Count; i++)
        {
            var l = d.Lines[i];
            // A line's weight is its share of the summed line totals. When those totals add to
            // zero, every line gets an equal weight so the shares still sum to one.
            var weight = gross != 0 ? l.Total / gross : 1m / d.Lines.Count;
            var taxWeight = poolGross != 0 ? pool[i] / poolGross : weight;

            // The last line gets whatever is left of the net and the discount after the earlier
            // rounded shares. For example, a net of 100.00 over three equal lines gives 33.33,
            // 33.33 and 33.34.
            if (i == d.Lines.Count - 1)
            {
                l.Total = totalNet;
                l.Discount += totalDisc;
            }
            else
            {
                var share = R(d.Net * weight); l.Total = share; totalNet -= share;
                var discount = R(d.Discount * weight); l.Discount += discount; totalDisc -= discount;
            }

            // The remainder line absorbs rounding, so the line VAT adds back exactly to the
            // document's VAT.
            if (i == taxed)
            {
                l.Vat = totalTax;
            }
            else if (i < taxed || poolGross == 0)
            {
                var vat = R(d.Tax * taxWeight);
                l.Vat = vat;
                totalTax -= vat;
            }
            else
            {
                l.Vat = 0;
            }

            // The discount is rounded after the document share is added to the line's own
            // percentage discount, so the line keeps both parts.
            l.Discount = R(l.Discount);
        }

        // This runs after the loop because a line's final Total and Vat are only known once every
        // share has been assigned.
        foreach (var l in d.Lines) l.Taxable = l.Total - l.Vat;
    }

    /// <summary>
    /// Delivery, tanker, vehicle, driver, restaurant order and fuel slip details ride
    /// on the rows that name the sale. Nothing is written here.
    /// </summary>
    private async Task AddBusinessFactsAsync(List<int> docIds, Dictionary<int, DocFact> byId)
    {
#if LEGACY_DUPLICATE // another data model (delivery columns on the sale)
        foreach (var d in await ChunkedAsync(docIds, ch => _db.SalesInvoices
            .Where(s => ch.Contains(s.Id) && (s.DeliveryNo != null || s.TripNo != null
                     || s.Tanker != null || s.VehicleReg != null || s.Driver != null
                     || s.CustomerPoNo != null || s.ReceivedByName != null || s.MeterQuantityLiters != null))
            .Select(s => new { s.Id, s.DeliveryNo, Trip = s.TripNo, s.Tanker, Reg = s.VehicleReg,
                Driver = s.Driver, s.CustomerPoNo, s.MeterQuantityLiters, QuantityLiters = s.Quantity,
                ReceivedByName = s.ReceivedByName, s.PetroleumProductId })
            .ToListAsync(_ct)))
#else
        // A fuel delivery invoiced through this sale: its trip, tanker, driver and meter.
        foreach (var d in await ChunkedAsync(docIds, ch => _db.FuelDeliveries.AsNoTracking()
            .Where(f => f.SalesInvoiceId != null && ch.Contains(f.SalesInvoiceId.Value))
            .Select(f => new { Id = f.SalesInvoiceId!.Value, f.DeliveryNo, Trip = f.FuelTrip!.TripNo,
                Tanker = f.FuelTrip.Tanker!.Name, Reg = f.FuelTrip.Tanker.RegistrationNo,
                Driver = f.FuelTrip.Driver != null ? f.FuelTrip.Driver.FullName : null, f.CustomerPoNo, f.MeterQuantityLiters,
                f.QuantityLiters, f.ReceivedByName, PetroleumProductId = f.ProductId })
            .ToListAsync(_ct)))
#endif
        {
            var doc = byId[d.Id];
            doc.DeliveryNo = d.DeliveryNo; doc.TripNo = d.Trip; doc.Tanker = d.Tanker;
            doc.VehicleReg = d.Reg; doc.Driver = d.Driver; doc.CustomerPo = d.CustomerPoNo;
            doc.ReceivedBy = d.ReceivedByName; doc.MeterQty = d.MeterQuantityLiters;
            doc.DeliveredQty = d.QuantityLiters;
            // The meter quantity goes on the line for the petroleum product. If no line matches,
            // it falls back to the first line, and a document without lines gets no meter
            // quantity.
            var line = doc.Lines.FirstOrDefault(l => l.ProductId == d.PetroleumProductId) ?? doc.Lines.FirstOrDefault();
            if (line is not null) line.MeterQty = d.MeterQuantityLiters;
        }

#if LEGACY_DUPLICATE // another data model (salesman orders, vouchers, cafe tables, paper slips and meter readings)
        foreach (var b in await ChunkedAsync(docIds, ch => _db.SalesmanOrders
            .Where(s => s.SalesInvoiceId != null && ch.Contains(s.SalesInvoiceId!.Value))
            .Select(s => new { Id = s.SalesInvoiceId!.Value, Booker = s.BookerName })
            .ToListAsync(_ct)))
            byId[b.Id].OrderBooker = b.Booker;

        foreach (var v in await ChunkedAsync(docIds, ch => _db.Vouchers
            .Where(v => v.SalesInvoiceId != null && ch.Contains(v.SalesInvoiceId!.Value) && v.Driver != null)
            .Select(v => new { Id = v.SalesInvoiceId!.Value, v.Driver }).ToListAsync(_ct)))
            byId[v.Id].DeliveredBy = v.Driver;

        foreach (var r in await ChunkedAsync(docIds, ch => _db.CafeTables
            .Where(t => t.CurrentSaleId != null && ch.Contains(t.CurrentSaleId!.Value))
            .Select(t => new { Id = t.CurrentSaleId!.Value, OrderNo = t.Code, Table = t.Name, OrderType = RestaurantOrderType.DineIn,
                GuestCount = 1 }).ToListAsync(_ct)))
        {
            var doc = byId[r.Id]; doc.OrderNo = r.OrderNo; doc.Table = r.Table;
            doc.OrderType = r.OrderType.ToString(); doc.Guests = r.GuestCount;
        }

        var slips = await ChunkedAsync(docIds, ch => _db.FuelPaperSlips
            .Where(s => s.SalesInvoiceId != null && ch.Contains(s.SalesInvoiceId!.Value))
            .Select(s => new { Id = s.SalesInvoiceId!.Value, s.SlipDate, s.SlipNo, s.Plate,
                ProductId = s.PetroleumProductId, s.LitersSold, s.UnitPrice, s.Amount }).ToListAsync(_ct));
        var meters = await ChunkedAsync(docIds, ch => _db.FuelMeterReadings
            .Where(f => f.SalesInvoiceId != null && ch.Contains(f.SalesInvoiceId!.Value))
            .Select(f => new { Id = f.SalesInvoiceId!.Value, f.Date, f.Plate, ProductId = f.PetroleumProductId,
                Litres = f.LitersSold, f.UnitPriceAtReading }).ToListAsync(_ct));
#else
        foreach (var b in await ChunkedAsync(docIds, ch => _db.BookedOrders.AsNoTracking()
            .Where(o => o.SalesInvoiceId != null && ch.Contains(o.SalesInvoiceId.Value))
            .Select(o => new { Id = o.SalesInvoiceId!.Value, Booker = o.OrderBooker!.FullName })
            .ToListAsync(_ct)))
            byId[b.Id].OrderBooker = b.Booker;

        foreach (var v in await ChunkedAsync(docIds, ch => _db.Deliveries.AsNoTracking()
            .Where(x => ch.Contains(x.SalesInvoiceId))
            .Select(x => new { Id = x.SalesInvoiceId, Driver = x.DeliveryDriver!.FullName }).ToListAsync(_ct)))
            byId[v.Id].DeliveredBy = v.Driver;

        foreach (var r in await ChunkedAsync(docIds, LoadRestaurantOrdersAsync))
        {
            var doc = byId[r.Id]; doc.OrderNo = r.OrderNo; doc.Table = r.Table;
            doc.OrderType = r.OrderType.ToString(); doc.Guests = r.GuestCount;
        }
        var slips = await ChunkedAsync(docIds, LoadCreditSlipsAsync);
        var meters = await ChunkedAsync(docIds, LoadCreditReadingsAsync);
#endif
        // Paper slips and meter readings are merged into one row shape. A meter reading has no
        // slip number, and its amount is derived as litres times the price at reading.
        foreach (var f in slips.Select(s => (s.Id, Date: s.SlipDate, s.SlipNo, s.Plate, s.ProductId,
                Litres: s.LitersSold, s.UnitPrice, s.Amount))
            .Concat(meters.Select(f => (f.Id, f.Date, SlipNo: (string?)null,
                f.Plate, f.ProductId, f.Litres,
                UnitPrice: f.UnitPriceAtReading, Amount: f.Litres * f.UnitPriceAtReading))).ToLookup(s => s.Id))
        {
            // When a document has two lines for the same product, the first of them is used.
            var doc = byId[f.Key]; var by = doc.Lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.First());
            var added = new List<LineFact>();
            foreach (var s in f.OrderBy(s => s.Date))
            {
                // A slip whose product has no line on the document borrows the descriptive columns
                // of the first line. If the document has no lines at all, those columns stay
                // empty.
                var p = by.GetValueOrDefault(s.ProductId) ?? doc.Lines.FirstOrDefault();
                added.Add(new LineFact { ProductId = s.ProductId, ProductCode = p?.ProductCode ?? "", Product = p?.Product ?? "",
                    ProductArabic = p?.ProductArabic, ProductUrdu = p?.ProductUrdu,
                    CategoryId = p?.CategoryId ?? 0, Category = p?.Category ?? "", Unit = p?.Unit ?? "",
                    Qty = s.Litres, Rate = s.UnitPrice, VatPct = p?.VatPct ?? 0, Total = s.Amount, Gross = s.Litres * s.UnitPrice, Date = s.Date,
                    SlipNo = s.SlipNo, VehicleReg = s.Plate });
            }
            // When slips exist, they replace the document's lines entirely. The invoice lines are
            // dropped for that document.
            if (added.Count > 0)
            {
                doc.Lines = added;
                doc.SlipNo = string.Join(", ", added.Select(r => r.SlipNo).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
                // The vehicle registration from the delivery columns wins. The slip plates are
                // used only when it is null.
                doc.VehicleReg ??= string.Join(", ", added.Select(r => r.VehicleReg).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
            }
        }
    }

    // ====================================================================
    //  Filters
    // ====================================================================

    /// <summary>
    /// Removes the invoices and lines the definition never asks about and restates each
    /// document's totals from what remains. Returns whether anything was removed.
    /// </summary>
    private static bool ApplyFilters(List<DocFact> docs, BillingDefinition def)
    {
        var adjusted = false;
        var include = def.ProductIds.ToHashSet();
        var exclude = def.ExcludedProductIds.ToHashSet();
        var categories = def.CategoryIds.ToHashSet();
        var warehouses = def.WarehouseIds.ToHashSet();
        var modes = def.PaymentModes.ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var d in docs)
        {
            // An empty filter set means no restriction on that dimension. When OnAccountOnly is
            // set, a document must have more than half a cent still unpaid.
            var keep = (warehouses.Count == 0 || warehouses.Contains(d.WarehouseId))
                    && (modes.Count == 0 || modes.Contains(d.Mode))
                    && (!def.OnAccountOnly || d.Net - d.Paid > 0.005m);
            var before = d.Lines.Count;
            // A document that fails the document-level checks keeps its entry, but with no lines,
            // so its restated totals become zero.
            if (!keep) d.Lines.Clear();
            else d.Lines.RemoveAll(l =>
                (include.Count > 0 && !include.Contains(l.ProductId))
                || exclude.Contains(l.ProductId)
                || (categories.Count > 0 && !categories.Contains(l.CategoryId)));
            if (d.Lines.Count != before) adjusted = true;

            // Totals are restated from the surviving lines, so later columns reflect only what the
            // definition asked about.
            d.Total = d.Lines.Sum(l => l.Total);
            d.Vat = d.Lines.Sum(l => l.Vat);
            d.Qty = d.Lines.Sum(l => l.Qty);
            // The paid amount is scaled by the share of the net that survives filtering. For
            // example, if 40 was paid on a net of 100 and lines worth 50 remain, the paid share is
            // 20. An untouched document keeps the full paid amount.
            d.PaidShare = d.Net == 0 ? 0 : d.Lines.Count == before ? d.Paid : R(d.Paid * d.Total / d.Net);
        }
        return adjusted;
    }

    // ====================================================================
    //  Values
    // ====================================================================

    /// <summary>Writes a document's columns.</summary>
    private static void DocValues(Item it, DocFact d)
    {
        it["Date"] = d.Date;
        it["DocumentNo"] = d.No;
        it["PaymentMode"] = d.Mode;
        it["Notes"] = d.Notes;
        it["Warehouse"] = d.Warehouse;
        it["SalesPerson"] = d.SalesPerson;
        AccountValues(it, d.Party);
        it["DeliveryNo"] = d.DeliveryNo;
        it["TripNo"] = d.TripNo;
        it["Tanker"] = d.Tanker;
        it["VehicleReg"] = d.VehicleReg;
        it["Driver"] = d.Driver;
        it["CustomerPo"] = d.CustomerPo;
        it["ReceivedBy"] = d.ReceivedBy;
        it["SlipNo"] = d.SlipNo;
        it["OrderBooker"] = d.OrderBooker;
        it["DeliveredBy"] = d.DeliveredBy;
        it["OrderNo"] = d.OrderNo;
        it["Table"] = d.Table;
        it["OrderType"] = d.OrderType;
        it.Date = d.Date;
        it.DocNo = d.No;
    }

    /// <summary>Writes a party's contact columns.</summary>
    private static void AccountValues(Item it, PartyX p)
    {
        it["SubAccount"] = p.Name;
        it["SubAccountCode"] = p.Code;
        it["City"] = p.City;
        it["Route"] = p.Route;
        it.CustomerId = p.Id;
        it.Account = p.Name;
    }
}
