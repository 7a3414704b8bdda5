using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

internal static partial class StudioSources
{
#if LEGACY_DUPLICATE // another version of SaleRow (customer never null); the record in StudioSources.Dimensions.cs is what the sources read (r.C?.)
    internal sealed record SaleRow(
        ReportContext.SaleLineFact L, ProductX P, CustomerX C,
        string Warehouse, string Terminal, string PaymentMode, string Local);
#endif

    internal sealed record InvoiceRow(
        int Id, string InvoiceNo, DateTime Date, string Status, CustomerX C,
        string Cashier, string Warehouse, string Terminal, string PaymentMode,
        bool? B2B, int Items, decimal Qty, decimal SubTotal, decimal Discount,
        decimal Tax, decimal Rounding, decimal Net, decimal Paid, decimal Change,
        string? VoidReason, DateTime? VoidedAt)
    {
        /// <summary>
        /// Only completed invoices count; others yield 0. Kept is cash net of change, capped at
        /// Net: Paid 120, Change 10, Net 100 gives 100.
        /// </summary>
        public decimal Kept => Status == "Completed" ? Math.Min(Paid - Change, Net) : 0m;
        /// <summary>
        /// Unpaid remainder of a completed invoice, never negative: Net 100, Paid 70, Change 0
        /// gives 30; overpayment gives 0.
        /// </summary>
        public decimal OnAccount => Status == "Completed" ? Math.Max(0m, Net - (Paid - Change)) : 0m;
    }

    internal sealed record ReturnRow(
        string ReturnNo, DateTime Date, string? InvoiceNo, CustomerX C, ProductX P,
        string Local, decimal Qty, decimal Amount, string? Reason, string RefundMode, string Status);
}
