/*
 * One report row with a route's outlet count, invoice count and total sales.
 */
namespace RetailPOS.Application.DTOs;

public record RouteSalesReportLineDto(
    int RouteId,
    string RouteName,
    int OutletCount,
    int InvoiceCount,
    decimal TotalSales);
