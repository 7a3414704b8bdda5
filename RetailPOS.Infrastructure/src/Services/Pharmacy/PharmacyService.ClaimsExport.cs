using System.Net.Http.Headers;
using System.Net.Http.Json;
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Entities;
using RetailPOS.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    /// <summary>
    /// Invariant culture keeps dates and amounts free of locale separators, such as a decimal
    /// comma, that would split a CSV field.
    /// </summary>
    public async Task<string> ExportClaimsCsvAsync(
        int? insurerCustomerId, string status, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        var claims = await GetClaimsAsync(insurerCustomerId, status, fromDate, toDate, ct); var invIds = claims.Select(c => c.SalesInvoiceId).ToList();
        // Keyed by invoice, so two detail rows for one invoice make this throw.
        var headers = await _db.PharmacySaleDetails.AsNoTracking().Where(d => invIds.Contains(d.SalesInvoiceId)).Select(d => new { d.SalesInvoiceId, d.PatientIdNo, d.DoctorName, d.DoctorLicenseNo, d.ExternalRxRef }).ToDictionaryAsync(d => d.SalesInvoiceId, ct);
        var lines = await _db.SalesInvoiceLines.AsNoTracking().Where(l => invIds.Contains(l.SalesInvoiceId)).Select(l => new { l.SalesInvoiceId, Product = l.Product!.Name, l.Product.RegistrationNo, l.Product.Barcode, l.Qty, l.UnitPrice, l.LineTotal }).ToListAsync(ct);
        var sb = new System.Text.StringBuilder(); sb.AppendLine("Insurer,InvoiceNo,InvoiceDate,Patient,PatientId,MemberNo,ApprovalNo,EPrescriptionNo,Doctor,DoctorLicense,Medicine,RegistrationNo,GTIN,Qty,UnitPrice,LineTotal,InvoiceTotal,CoPay,Claim,Status");
        foreach (var c in claims)
        {
            // With no detail row, h stays null and the patient-ID, prescription and doctor columns
            // are written empty.
            headers.TryGetValue(c.SalesInvoiceId, out var h);
            // A claim yields one row per invoice line, so InvoiceTotal, CoPay and Claim repeat on
            // every row of that invoice; summing those columns overcounts. An invoice with no
            // lines yields no rows.
            foreach (var l in lines.Where(l => l.SalesInvoiceId == c.SalesInvoiceId))
                sb.AppendLine(string.Join(",", Csv(c.InsurerName), Csv(c.InvoiceNo), Csv(c.InvoiceDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                    Csv(c.PatientName), Csv(h?.PatientIdNo), Csv(c.MemberNo), Csv(c.ApprovalNo), Csv(h?.ExternalRxRef), Csv(h?.DoctorName), Csv(h?.DoctorLicenseNo),
                    Csv(l.Product), Csv(l.RegistrationNo), Csv(l.Barcode), l.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture), l.UnitPrice.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    l.LineTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), c.InvoiceTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                    c.CoPayAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), c.ClaimAmount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), Csv(c.Status)));
        }
        return sb.ToString();
    }

#if LEGACY_DUPLICATE // another data model (ActiveIngredient, Stocks); GetAlternativesAsync of PharmacyService.Alternatives.cs does the job
    public async Task<IReadOnlyList<DrugAlternativeDto>> FindAlternativesAsync(int productId, int warehouseId, CancellationToken ct = default)
    {
        // Throws if the product does not exist.
        var src = await _db.Products.AsNoTracking().FirstAsync(p => p.Id == productId, ct);
        var rows = new List<RetailPOS.Domain.Entities.Product>();
        // A blank active ingredient leaves the list empty, so no alternatives are offered.
        if (!string.IsNullOrWhiteSpace(src.ActiveIngredient))
            rows = await _db.Products.AsNoTracking().Where(p => p.IsActive && p.Id != productId
                && p.ActiveIngredient == src.ActiveIngredient && p.Category == src.Category).Take(30).ToListAsync(ct);
        // Quantities from several stock rows of one product are summed; products without stock in
        // this warehouse show 0.
        var avail = await _db.Stocks.AsNoTracking().Where(s => s.WarehouseId == warehouseId && rows.Select(r => r.Id).Contains(s.ProductId))
            .GroupBy(s => s.ProductId).Select(g => new { g.Key, Qty = g.Sum(x => x.Quantity) }).ToDictionaryAsync(x => x.Key, x => x.Qty, ct);
        return rows.Select(p => new DrugAlternativeDto(p.Id, p.Name, p.RegistrationNo, p.Barcode, p.InternalCode, p.SalePrice,
            p.ActiveIngredient, p.Strength, p.Form, avail.TryGetValue(p.Id, out var q) ? q : 0, null)).OrderByDescending(x => x.AvailableQty).ToList();
    }
#endif

}
