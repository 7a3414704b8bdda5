using RetailPOS.Infrastructure.Services.Reports;

namespace RetailPOS.Infrastructure.Services.ReportStudio;

/// <summary>
/// The studio's queryable data sources. Each source yields rows shaped for grouping/aggregation.
/// </summary>
internal static partial class StudioSources
{
    /// <summary>InventoryMoves row: one row per stock movement, flattened into grouping-safe dimensions.</summary>
    internal sealed record MoveRow(DateTime Date, ProductX P, string Local, string Warehouse, string Movement, int ReferenceId, decimal Qty,
        decimal UnitCost);

    /// <summary>InventoryBatches row: one row per batch.</summary>
    internal sealed record BatchRow(ProductX P, string Local, string BatchNo, DateTime? Expiry, decimal Qty, decimal Cost);

    /// <summary>Customers row, with the customer movement aggregate carried per row.</summary>
    internal sealed record CustomerRow(CustomerX C, ReportContext.CustomerMovement M, int Invoices, DateTime? First, DateTime? Last, decimal LifetimeSales);

    /// <summary>Suppliers row, with the procurement movement aggregate carried per row.</summary>
    internal sealed record SupplierRow(int Id, string Code, string Name, string? Phone, string? City, string? Term, decimal CreditLimit, bool IsActive,
        ReportContext.SupplierMovement M, int Invoices, DateTime? Last);

    /// <summary>Payments row: one row per voucher with its mode and reference.</summary>
    internal sealed record PaymentRow(string ReceiptNo, DateTime Date, string Party, string? Phone, string Mode, string? Reference, string? SlipNo, decimal Amount);
}
