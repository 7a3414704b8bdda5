/*
 * Holds one sales invoice line's ex-VAT price, taxable amount, VAT rate, VAT amount and total.
 */
namespace RetailPOS.Application.DTOs;
public record ZatcaPrintLineDto(int SalesInvoiceLineId, decimal UnitPriceExVat, decimal TaxableAmount, decimal VatPct, decimal VatAmount, decimal TotalWithVat);
