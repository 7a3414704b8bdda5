/*
 * One fuel sales report row giving totals per pump, nozzle and product.
 */
namespace RetailPOS.Application.DTOs;

public record FuelSalesReportLineDto(
    string PumpName,
    string NozzleNumber,
    string ProductName,
    decimal TotalLitersSold,
    decimal TotalSaleAmount);
