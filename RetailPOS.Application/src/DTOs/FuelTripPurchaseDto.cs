/*
 * Immutable positional record that carries one trip purchase, with its supplier, invoice numbers,
 * total and liters, compared by value.
 */
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

public record FuelTripPurchaseDto(
    int Id,
    int Sequence,
    DateTime LoadedAt,
    int SupplierId,
    string SupplierName,
    int PurchaseInvoiceId,
    string PurchaseInvoiceNo,
    decimal PurchaseTotal,
    string SupplierInvoiceNo,
    string DepotOrderNo,
    decimal Liters);
