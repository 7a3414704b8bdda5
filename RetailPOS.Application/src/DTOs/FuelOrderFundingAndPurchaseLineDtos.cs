/*
 * Positional records for a fuel order's funding figures and for one purchase-invoice input line,
 * whose batch, expiry, GTIN, serial, bonus, second-discount and maximum-retail-price arguments may
 * be omitted, defaulting to null or zero.
 */
using System;
using RetailPOS.Domain.Enums;

namespace RetailPOS.Application.DTOs;

public record FuelOrderFundingDto(
    decimal Balance,
    decimal Advance,
    decimal OpenOrdersValue,
    decimal OrderValue,
    decimal ShortBy);

// ===== Purchase module DTOs =====
public record PurchaseInvoiceLineInputDto(
    int ProductId, int UnitId, decimal Qty, decimal UnitCost,
    decimal DiscountPct, decimal TaxPct, string? BatchNo = null, DateTime? ExpiryDate = null,
    string? Gtin = null, string? SerialNumber = null,
    decimal BonusQty = 0m, decimal DiscountPct2 = 0m, decimal? MaxRetailPrice = null);
