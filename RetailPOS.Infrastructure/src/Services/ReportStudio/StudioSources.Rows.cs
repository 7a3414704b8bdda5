// Row types the studio sources read (StudioSources.SourceList) and their loaders build (StudioSources.Loaders, StudioSources.StockRows) that no piece declares.
namespace RetailPOS.Infrastructure.Services.ReportStudio;

using RetailPOS.Infrastructure.Services.Reports;

internal static partial class StudioSources
{
    /// <summary>One purchase line with its product and the invoice's warehouse.</summary>
    internal sealed record PurchaseRow(ReportContext.PurchaseLineFact L, ProductX? P, string Warehouse, string Local);

    /// <summary>One purchase invoice head.</summary>
    internal sealed record PurchaseInvoiceRow(
        string InvoiceNo, DateTime Date, DateTime? DueDate, string Supplier, string Reference,
        string Status, string PaymentMode, string Warehouse, bool? B2B, decimal SubTotal,
        decimal Discount, decimal Tax, decimal OtherCharges, decimal Total, decimal Paid);

    /// <summary>
    /// One product in one warehouse over the period: the opening quantity, each kind of signed
    /// movement, and the sale and purchase values the loader adds up.
    /// </summary>
    internal sealed class StockRow
    {
        public required ProductX P { get; init; }
        public string Warehouse { get; init; } = "";
        public string Local { get; init; } = "";
        public decimal Opening { get; set; }
        public decimal Purchased { get; set; }
        public decimal PurchaseReturned { get; set; }
        public decimal Sold { get; set; }
        public decimal SalesReturned { get; set; }
        public decimal Adjusted { get; set; }
        public decimal TransferIn { get; set; }
        public decimal TransferOut { get; set; }
        public decimal Production { get; set; }
        public decimal Other { get; set; }
        public decimal Closing => Opening + Purchased + PurchaseReturned + Sold + SalesReturned + Adjusted
                                  + TransferIn + TransferOut + Production + Other;
        public decimal SalesValue { get; set; }
        public decimal CostOfSales { get; set; }
        public decimal PurchaseValue { get; set; }
        public decimal? MinSoldPrice { get; set; }
        public decimal? MaxSoldPrice { get; set; }
        public decimal? LastPurchaseCost { get; set; }
        public DateTime? LastPurchaseDate { get; set; }
        public string? LastSupplier { get; set; }
        public decimal? LastSalePrice { get; set; }
        public DateTime? LastSaleDate { get; set; }
    }
}
