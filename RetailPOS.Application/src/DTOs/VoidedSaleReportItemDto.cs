/*
 * Holds one voided-sale row: invoice identity, net total, void reason, who voided it and when.
 */
namespace RetailPOS.Application.DTOs;

public record VoidedSaleReportItemDto(
    int Id,
    string InvoiceNo,
    DateTime InvoiceDate,
    string CustomerName,
    decimal NetTotal,
    string VoidReason,
    string VoidedByUserName,
    DateTime VoidedAt,
    string OriginalSalesPersonName
);
