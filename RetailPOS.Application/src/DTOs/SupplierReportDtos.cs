/*
 * Records for a dispense's invoice outcome and a medicine's price and stock.
 */
namespace RetailPOS.Application.DTOs;

public record DispenseResultDto(int SalesInvoiceId, string InvoiceNo, decimal NetTotal, int LinesDispensed);
public record MedicineOptionDto(int Id, string Name, decimal SalePrice, decimal Stock);
