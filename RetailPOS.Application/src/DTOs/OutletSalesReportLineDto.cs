/*
 * One report row with a customer's invoice count and total sales; the route name may be null.
 */
namespace RetailPOS.Application.DTOs;

public record OutletSalesReportLineDto(
    int CustomerId,
    string CustomerName,
    string? RouteName,
    int InvoiceCount,
    decimal TotalSales);
