/*
 * Aggregated sales, tax and discount totals with invoice count and average value.
 */
namespace RetailPOS.Application.DTOs;

public record SalesSummaryDto(
    decimal TotalSales,
    decimal TotalTax,
    decimal TotalDiscount,
    int InvoiceCount,
    decimal AverageInvoiceValue);
