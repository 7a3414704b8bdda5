using System.Data.Common;

namespace RetailPOS.Client.Wpf.Services;

/// <summary>Database name plus total sales/purchase amounts and invoice counts.</summary>
internal record BusinessStats(
    string DatabaseName,
    decimal TotalSalesAmount,
    int TotalSalesInvoices,
    decimal TotalPurchaseAmount,
    int TotalPurchaseInvoices);
