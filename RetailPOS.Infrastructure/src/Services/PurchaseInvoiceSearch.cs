using Microsoft.EntityFrameworkCore;
using RetailPOS.Domain.Entities;
using RetailPOS.Infrastructure.Persistence;

namespace RetailPOS.Infrastructure.Services;

/// <summary>The purchase history search that the purchase and purchase return screens share.</summary>
internal static class PurchaseInvoiceSearch
{
    /// <summary>Invoices dated from the first day to the end of the last day.</summary>
    public static IQueryable<PurchaseInvoice> InDateRange(IQueryable<PurchaseInvoice> query, DateTime? fromDate, DateTime? toDate)
    {
        if (fromDate.HasValue) query = query.Where(i => i.InvoiceDate >= fromDate.Value.Date);
        if (toDate.HasValue) query = query.Where(i => i.InvoiceDate < toDate.Value.Date.AddDays(1));
        return query;
    }

    /// <summary>Invoices whose number, supplier reference, supplier or one of whose items matches the text.</summary>
    public static IQueryable<PurchaseInvoice> Matching(RetailPosDbContext db, IQueryable<PurchaseInvoice> query, string? searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText)) return query;
        var pattern = $"%{searchText.Trim()}%";
        return query.Where(i =>
            EF.Functions.Like(i.InvoiceNo, pattern)
            || EF.Functions.Like(i.ReferenceNo, pattern)
            || (i.Supplier != null && EF.Functions.Like(i.Supplier.Name, pattern))
            || db.PurchaseInvoiceLines.Any(l => l.PurchaseInvoiceId == i.Id
                && l.Product != null && EF.Functions.Like(l.Product.Name, pattern)));
    }

    /// <summary>The first item names of an invoice, for one grid cell: "Rice, Sugar +3 more".</summary>
    public static string ItemsPreview(IEnumerable<string?> names)
    {
        var list = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        var shown = string.Join(", ", list.Take(2));
        return list.Count > 2 ? $"{shown} +{list.Count - 2} more" : shown;
    }
}
