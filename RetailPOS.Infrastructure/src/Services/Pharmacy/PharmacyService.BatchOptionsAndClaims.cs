/*
 * Supplies pharmacy data for the point of sale and for insurance reporting. It lists a product's
 * in-stock batches by expiry, flagging expired and near-expiry ones against the near-expiry
 * setting. It also lists insurance claims from posted invoices, filtered by insurer, status and an
 * inclusive date range. Both queries run untracked and map rows to DTOs in memory.
 */
using RetailPOS.Application.DTOs;
using RetailPOS.Application.Services;
using RetailPOS.Domain.Common;
using RetailPOS.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Infrastructure.Services.Pharmacy;

public partial class PharmacyService : IPharmacyService
{
    // ─── Pharmacy & Insurance Services ───────────────────────────
    public async Task<IReadOnlyList<PharmacyBatchOptionDto>> GetBatchOptionsAsync(int productId, CancellationToken ct = default)
    {
        var s = await GetSettingsAsync(ct);
        var today = DateTime.Today;
        // Only batches with positive base-unit stock are loaded, so a product with no stock yields
        // an empty list.
        var batches = await _db.ProductBatches.AsNoTracking().Where(b => b.ProductId == productId && b.QuantityOnHandBaseUnit > 0).ToListAsync(ct);
        // Batches without an expiry date sort last through DateTime.MaxValue, and Id breaks ties.
        return batches.OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue).ThenBy(b => b.Id).Select(b =>
        {
            // Expiry yesterday gives days -1, so the batch counts as expired. With no expiry date,
            // days is null and neither flag is set.
            int? days = b.ExpiryDate.HasValue ? (b.ExpiryDate.Value.Date - today).Days : null; bool exp = days is < 0;
            // With NearExpiryWarnDays 30, days 0 to 30 warn, so a batch expiring today is flagged
            // near-expiry, not expired.
            bool warn = days is >= 0 && days <= s.NearExpiryWarnDays;
            string? warning = exp ? "منتهي" : warn ? $"قريب الانتهاء بعد {days} يوم" : null;
            return new PharmacyBatchOptionDto(b.Id, b.BatchNo, b.ExpiryDate, b.QuantityOnHandBaseUnit, b.MaxRetailPrice, exp, warn);
        }).ToList();
    }

    public async Task<IReadOnlyList<InsuranceClaimDto>> GetClaimsAsync(int? insurerCustomerId, string? status, DateTime fromDate, DateTime toDate, CancellationToken ct = default)
    {
        // The exclusive bound is midnight after toDate, so invoices at any time on toDate are
        // included.
        var to = toDate.Date.AddDays(1);
        var q = _db.PharmacySaleDetails.AsNoTracking().Where(d => d.InsurerCustomerId != null && d.SalesInvoice.Status == SalesInvoiceStatus.Posted && d.SalesInvoice.InvoiceDate >= fromDate.Date && d.SalesInvoice.InvoiceDate < to);
        if (insurerCustomerId.HasValue) { var iid = insurerCustomerId.Value; q = q.Where(d => d.InsurerCustomerId == iid); }
        // The status match ignores case, and a status that fails to parse adds no filter, so every
        // status is returned.
        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<InsuranceClaimStatus>(status, true, out var st)) q = q.Where(d => d.ClaimStatus == st);
        var items = await q.Select(d => new
        {
            d.Id, d.SalesInvoiceId, InvoiceNo = d.SalesInvoice.InvoiceNo, InvoiceDate = d.SalesInvoice.InvoiceDate,
            InsurerId = d.InsurerCustomerId!.Value, Insurer = d.InsurerCustomer!.Name,
            d.PatientName, d.MemberNo, d.ApprovalNo, d.SalesInvoice.NetTotal, d.CoPayAmount, d.ClaimAmount,
            d.ClaimStatus, d.ClaimReference, d.ClaimSubmittedAt, d.ClaimClosedAt, d.ClaimPaidAmount, d.ClaimNotes
        }).OrderBy(d => d.InvoiceDate).ToListAsync(ct);
        return items.Select(d => new InsuranceClaimDto(d.Id, d.SalesInvoiceId, d.InvoiceNo, d.InvoiceDate, d.InsurerId, d.Insurer, d.PatientName, d.MemberNo, d.ApprovalNo, d.NetTotal, d.CoPayAmount, d.ClaimAmount, d.ClaimStatus.ToString(), d.ClaimReference, d.ClaimSubmittedAt, d.ClaimClosedAt, d.ClaimPaidAmount, d.ClaimNotes)).ToList();
    }
}
